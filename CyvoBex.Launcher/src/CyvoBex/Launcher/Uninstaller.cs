using System.Diagnostics;

namespace CyvoBex.Launcher;

/// <summary>Gỡ bằng tay: xoá thư mục cài và các file tạm của bot trong tempDir.</summary>
internal static class Uninstaller
{
    // Settings/Data là dữ liệu người dùng — giữ lại khi được yêu cầu.
    private static readonly string[] Kept = ["Settings", "Data"];

    // File phiên đăng nhập nằm ngay trong Settings/Data — vẫn xoá dù giữ dữ liệu người dùng.
    private static readonly string[] Session = ["license.dat", "license.lock", "license.dat.tmp"];

    /// <summary>
    /// Returns how many files under installDir could not be deleted. Failures in tempDir are not
    /// counted.
    /// </summary>
    public static int Remove(string installDir, string tempDir, bool keepUserData)
    {
        var left = 0;
        if (Directory.Exists(installDir))
        {
            foreach (var f in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
            {
                if (keepUserData && IsKept(Path.GetRelativePath(installDir, f))) continue;
                if (!TryDelete(f)) left++;
            }

            // Longest paths come first so children are removed before their parents, with
            // installDir last. Only empty folders are deleted, so kept data survives.
            foreach (var d in Directory.GetDirectories(installDir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(installDir))
            {
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        if (Directory.Exists(tempDir))
        {
            foreach (var f in Directory.GetFiles(tempDir, "soltevo*"))
                TryDelete(f);
            foreach (var d in Directory.GetDirectories(tempDir, "soltevo_route_*"))
                try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return left;
    }

    /// <summary>Nhờ <c>cmd</c> xoá tiếp sau khi launcher thoát (nó đang chạy từ chính file đó). Ping trước del thay cho sleep.</summary>
    public static void DeleteSelfAfterExit(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return;
        // The path is embedded in a cmd command line. Quotes or % could change what cmd runs, so
        // such paths are skipped.
        if (exePath.IndexOfAny(['"', '%']) >= 0) return;
        // Pinging localhost three times gives about two seconds for the launcher to exit before
        // del runs.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{exePath}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    private static bool IsKept(string rel)
    {
        // For example, "Settings\license.dat" is deleted, while "Settings\sub\license.dat" is
        // kept. Session files count only directly under Settings or Data.
        var seg = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Kept.Contains(seg[0], StringComparer.OrdinalIgnoreCase)
            && !(seg.Length == 2 && Session.Contains(seg[1], StringComparer.OrdinalIgnoreCase));
    }

    private static bool TryDelete(string f)
    {
        // Clearing attributes first lets read-only files be deleted.
        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
