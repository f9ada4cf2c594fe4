using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CyvoBex.Licensing;

/// <summary>
/// Starts, signals and verifies the bot for one install directory; releaseKeys are the keys the
/// release manifest is checked against.
/// </summary>
internal sealed class BotProcess(string installDir, IReadOnlyList<ECDsa> releaseKeys) : IBotHost
{
    public const string DefaultServerId = BotInstance.DefaultServerId;

    /// <summary>
    /// KeepWatchdogWaiting finds wait flags by the UpdateWaitFile prefix, so a wait flag whose name
    /// does not start with it is never refreshed.
    /// </summary>
    public const string LauncherExeFile = "launcher.exe.path",
                        UpdateRequestFile = "update.request",
                        UpdateWaitFile = "update.wait",
                        UpdateDoneFile = "update.done",
                        QuitSignalFile = "bot.quit";
    /// <summary>
    /// The wait flag body is this tag followed by the helper's pid, e.g. "watchdog:4120".
    /// </summary>
    private const string WaitTag = "watchdog:";
    /// <summary>
    /// Time after a hand-off before FallbackIfWatchdogSilent checks whether the done flag was
    /// taken.
    /// </summary>
    private const int WatchdogPickupMs = 10000;
    private const int HoldAfterStartMs = 30000;

    private readonly string _dir = installDir;
    private readonly IReadOnlyList<ECDsa> _keys = releaseKeys;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>File chạy của bot trong thư mục cài.</summary>
    public string ExePath => Path.Combine(_dir, Updater.BotExe);

    public bool IsRunning() => Updater.BotRunning();

    public IReadOnlyList<string> RunningServers()
    {
        var running = new List<string>();
        foreach (var id in Updater.AllServers())
        {
            if (Updater.BotRunning(id))
            {
                running.Add(id);
            }
        }
        return running;
    }

