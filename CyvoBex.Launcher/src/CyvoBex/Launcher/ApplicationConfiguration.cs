/*
 * Applies WinForms process defaults (visual styles, GDI text rendering, per-monitor DPI awareness)
 * before any window is created.
 */
namespace CyvoBex.Launcher;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
