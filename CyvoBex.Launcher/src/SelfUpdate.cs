using System;
using System.IO;
using CyvoBex.Licensing;

/// <summary>CẬP NHẬT LAUNCHER — áp bản Launcher đã tải sẵn (staged) vào file đang chạy rồi khởi động lại.
/// Windows khoá EXE đang chạy nên không thể ghi đè tại chỗ: bản đang chạy đổi tên sang <c>….exe.old</c>
/// rồi bản mới lấy chỗ của tên cũ. Lỗi giữa chừng thì rollback, không để lại nửa vời.
/// </summary>
internal static class SelfUpdate
{
    /// <summary>Mỗi chừng này thì xem có Launcher mới không (30 phút).</summary>
    public const int CheckEveryMs = 30 * 60 * 1000;

    /// <summary>Tối thiểu bao lâu giữa hai lần kiểm.</summary>
    public const int MinGapMs = 2 * 60 * 1000;

    public const string UpdatedArg = "--updated";
    public const string MovedArg = "--moved";
    public const string TrayArg = "--tray";

    /// <summary>
    /// A missing last check always allows one. Example: now 10,000,000 and last 9,900,000 give a
    /// gap of 100,000, which is below 120,000, so no check.
    /// </summary>
    public static bool ShouldCheck(long now, long? lastCheckAt, int minGapMs, bool checking)
        => !checking && (lastCheckAt is not { } last || now - last >= minGapMs);

    /// <summary>Áp được ngay? Có bản đã tải sẵn VÀ không đang kiểm, không đang cài bot, tile không bận.</summary>
    public static bool CanApplyNow(string? stagedVersion, bool checking, bool botInstalling, bool tileBusy)
        => stagedVersion is not null && !checking && !botInstalling && !tileBusy;

    /// <summary>Áp bản vừa tải sẵn vào <paramref name="runningExe"/> rồi gọi <paramref name="restart"/> với đường dẫn TUYỆT ĐỐI
    /// của exe. Trả về <c>true</c> khi đã hoán đổi.
    /// Lỗi giữa chừng → rollback (trả tên cũ), không hỏng launcher đang chạy.</summary>
    public static bool ApplyStaged(string installDir, string runningExe, Action<string> restart)
        => Apply(installDir, runningExe, restart) == Result.Ok;

    /// <summary>Kết quả áp bản tải sẵn.</summary>
    public enum Result
    {
        Ok,
        /// <summary>Không còn gì để áp: thiếu file, marker trỏ nơi khác hoặc lệch sha256.</summary>
        Gone,
        /// <summary>Đang bận (file bị khoá / đổi tên thất bại) → lần sau thử lại.</summary>
        Busy,
        /// <summary>Thiếu quyền ghi vào thư mục cài.</summary>
        Denied,
    }

    public static Result Apply(string installDir, string runningExe, Action<string> restart)
    {
        string exe = Path.GetFullPath(runningExe);
        string old = exe + ".old";
        // A leftover .old from an earlier swap can be deleted only once that process has exited,
        // so failures here are ignored.
        TryDelete(old);
        string staged = Path.Combine(installDir, Updater.NewLauncher);
        string marker = Path.Combine(installDir, Updater.LauncherPathFile);
        string sha = Path.Combine(installDir, Updater.NewLauncherSha);
        if (!File.Exists(staged) || !File.Exists(marker))
        {
            return Result.Gone;
        }

        string wanted;
        FileStream verified;
        try
        {
            // Marker phải trỏ đúng exe đang chạy.
            if (!string.Equals(Path.GetFullPath(File.ReadAllText(marker).Trim()), exe, StringComparison.OrdinalIgnoreCase))
            { return Result.Gone; }
            // A missing hash file yields an empty string, and an empty value is always rejected
            // before swapping.
            wanted = File.Exists(sha) ? File.ReadAllText(sha).Trim() : "";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return Result.Gone; }  // marker hỏng — không có gì để kiểm.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Result.Busy; }

        // If .old still exists, the first rename below would fail, so report Busy and retry later.
        if (File.Exists(old)) return Result.Busy;   // *.old chưa xoá được: chờ lần sau.
        try
        {
            // FileShare.Delete lets the staged file be renamed while this handle is open, but
            // stops anyone from writing to it.
            verified = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Result.Busy; }

        using (verified)
        {
            // Kiểm sha256 trên CHÍNH handle đang giữ: không ai ghi đè được nội dung giữa lúc kiểm và lúc Move.
            if (wanted.Length == 0 || !string.Equals(ReleaseSignature.Sha256Hex(verified), wanted, StringComparison.OrdinalIgnoreCase))
            {
                LicenseLog.Write("launcher", "Bỏ bản Launcher tải sẵn: thiếu / lệch sha256");
                // Release the handle first so the staged file can actually be deleted.
                verified.Dispose();
                TryDelete(staged); TryDelete(sha); TryDelete(marker);
                return Result.Gone;
            }

            try { File.Move(exe, old); }                          // 1) Windows cho đổi tên EXE đang chạy.
            catch (UnauthorizedAccessException) { return Result.Denied; }
            catch (IOException) { return Result.Busy; }
            try { File.Move(staged, exe); }                       // 2) staged lên chỗ cũ.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { try { File.Move(old, exe); } catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { } return ex is UnauthorizedAccessException ? Result.Denied : Result.Busy; }
        }
        // The staged file is now gone, so its marker and hash are removed only after a successful
        // swap.
        TryDelete(marker); TryDelete(sha);
        restart(exe);
        return Result.Ok;
    }

    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
