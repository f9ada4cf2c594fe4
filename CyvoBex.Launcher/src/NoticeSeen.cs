using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Id of the notice last closed, kept in Settings/General.ini under the install
/// directory.
/// </summary>
internal static class NoticeSeen
{
    /// <summary>
    /// Shares General.ini with other settings, kept apart by this section and key.
    /// </summary>
    private const string Section = "Microauto", Key = "NoticeSeen";

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(
        string section, string key, string def, StringBuilder result, int size, string path);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WritePrivateProfileString(
        string section, string key, string value, string? path);

    private static string IniPath(string installDir) =>
        Path.Combine(installDir, "Settings", "General.ini");

    public static string Read(string installDir, string key = Key)
    {
        // An id longer than the buffer is cut short and never matches the current one.
        var b = new StringBuilder(32);
        // The result is ignored. A missing file or key yields the "" default, and a 32-char buffer
        // holds at most 31 characters.
        GetPrivateProfileString(Section, key, "", b, b.Capacity, IniPath(installDir));
        return b.ToString();
    }

    public static bool Write(string installDir, string id, string key = Key)
    {
        // The directory usually exists, but a clean machine may not have created it yet.
        try { Directory.CreateDirectory(Path.Combine(installDir, "Settings")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        // A null id is written as an empty value. False reports a failed write, and the error is
        // available through SetLastError.
        return WritePrivateProfileString(Section, key, id ?? "", IniPath(installDir));
    }
}
