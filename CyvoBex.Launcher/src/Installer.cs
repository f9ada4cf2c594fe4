using System.IO.Compression;

/// <summary>
/// Chép file của gói bot (trọn gói hoặc gói chênh lệch) đè lên thư mục cài — file không có trong gói giữ nguyên.
/// Mỗi file sắp bị thay được dời vào <c>.install</c> trước và ghi vào nhật ký, nên lần cài bị ngắt giữa chừng
/// (mất điện, bị tắt ngang) vẫn trả lại được bản cũ. ReleaseManifest bỏ qua thư mục bắt đầu bằng '.'.
/// </summary>
internal static class Installer
{
    private const string Work = ".install";
    private const string Journal = "journal.txt";

    /// <summary>Lỗi giữa chừng: trả lại các file đã thay rồi ném lại lỗi gốc; trả không hết thì ném
    /// <see cref="InstallBrokenException"/>.</summary>
    public static void Install(Stream zip, string dir)
    {
        var work = Path.Combine(dir, Work);
        var journal = Path.Combine(work, Journal);
        Directory.CreateDirectory(work);
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        // Mỗi dòng: "R đường/dẫn" (đã có, bản cũ nằm ở .install/<số dòng>) hoặc "N đường/dẫn" (file mới).
        var lines = new List<string>();
        var log = new StreamWriter(journal) { AutoFlush = true };
        try
        {
            foreach (var e in archive.Entries)
            {
                if (e.Name.Length == 0) continue; // mục thư mục
                var rel = e.FullName.Replace('\\', '/');
                var target = Path.Combine(dir, rel);
                // The line is written before the file is touched, so a cut-off always finds it.
                var line = (File.Exists(target) ? "R " : "N ") + rel;
                log.WriteLine(line);
                lines.Add(line);
                if (line[0] == 'R') File.Move(target, Path.Combine(work, (lines.Count - 1).ToString()));
                else Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target);
            }
            log.Dispose();
            // Xoá nhật ký là mốc cài xong: từ đây không quay lui nữa.
            File.Delete(journal);
        }
        catch (Exception ex)
        {
            log.Dispose();
            int left = Restore(dir, work, lines);
            if (left > 0)
                throw new InstallBrokenException($"Cài bot lỗi ({ex.Message}) và không trả lại được {left} file bản cũ — chuột phải khay ▸ Sửa lỗi cài đặt bot", ex);
            throw;
        }
        Cleanup(work);
    }

    /// <summary>Lần cài trước bị ngắt (còn nhật ký): trả lại bản cũ, xoá file mới của lần đó và dọn
    /// <c>.install</c>. Trả số file không trả lại được — 0 khi không có gì để làm.</summary>
    public static int RecoverAndCleanup(string dir)
    {
        var work = Path.Combine(dir, Work);
        if (!Directory.Exists(work)) return 0;
        var journal = Path.Combine(work, Journal);
        if (!File.Exists(journal)) { Cleanup(work); return 0; }
        return Restore(dir, work, File.ReadAllLines(journal));
    }

    /// <summary>
    /// Walks the journal backwards, so a path listed twice ends with its oldest copy.
    /// </summary>
    private static int Restore(string dir, string work, IList<string> lines)
    {
        int left = 0;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (lines[i].Length < 3) continue; // dòng bị cắt cụt lúc ngắt
            var target = Path.Combine(dir, lines[i][2..]);
            var backup = Path.Combine(work, i.ToString());
            try
            {
                if (lines[i][0] == 'N') { if (File.Exists(target)) File.Delete(target); }
                // Không có bản cũ: lúc ngắt file chưa bị dời đi, vẫn là bản cũ.
                else if (File.Exists(backup)) File.Move(backup, target, true);
                // Bản cũ không còn ở cả hai chỗ: không trả lại được.
                else if (!File.Exists(target)) left++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left++; }
        }
        Cleanup(work);
        return left;
    }

    private static void Cleanup(string work)
    {
        try { Directory.Delete(work, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Cài lỗi giữa chừng và không trả lại được bản cũ: thư mục bot đang dở dang.</summary>
internal sealed class InstallBrokenException(string message, Exception inner) : IOException(message, inner);
