using System.Configuration;
using System.Diagnostics;
using CyvoBex.Licensing;

/// <summary>
/// Điểm vào Launcher: chọn thư mục cài (lần đầu), gắn log, nối các phần rồi mở FormLauncher.
/// Địa chỉ máy chủ đọc từ App.config (ApiUrl, WebUrl).
/// </summary>
internal static class Program
{
    private static string? _installDir;

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Nhiều handler là async void — lỗi lọt ra ghi vào error.txt để góp ý gửi kèm
        Application.ThreadException += (_, e) => Crash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash(e.ExceptionObject);

        string? dir = InstallLocation.Remembered();
        if (dir == null)
        {
            // Lần đầu: chọn nơi cài; đóng hộp thoại là thoát
            using var pick = new InstallDirDialog(InstallLocation.Default, () => null, null, firstRun: true);
            if (pick.ShowDialog() != DialogResult.OK || pick.ChosenDir == null) return;
            dir = pick.ChosenDir;
            // "Dùng mặc định" không qua ChooseFresh — ghi nhớ ở đây
            if (dir == InstallLocation.Default && InstallLocation.ChooseFresh(dir) is { } err)
            {
                MessageBox.Show(LauncherStrings.InstallDirFail(err), "CyvoBex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        _installDir = dir;
        // Lần mở sau khi chuyển thư mục (--moved) dọn file còn sót ở chỗ cũ; còn sót nữa thì dọn ở lần mở kế tiếp
        InstallLocation.CleanupMoved();

        string logs = Path.Combine(dir, "Logs");
        object gate = new();
        LicenseLog.Sink = (cat, msg) =>
        {
            lock (gate)
            {
                Directory.CreateDirectory(logs);
                File.AppendAllText(Path.Combine(logs, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + cat + "] " + msg + Environment.NewLine);
            }
        };
        // Giao diện đã lưu — trước khi dựng view nào
        LauncherTheme.Use(UiThemeSetting.IsDark(UiThemeSetting.Read(dir)));

        if (args.Contains("--demo-assistant"))
        {
            Application.Run(FormAssistant.Demo());
            return;
        }

        string apiUrl = ConfigurationManager.AppSettings["ApiUrl"], webUrl = ConfigurationManager.AppSettings["WebUrl"];
        string version = (typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);
        var keys = ReleaseKeys.Load(AppDomain.CurrentDomain.BaseDirectory);
        string hwid = Hwid.Compute();
        var api = new LicenseClient(apiUrl);
        string settings = Path.Combine(dir, "Settings");
        var store = new SessionStore(Path.Combine(settings, "license.dat"), hwid);
        var cache = new ServerListCache(settings);
        // Bot của server nào cũng phải thấy đang chạy, không chỉ server mặc định
        Updater.KnownServers = () => cache.Load()?.Servers?.Select(s => s.Id) ?? Enumerable.Empty<string>();
        var deps = new LauncherDeps
        {
            Api = api,
            Session = new HubSession(api, store, cache, hwid, () => version, Updater.BotRunning),
            Updater = new Updater(apiUrl, dir, keys),
            Bot = new BotProcess(dir, keys),
            InstallDir = dir,
            ApiUrl = apiUrl,
            WebUrl = webUrl,
            Cred = new SavedCredential(Path.Combine(settings, "launcher.cred"), hwid),
            JustUpdatedTo = args.Contains(SelfUpdate.UpdatedArg) ? version : null,
            StartInTray = args.Contains(SelfUpdate.TrayArg),
        };

        string? restart;
        string restartArgs;
        using (var form = new FormLauncher(deps))
        {
            Application.Run(form);
            restart = form.RestartExe;
            restartArgs = form.RestartMoved ? SelfUpdate.MovedArg : SelfUpdate.UpdatedArg + (form.RestartInTray ? " " + SelfUpdate.TrayArg : "");
        }
        // Sau cập nhật / chuyển thư mục: mở lại bằng đường dẫn tuyệt đối
        if (restart != null) Process.Start(new ProcessStartInfo(Path.GetFullPath(restart), restartArgs) { UseShellExecute = false });
    }

    private static void Crash(object? error)
    {
        try
        {
            string dir = _installDir ?? InstallLocation.Default;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error + Environment.NewLine);
        }
        catch (Exception) { /* không ghi được thì thôi */ }
    }
}