    /// <summary>Nhờ watchdog mở <paramref name="serverId"/> trong phiên người dùng hiện tại —
    /// để không hộp thoại UAC nào hiện ra khi bấm. Không đợi được watchdog thì tự mở
    /// (trường hợp cập nhật mới phủ watchdog cũ không nhận lệnh, hoặc tiến trình canh đã chết).</summary>
    public void Launch(string serverId)
    {
        try
        {
            // Best effort: failing to record the launcher path never blocks the launch.
            File.WriteAllText(Path.Combine(_dir, LauncherExeFile), Environment.ProcessPath ?? "");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // Verify before any hand-off, so a tampered install throws before a done flag is written.
        // The hold is released at once when the helper takes over.
        var hold = Verify();
        if (HandToWatchdog(serverId))
        {
            hold.Dispose();
            // Fire-and-forget: the fallback catches and logs its own failures.
            _ = FallbackIfWatchdogSilent(serverId);
            return;
        }

        Start(serverId, hold);
    }

    /// <summary>File bot phải khớp đúng bản đã ký, không cần online —
    /// file bot bị tráo thì bot không chạy.</summary>
    private ReleaseManifest.Hold Verify()
    {
        if (ReleaseManifest.Verify(_dir, _keys, out var hold, out var failure) != ReleaseManifest.Status.Ok)
        {
            LicenseLog.Write("launcher", "KHÔNG mở bot: " + failure);
            throw new BotTamperedException("File bot đã bị thay đổi so với bản phát hành — bấm lại ô để cài lại");
        }
        return hold;
    }

    private void Start(string serverId, ReleaseManifest.Hold? hold = null)
    {
        // The fallback path passes no hold, so the files are verified again at that point.
        hold ??= Verify();
        try
        {
            Process.Start(new ProcessStartInfo(ExePath)
            {
                UseShellExecute = true,
                WorkingDirectory = _dir,
                Arguments = "--server " + serverId,
            });
        }
        catch
        {
            // Mở bot không được — trả lại khóa ngay, không thì file bot khóa tới tận hẹn giờ
            hold.Dispose();
            throw;
        }

        // bot cần đọc xong các DLL/.NET runtime mới gọi được — giữ khóa cho tới lúc đó
        _ = Task.Delay(HoldAfterStartMs).ContinueWith(_ => hold.Dispose(), TaskScheduler.Default);
    }

    /// <summary>Ghi cờ mở bot rồi đưa tiến trình canh đang đợi vào cuộc.
    /// Quá <see cref="WaitFresh"/> mà không đụng tới thì tự bỏ qua: tiến trình canh đã
    /// chết hoặc cờ là rác, để Start làm lấy chứ không chờ mãi.</summary>
    private bool HandToWatchdog(string serverId)
    {
        var wait = Path.Combine(_dir, BotInstance.File(UpdateWaitFile, serverId));
        try
        {
            // A missing flag, or one untouched for more than WaitFresh (15 min), means no helper
            // is waiting.
            if (!File.Exists(wait) || DateTime.UtcNow - File.GetLastWriteTimeUtc(wait) > WaitFresh)
            {
                return false;
            }
            var body = File.ReadAllText(wait).Trim();
            if (!body.StartsWith(WaitTag, StringComparison.Ordinal)
                || !int.TryParse(body.AsSpan(WaitTag.Length), out var pid))
            {
                return false;
            }

            // cờ chết: tiến trình bị giết giữa lúc ra hiệu, hoặc Windows dùng lại pid.
            // pid còn sống mà là tiến trình khác thì tên và giờ bắt đầu sẽ không khớp.
            var watchdog = Process.GetProcessById(pid);
            try
            {
                // The process name must be the bot exe name without ".exe". A process started
                // after the flag's last write cannot have written it.
                if (!string.Equals(watchdog.ProcessName, Path.GetFileNameWithoutExtension(Updater.BotExe),
                        StringComparison.OrdinalIgnoreCase)
                    || watchdog.StartTime.ToUniversalTime() > File.GetLastWriteTimeUtc(wait))
                {
                    return false;
                }
            }
            finally { watchdog?.Dispose(); }

            // The done flag is the hand-off signal and holds the server id. If it is gone when the
            // fallback checks, the helper has taken it.
            File.WriteAllText(Path.Combine(_dir, BotInstance.File(UpdateDoneFile, serverId)), serverId);
            LicenseLog.Write("launcher", "giao tiến trình canh (pid " + pid + ") mở bot " + serverId + " — không hộp UAC");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Tiến trình canh không nhận lệnh trong <see cref="WatchdogPickupMs"/> → tự mở.</summary>
    private async Task FallbackIfWatchdogSilent(string serverId)
    {
        var done = Path.Combine(_dir, BotInstance.File(UpdateDoneFile, serverId));
        await Task.Delay(WatchdogPickupMs).ConfigureAwait(false);
        if (Updater.BotRunning(serverId) || !File.Exists(done))
        {
            return; // bot đã chạy, hoặc tiến trình canh đã nhận lệnh
        }
        try
        {
            // Delete the flag first so it no longer asks for a start once the launcher is starting
            // the bot itself.
            File.Delete(done);
            LicenseLog.Write("launcher", "tiến trình canh không nhận lệnh mở bot " + serverId + " → tự mở");
            Start(serverId);
        }
        catch (Exception e)
        {
            LicenseLog.Write("launcher", "tự mở bot sau khi canh im lặng lỗi: " + e.Message);
        }
    }

    /// <summary>Bot viết cờ này khi bấm thoát — launcher đọc rồi mới kết thúc. Cờ cũ
    /// (bot bị giết giữa chừng) xóa đi, không là lần mở sau thoát luôn.</summary>
    public static bool ConsumeQuitSignal(string dir, string serverId = DefaultServerId)
    {
        var flag = Path.Combine(dir, BotInstance.File(QuitSignalFile, serverId));
        try
        {
            if (!File.Exists(flag))
            {
                return false;
            }
            // A flag older than QuitSignalFresh (60 s) is still deleted but reports false.
            var fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(flag) <= QuitSignalFresh;
            File.Delete(flag);
            return fresh;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Nhờ bot của server này đưa cửa sổ lên trước qua thông điệp đã đăng ký.
    /// Không đăng ký được thì id = 0 và không gửi gì.</summary>
    public void BringToFront(string serverId)
    {
        // -1 lets any process take the foreground, so the bot can raise its own window.
        AllowSetForegroundWindow(-1);
        var id = RegisterWindowMessage(BotInstance.ShowMessage(serverId));
        if (id != 0)
        {
            // 0xFFFF is the broadcast handle. Windows that registered a different name get a
            // different id and ignore it.
            PostMessage((IntPtr)0xFFFF, id, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>Gửi lệnh thoát tới bot của server này qua thông điệp đã đăng ký.</summary>
    public void RequestQuit(string serverId)
    {
        var id = RegisterWindowMessage(BotInstance.QuitMessage(serverId));
        if (id != 0)
        {
            PostMessage((IntPtr)0xFFFF, id, IntPtr.Zero, IntPtr.Zero);
        }
    }

    private static readonly TimeSpan QuitSignalFresh = TimeSpan.FromSeconds(60);

    /// <summary>Cờ chờ quá hạn này mà không được chạm tới thì coi là rác.</summary>
    private static readonly TimeSpan WaitFresh = TimeSpan.FromMinutes(15);

}
