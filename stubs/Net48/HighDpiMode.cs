// Thay cho Application.SetHighDpiMode / HighDpiMode của WinForms .NET Core 3+: net48 không có.
// net48 đặt DPI awareness bằng app.config/manifest, Mono không có gì để đặt: trả false (không đặt được),
// như SetHighDpiMode của .NET khi chế độ không áp dụng được.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    PerMonitorV2 = 3,
}

internal static class ApplicationNet8
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
