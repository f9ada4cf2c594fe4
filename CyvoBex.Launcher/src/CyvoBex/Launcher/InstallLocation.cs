using Microsoft.Win32;

namespace CyvoBex.Launcher;

/// <summary>Thư mục cài (bot, Settings, Logs): chọn lần chạy đầu, nhớ trong HKCU\Software\CyvoBex,
/// chuyển sang chỗ khác từ Tùy chọn ▸ Thư mục cài đặt.</summary>
internal static class InstallLocation
{
    private const string Key = @"Software\CyvoBex";
    private const string DirValue = "InstallDir";
    // Chỗ cũ sau khi chuyển — còn nhớ chừng nào còn file chưa dọn được.
    private const string MovedValue = "MovedFrom";
    private const string Sub = "CyvoBex";

    public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Sub);

    /// <summary>Thư mục đã nhớ; null khi chưa chọn (lần chạy đầu).</summary>
    public static string? Remembered() => Read(DirValue);

    /// <summary>Thư mục người dùng chọn/gõ → đường dẫn đầy đủ, thêm thư mục con CyvoBex nếu chưa có.
    /// Gọi lại trên kết quả vẫn ra chính nó. Đường dẫn rỗng, tương đối hoặc sai thì ném.</summary>
    public static string TargetFor(string text)
    {
        text = text.Trim();
        if (!Path.IsPathFullyQualified(text)) throw new ArgumentException("đường dẫn không hợp lệ", nameof(text));
        var full = Path.GetFullPath(text);
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // "C:\" trimmed to "C:" must not be returned, so the root always gets the sub-folder.
        return string.Equals(Path.GetFileName(trimmed), Sub, StringComparison.OrdinalIgnoreCase) ? trimmed : Path.Combine(full, Sub);
    }

    /// <summary>Lần chạy đầu: tạo thư mục, thử ghi rồi nhớ lại. Trả null khi được, ngược lại là lý do.</summary>
    public static string? ChooseFresh(string dir)
    {
        try
        {
            var err = Writable(dir);
            if (err is null) Remember(DirValue, dir);
            return err;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return "không lưu được lựa chọn: " + ex.Message; }
    }

    /// <summary>Số byte các file trong thư mục (kể cả thư mục con).</summary>
    public static long Size(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>Chỗ trống (byte) của ổ chứa đường dẫn; 0 khi không đọc được.</summary>
    public static long FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace; }
        catch (Exception) { return 0; }
    }

    /// <summary>Chuyển từ <paramref name="from"/> sang <paramref name="to"/> được không: null khi được, ngược lại là lý do.
    /// <paramref name="need"/> là số byte phải chép.</summary>
    public static string? Validate(string from, string to, out long need)
    {
        need = 0;
        var a = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar);
        var b = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return "đang cài ở chính thư mục này";
        if (b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return "thư mục mới nằm trong thư mục đang cài";
        if (a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return "thư mục đang cài nằm trong thư mục mới";
        if (Writable(to) is { } err) return err;
        need = Size(from);
        long free = FreeSpace(to);
        return need > free ? $"không đủ chỗ trống: cần {need >> 20} MB, ổ đích còn {free >> 20} MB" : null;
    }

    /// <summary>Chép mọi file sang chỗ mới (báo tiến độ từng file), nhớ chỗ mới rồi xoá chỗ cũ.
    /// Hủy hoặc lỗi lúc chép: xoá những gì đã chép, chỗ cũ giữ nguyên. Trả số file chưa xoá được ở chỗ cũ
    /// — <see cref="CleanupMoved"/> dọn nốt lần mở sau.</summary>
    public static int Move(string from, string to, IProgress<(int File, int Total)> progress, CancellationToken ct)
    {
        var files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
        var copied = new List<string>();
        try
        {
            for (int i = 0; i < files.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var dst = Path.Combine(to, Path.GetRelativePath(from, files[i]));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(files[i], dst, true);
                copied.Add(dst);
                progress.Report((i + 1, files.Length));
            }
            // Chỗ mới nhớ trước chỗ cũ: ngắt giữa hai lần ghi chỉ để sót file ở chỗ cũ, không bao giờ dọn nhầm chỗ đang dùng.
            Remember(DirValue, to);
            Remember(MovedValue, from);
        }
        catch
        {
            foreach (var f in copied)
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Thư mục con rỗng do lần chép tạo ra — sâu nhất trước, cuối cùng là chính thư mục đích.
            try
            {
                foreach (var d in Directory.GetDirectories(to, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(to))
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        // No temp folder is passed: only the old install folder is cleared.
        return Uninstaller.Remove(from, "", false);
    }

    /// <summary>Lúc khởi động: xoá những gì lần chuyển trước còn để lại ở chỗ cũ (launcher vẫn ghi log vào đó
    /// tới lúc thoát). Hết sạch thì thôi nhớ chỗ cũ. Trả số file còn chưa xoá được.</summary>
    public static int CleanupMoved()
    {
        var old = Read(MovedValue);
        if (old is null) return 0;
        int left = Uninstaller.Remove(old, "", false);
        if (left == 0)
            using (var k = Registry.CurrentUser.OpenSubKey(Key, true)) k?.DeleteValue(MovedValue, false);
        return left;
    }

    /// <summary>Gỡ không giữ dữ liệu: quên thư mục cài — lần mở sau là lần chạy đầu.</summary>
    public static void Forget() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

    private static string? Read(string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key);
        return k?.GetValue(name) as string;
    }

    private static void Remember(string name, string value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Key);
        k.SetValue(name, value);
    }

    /// <summary>Tạo thư mục rồi thử ghi một file: null khi ghi được, ngược lại là lý do.</summary>
    private static string? Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "không ghi được: " + ex.Message; }
    }
}
