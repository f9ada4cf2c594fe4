/// <summary>
/// Giao diện đã chọn ("light" hoặc "dark"), giữ trong Settings/General.ini cạnh NoticeSeen —
/// cùng mục Microauto, khoá Theme.
/// </summary>
internal static class UiThemeSetting
{
    private const string Key = "Theme", Light = "light", Dark = "dark";

    // Chưa có khoá hoặc giá trị lạ → sáng
    public static string Read(string installDir) => Normalize(NoticeSeen.Read(installDir, Key));

    public static bool Write(string installDir, string value) => NoticeSeen.Write(installDir, value, Key);

    public static string Normalize(string value) => value == Dark ? Dark : Light;

    public static bool IsDark(string value) => value == Dark;
}
