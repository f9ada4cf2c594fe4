namespace CyvoBex.Licensing;

/// <summary>Đổi icon dạng KHO THƯ VIỆN: mỗi mục là một THƯ MỤC
/// "IconPacks\{id}\" chứa ĐỦ 3 file với TÊN CỐ ĐỊNH — launcher.ico /
/// bot.ico / pause.ico. File tên tùy ý / thiếu = cả mục bị bỏ qua.</summary>
internal static class IconPacks
{
    public const string Folder = "IconPacks";
    public const string CurrentFile = "current.txt";
    public const string Launcher = "launcher.ico", Bot = "bot.ico", Pause = "pause.ico";

    /// <summary>Id (tên thư mục) các mục đủ 3 file — thứ tự ổn định (ordinal).</summary>
    public static string[] List(string root)
    {
        try
        {
            var dir = Path.Combine(root, Folder);
            // A missing folder means no packs, not an error.
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            // A directory counts only if all three fixed file names exist in it. Ordinal ordering
            // keeps the list the same across cultures.
            return Directory.GetDirectories(dir)
                .Select(Path.GetFileName).Where(id => id is not null)
                .Where(id => new[] { Launcher, Bot, Pause }
                    .All(f => File.Exists(Path.Combine(dir, id!, f))))
                .Select(id => id!)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and permission errors look the same to callers as having no packs.
            return Array.Empty<string>();
        }
    }

    /// <summary>Mục đang dùng (null = icon mặc định của build).</summary>
    public static string? Current(string root)
    {
        try
        {
            var id = File.ReadAllText(Path.Combine(root, Folder, CurrentFile)).Trim();
            // The stored id must still name a complete pack. An empty, stale or incomplete entry
            // falls back to null, and so does a missing current.txt, since FileNotFoundException
            // is an IOException.
            return id.Length > 0 && List(root).Contains(id) ? id : null;
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException) { return null; }
    }

    /// <summary>Chọn NGẪU NHIÊN một mục khác mục đang dùng (chỉ 1 mục → giữ
    /// nguyên). Trả id mục vừa chọn, null nếu không có mục nào.</summary>
    public static string? PickNext(string root, Random rnd)
    {
        var all = List(root);
        if (all.Length == 0) return null;
        var cur = Current(root);
        // The current pack is excluded only when another pack exists. With a single pack it is
        // picked again, and with no current pack any pack can be chosen.
        var pool = all.Length > 1 && cur is not null
            ? all.Where(id => id != cur).ToArray() : all;
        var pick = pool[rnd.Next(pool.Length)];
        // If the write fails, the pick is still returned but not saved, so Current keeps reporting
        // the previous pack.
        try { File.WriteAllText(Path.Combine(root, Folder, CurrentFile), pick); }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException) { }
        return pick;
    }

    /// <summary>Đường dẫn file của mục hiện dùng (null nếu dùng mặc định).</summary>
    public static string? PathOf(string root, string file)
    {
        var cur = Current(root);
        // The file's existence was checked only when List ran inside Current.
        return cur is null ? null : Path.Combine(root, Folder, cur, file);
    }
}
