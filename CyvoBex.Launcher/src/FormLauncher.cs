/*
 * Runs the launcher window as a single Form that swaps three views (login, server hub,
 * loading/message state) and owns the session, timers, tray icon and cancellation token they
 * share. Startup resumes the session, loads the server and bot version lists together, then
 * renders tiles. A tile click goes through RunTile, which picks, installs or keeps a bot version,
 * hands the session to that server and launches the bot. PollBot then watches running bots and
 * brings the window back when they all exit. Timers quietly refresh the hub, tick the plan
 * countdown and look for a newer launcher, which is staged in the background and applied by
 * quitting with RestartExe set. Tile, tray and update actions check the shared _busyId and skip
 * while it is set.
 */
using CyvoBex.Launcher.Shared;
using CyvoBex.Licensing;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Cửa sổ Launcher với 3 lớp view chèn vào cùng 1 Form: đăng nhập → ô server → trạng thái.
/// Form giữ vòng đời & token; mỗi view chỉ lo một màn. Không blocking UI, không .GetAwaiter().
/// </summary>
internal sealed class FormLauncher : Form
{
    /// <summary>
    /// The dependencies passed to the constructor; the session, updater, API client, bot
    /// controller, credential store and install directory are all reached through this field.
    /// </summary>
    private readonly LauncherDeps _d;
    private readonly HubSession _session;
    /// <summary>
    /// Built from the updater and install directory; its Installing flag blocks closing the form,
    /// applying a launcher update, moving the install directory and uninstalling while a bot
    /// install runs.
    /// </summary>
    private readonly BotUpdateFlow _flow;
    /// <summary>
    /// Per-install Settings folder; LauncherConfig is loaded from and saved to it, and
    /// AssistantContext reads each server's General.ini under it.
    /// </summary>
    private readonly string _settingsDir;
    /// <summary>
    /// The three views are not readonly because ChangeTheme throws them away and builds new ones
    /// through CreateViews.
    /// </summary>
    private LoginView _login;
    private HubView _hub;
    private StateView _state;
    private string _theme;
    /// <summary>
    /// 30 * 60 * 1000 = 1,800,000 ms, so a periodic launcher check every 30 minutes; the
    /// constructor starts it only when deps.SelfUpdate is set.
    /// </summary>
    private readonly System.Windows.Forms.Timer _selfUpdateTimer = new() { Interval = 30 * 60 * 1000 };
    /// <summary>
    /// Tick count when the last launcher check started; setting it to null lets the next
    /// CheckSelfUpdate call bypass the minimum gap.
    /// </summary>
    private long? _selfUpdateAt;
    /// <summary>
    /// True from the moment CheckSelfUpdate starts a background check until OnSelfUpdateChecked
    /// runs on the UI thread.
    /// </summary>
    private bool _selfUpdating;
    /// <summary>
    /// _keepSession makes FormClosed only stop the heartbeat instead of calling OnExit, and is set
    /// before a restart; _applyFailed stops Render from retrying the staged update on its own;
    /// _applying guards ApplyLauncherUpdate against re-entry.
    /// </summary>
    private bool _keepSession, _applyFailed, _applying;
    /// <summary>
    /// Counts Gone results from SelfUpdate.Apply; only the first one triggers a fresh download,
    /// later ones leave the update to the user.
    /// </summary>
    private int _goneRetries;
    // Bản Launcher đã tải sẵn, chờ áp ngay khi ô server rảnh
    private string? _stagedLauncher;

    /// <summary>
    /// Polls bot processes every 2 seconds; it runs only while at least one bot is believed to be
    /// running and is stopped on the login screen.
    /// </summary>
    private readonly System.Windows.Forms.Timer _botPoll = new() { Interval = 2000 };
    /// <summary>
    /// Ticks every second so the plan's remaining time can be redrawn without a server call.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    /// <summary>
    /// Fires at the short burst interval; RefreshHubQuiet decides per tick whether enough time has
    /// passed, so outside a burst window most ticks return without a request.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hubRefresh = new() { Interval = HubBurstMs };
    // Thời gian còn lại tự đổi theo đồng hồ (1s, tại chỗ); gói/server làm mới âm thầm (120s thường,
    // burst 20s trong 5 phút mua)
    private bool AnyBotRunning => _running.Count > 0;

    /// <summary>
    /// Worked example: the timer fires every 20,000 ms, but outside the 300,000 ms burst window
    /// each tick needs 120,000 ms since _hubLoadedAt, so a fetch happens roughly every sixth tick;
    /// activating the window needs only 30,000 ms.
    /// </summary>
    private const int HubRefreshMs = 120_000, HubBurstMs = 20_000, HubBurstWindowMs = 300_000, HubActivateMs = 30_000;
    /// <summary>
    /// _hubLoadedAt is the tick of the last load attempt, successful or not; _hubBurstUntil is the
    /// tick until which the 20-second gap applies and is set by OpenWeb.
    /// </summary>
    private long _hubLoadedAt, _hubBurstUntil;
    /// <summary>
    /// Re-entry guard so a timer tick, an Activated event and a heartbeat change cannot start
    /// overlapping quiet refreshes.
    /// </summary>
    private bool _hubQuiet;

    /// <summary>
    /// Cancelled on close, before moving the install directory and before uninstalling; every
    /// background install, version fetch and self-update uses this token or one linked to it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Per-tile message that replaces the normal tile status (any kind except Busy) until the user
    /// clicks that tile again.
    /// </summary>
    private readonly Dictionary<string, (string Text, Tone Tone)> _tileMsg = new();

    private LauncherConfig _cfg;
    /// <summary>
    /// Null means no server list is loaded (login screen, failed load); Render, RenderAccount and
    /// most actions return early while it is null, and ShowLogin resets it.
    /// </summary>
    private HubServersResponse? _servers;
    /// <summary>
    /// Visible only while the window is hidden: HideToTray shows it and ShowFromTray hides it.
    /// </summary>
    private readonly NotifyIcon _tray;
    /// <summary>
    /// _fromCache marks a list served from cache; _loading guards LoadHubAsync; _exitHandling
    /// pauses PollBot and quiet refreshes while bot exit or logout is handled; _quit tells
    /// FormClosing the close is a real exit rather than hide-to-tray.
    /// </summary>
    private bool _fromCache, _loading, _exitHandling, _quit;

    /// <summary>
    /// Server ids with a running bot, compared ordinally; RefreshBot and PollBot replace the whole
    /// set rather than edit it, except RunTile adding the id it just launched.
    /// </summary>
    private HashSet<string> _running = new(StringComparer.Ordinal);
    /// <summary>
    /// The id launched most recently; PollBot keeps it in the running set for up to 60 seconds
    /// until its process shows up, then clears it.
    /// </summary>
    private string? _launchedId;
    /// <summary>
    /// Null means the version list has never been fetched or the server was unreachable; an empty
    /// array means the server answered with no versions.
    /// </summary>
    private BotVersionInfo[]? _versions;
    private long _versionsAt;
    private const int VersionsFreshMs = 90_000; // danh sách bản bot đọc trong 90 giây thì dùng lại
    /// <summary>
    /// _group is the selected group filter (null shows all); _busyId is the tile being worked on or
    /// TrayBusyId; _status overrides every other status line; _launcherNote shows launcher update
    /// progress.
    /// </summary>
    private string? _group, _busyId, _busyText, _status, _launcherNote;
    /// <summary>
    /// -1 means no progress bar; 101 is passed while a step has no known size.
    /// </summary>
    private int _busyPercent = -1;
    private Tone _statusTone;
    /// <summary>
    /// Selects the fix steps and optional command RenderStatus shows under the status text.
    /// </summary>
    private FixGuide _statusFix;
    private long _launchedAt;
    /// <summary>
    /// Callbacks for the state view's two buttons, replaced on every ShowState call so each message
    /// screen wires its own actions.
    /// </summary>
    private Action? _statePrimary, _stateSecondary;
    /// <summary>
    /// RunTile and RepairBot await this before touching installed files.
    /// </summary>
    private Task _recovery = Task.CompletedTask; // khôi phục bot cài lần trước — chờ xong mới cho cài tiếp
    /// <summary>
    /// Set when recovery leaves unrestored files or the bot is reported as altered; the next
    /// RunTile reinstalls the currently installed version, and a successful install or repair
    /// clears it.
    /// </summary>
    private bool _forceReinstall;
    /// <summary>
    /// Bot version that was blocked on launch with no release manifest present; a later launch of
    /// that same installed version fails at once with the too-old message.
    /// </summary>
    private string? _tooOldVersion;
    private Task _selfUpdateTask = Task.CompletedTask; // lần kiểm tra bản Launcher mới gần nhất
    /// <summary>
    /// At most 3 automatic re-logins within 60 * 60 * 1000 = 3,600,000 ms (one hour).
    /// </summary>
    private const int ReloginMax = 3, ReloginWindowMs = 60 * 60 * 1000;
    /// <summary>
    /// Tick counts of recent automatic re-logins, oldest at the head, trimmed by SessionDropped.
    /// </summary>
    private readonly Queue<long> _relogins = new();
    /// <summary>
    /// True while SessionDropped is re-logging in, so a session drop during that attempt goes
    /// straight to the login view instead of looping.
    /// </summary>
    private bool _autoRelogging;
    internal const string FakerTileId = "tool:systemfaker"; // ô công cụ giả lập, không phải server
    // id đại diện cả khay (Cập nhật bot + Sửa lỗi)
    private const string TrayBusyId = "*";
    /// <summary>
    /// Once true, HideToTray no longer shows the balloon tip; start-in-tray sets it up front.
    /// </summary>
    private bool _trayHinted;
    /// <summary>
    /// How long the "launcher updated to" note stays in the status line.
    /// </summary>
    private const int UpdatedNoteMs = 8000;

    /// <summary>
    /// Builds the window, icon, tray menu and timers, wires session and form events, then shows the
    /// loading state; the session is resumed by StartAsync on Shown only when deps.AutoStart is
    /// set, otherwise the caller must start it.
    /// </summary>
    public FormLauncher(LauncherDeps deps)
    {
        _d = deps;
        _session = deps.Session;
        _flow = new BotUpdateFlow(deps.Updater, deps.InstallDir);
        _settingsDir = Path.Combine(deps.InstallDir, "Settings");
        _cfg = LauncherConfig.Load(_settingsDir);
        // Falls back to the updater's InstalledVersion function so the rest of the form can call
        // it with the null-forgiving operator.
        deps.InstalledVersion ??= deps.Updater.InstalledVersion;

        Text = "Launcher";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Body;
        BackColor = LauncherTheme.Bg;
        ForeColor = LauncherTheme.Text;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(LauncherTheme.S(512), LauncherTheme.S(420));
        Size = MinimumSize; // view tự kích cỡ theo nội dung của nó
        // Mỗi lần mở Launcher = một icon ngẫu nhiên trong giỏ (Settings\Icons)
        IconPacks.PickNext(deps.InstallDir, Random.Shared);
        // Icon order: the pack's launcher.ico if present, otherwise the exe's own icon; any
        // failure retries the exe icon and finally keeps the default.
        try
        {
            string? own = IconPacks.PathOf(deps.InstallDir, "launcher.ico");
            Icon = own != null ? new Icon(own) : Icon.ExtractAssociatedIcon(Environment.ProcessPath)!;
        }
        catch (Exception)
        {
            // Giỏ lỗi hoặc file mất: lấy icon của chính exe
            try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath)!; } catch (Exception) { /* giữ icon mặc định */ }
        }

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Mở Launcher", null, (_, _) => ShowFromTray());
        trayMenu.Items.Add(new ToolStripSeparator());
        // Tác vụ cấp cao đưa ra khay luôn — khỏi mở Launcher chỉ để cập nhật
        trayMenu.Items.Add("Cập nhật Launcher + bot", null, async (_, _) => await UpdateAllNow());
        trayMenu.Items.Add("Sửa lỗi cài đặt bot", null, async (_, _) => await RepairBot());
        trayMenu.Items.Add("Mở thư mục log", null, (_, _) => OpenLogs());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Thoát Launcher", null, (_, _) => Quit());
        // The tray icon reuses the form icon picked above, or the system application icon when
        // none could be set.
        _tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "CyvoBex Launcher", ContextMenuStrip = trayMenu };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        _theme = UiThemeSetting.Read(deps.InstallDir);
        ThemedMenuRenderer.Apply(trayMenu);

        // Titlebar sáng/tối theo theme — set khi handle tạo, trước khi form hiện
        HandleCreated += (_, _) => LauncherTheme.TitleBar(this);

        // Views must exist before the events below render into them and before Show(_state) below.
        CreateViews();

        // BeginInvoke marshals the drop onto the UI thread and needs a window handle, so a
        // sign-out before the handle exists is not acted on here.
        _session.SignedOut += code =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(() => SessionDropped(LicenseMessages.Error(code))));
        };
        _botPoll.Tick += async (_, _) => await PollBot();
        // Only redraws the account column, and only while the window is visible, not minimized and
        // the plan has an end time.
        _clock.Tick += (_, _) =>
        {
            // Đếm lùi từng giây thời gian còn lại của gói
            if (Visible && WindowState != FormWindowState.Minimized && _servers?.EndsAt != null)
                RenderAccount();
        };
        _clock.Start();
        _hubRefresh.Tick += async (_, _) =>
        {
            // No quiet refresh while hidden or minimized; the burst window only shortens the
            // minimum gap, the other guards in RefreshHubQuiet still apply.
            if (!Visible || WindowState == FormWindowState.Minimized) return;
            await RefreshHubQuiet(Environment.TickCount64 < _hubBurstUntil ? HubBurstMs : HubRefreshMs);
        };
        _hubRefresh.Start();
        _selfUpdateTimer.Tick += (_, _) => CheckSelfUpdate();
        // Without SelfUpdate the periodic check never runs and CheckSelfUpdate returns at its
        // first test.
        if (deps.SelfUpdate) _selfUpdateTimer.Start();
        // After a self-update restart, shows the new version for 8 seconds; the one-shot timer
        // disposes itself and clears the note only if it still holds this exact text, so a later
        // note is not wiped.
        if (deps.JustUpdatedTo != null)
        {
            _launcherNote = LauncherStrings.LauncherUpdatedTo(deps.JustUpdatedTo);
            var clear = new System.Windows.Forms.Timer { Interval = UpdatedNoteMs };
            clear.Tick += (_, _) =>
            {
                clear.Stop();
                clear.Dispose();
                if (_launcherNote == LauncherStrings.LauncherUpdatedTo(deps.JustUpdatedTo))
                {
                    _launcherNote = null;
                    if (_servers != null) Render();
                }
            };
            clear.Start();
        }
        // Each activation may refresh, but RefreshHubQuiet skips it unless 30 seconds passed since
        // the last attempt.
        Activated += async (_, _) => await RefreshHubQuiet(HubActivateMs);
        // Compares the heartbeat's licence flag, plan, days left and pending gifts with the loaded
        // list; any difference refreshes with a zero gap, still subject to the other
        // RefreshHubQuiet guards.
        _session.Refreshed += r =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(async () =>
            {
                // Heartbeat báo gói/server đổi thì kéo lại danh sách liền
                if (_servers != null && (r.Licensed != _servers.Licensed || r.Plan != _servers.Plan
                    || r.DaysLeft != _servers.DaysLeft || r.PendingGifts != _servers.PendingGifts))
                    await RefreshHubQuiet(0);
            }));
        };

        // Tự khởi động cùng Windows: mở thẳng vào khay
        if (deps.StartInTray)
        {
            // Starts minimized and hides to the tray once shown, so the window never appears on
            // its own at boot.
            WindowState = FormWindowState.Minimized;
            _trayHinted = true; // không hiện bong bóng mỗi lần tự mở lúc boot
            Shown += (_, _) => HideToTray();
        }

        // The loading state is on screen before any session work so nothing else flashes up first.
        Show(_state);
        _state.ShowLoading("Đang kiểm tra phiên đăng nhập…");
        if (deps.AutoStart) Shown += async (_, _) => await StartAsync();

        // Close rules: while a bot install runs the close is refused and any pending quit is
        // dropped; a user close on the login view exits; any other user close hides to the tray.
        FormClosing += (s, e) =>
        {
            // Đang cập nhật bot: giữ Launcher mở để cài đặt chạy xong
            if (_flow.Installing) { e.Cancel = true; _quit = false; return; }
            // Quit() sets _quit first, so its Close() and non-user closes fall through to
            // FormClosed.
            if (!_quit && e.CloseReason == CloseReason.UserClosing)
            {
                // Đang ở màn đăng nhập: đóng là thoát hẳn
                if (Controls.Count == 1 && ReferenceEquals(Controls[0], _login)) { _quit = true; return; }
                e.Cancel = true;
                HideToTray();
            }
        };
        // Cancels background work and disposes the timers and tray icon; with _keepSession set the
        // session is only paused for the restarted launcher, otherwise OnExit is called.
        FormClosed += (_, _) =>
        {
            _cts.Cancel();
            _botPoll.Dispose();
            _clock.Dispose();
            _hubRefresh.Dispose();
            _selfUpdateTimer.Dispose();
            _tray.Dispose();
            if (_keepSession) _session.StopHeartbeat();
            else _session.OnExit();
        };
    }

    /// <summary>
    /// Creates fresh views and wires their events; ChangeTheme calls it again, so every handler
    /// here must go only through the view fields, never a captured old view.
    /// </summary>
    private void CreateViews()
    {
        _login = new LoginView();
        _hub = new HubView();
        _state = new StateView();

        // The view passes login, secret, code flag, remember and remember-password straight to
        // OnLogin.
        _login.LoginRequested += async (l, s, code, rem, remPw) => await OnLogin(l, s, code, rem, remPw);
        _login.OpenWeb += OpenWeb;
        _state.PrimaryClicked += () => _statePrimary?.Invoke();
        _state.SecondaryClicked += () => _stateSecondary?.Invoke();

        _hub.TileClicked += async id => await OnTile(id);
        _hub.GroupSelected += g => { _group = g; Render(); };
        _hub.LogoutClicked += async () => await Logout();
        _hub.OpenDataClicked += OpenDataFolder;
        _hub.InstallDirClicked += MoveInstallDir;
        _hub.FeedbackClicked += OpenFeedback;
        _hub.SupportGroupClicked += () =>
        {
            // Liên hệ Support — mở nhóm Zalo trong trình duyệt
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://zalo.me/g/supportgroup") { UseShellExecute = true }); }
            catch (Exception ex) { LicenseLog.Write("launcher", "Mở nhóm Zalo lỗi: " + ex.Message); }
        };
        _hub.AssistantClicked += OpenAssistant;
        _hub.WhatsNewClicked += () =>
        {
            // Passes the current version list, which may be null before the first load.
            using var dialog = new WhatsNewDialog(_versions, _d.InstalledVersion!.Invoke(), Icon);
            dialog.ShowDialog(this);
        };
        _hub.UninstallClicked += async () => await Uninstall();
        _hub.BannerActionClicked += OnBannerAction;
        _hub.EmptyActionClicked += () => OpenWeb("/pricing");
        _hub.AccountClicked += () => OpenWeb("/account");
        _hub.VersionSelected += OnVersion;
        _hub.ThemeSelected += ChangeTheme;
        _hub.LauncherUpdateClicked += ApplyLauncherUpdate;

        // The launcher version and theme are pushed into the hub view here because a rebuilt view
        // starts without them.
        _hub.SetLauncherVersion(LauncherStrings.LauncherVersion(OwnVersion()));
        _hub.SetTheme(_theme);
    }

    // Đổi giao diện sống — view dựng màu lúc khởi tạo nên đổi sáng/tối thì dựng lại view
    internal void ChangeTheme(string setting)
    {
        // Normalizes and saves the setting; a failed save is only logged, the theme still changes
        // for this session.
        _theme = UiThemeSetting.Normalize(setting);
        if (!UiThemeSetting.Write(_d.InstallDir, _theme))
            LicenseLog.Write("launcher", "Không lưu được giao diện vào General.ini");
        bool dark = UiThemeSetting.IsDark(_theme);
        // Only a switch between light and dark rebuilds views, since the views pick their colours
        // when created; otherwise the hub only updates its selector.
        if (dark != LauncherTheme.IsDark)
        {
            LauncherTheme.Use(dark);
            BackColor = LauncherTheme.Bg;
            ForeColor = LauncherTheme.Text;
            LauncherTheme.TitleBar(this);
            ThemedMenuRenderer.Apply(_tray.ContextMenuStrip);
            // View dựng màu lúc khởi tạo → thay mới, view cũ bỏ đi
            Control[] old = { _login, _hub, _state };
            SuspendLayout();
            Controls.Clear();
            CreateViews();
            foreach (var c in old) c.Dispose();
            // Returns to the hub when a list is loaded, otherwise to the login view, which drops
            // any message or loading screen that was showing.
            if (_servers != null) { Show(_hub); Render(); _hub.FocusFirstTile(); }
            else ShowLogin(null);
            ResumeLayout();
            // Ép vẽ lại bằng một lần đổi kích thước
            if (Visible && WindowState == FormWindowState.Normal) { Width += 1; Width -= 1; }
        }
        else _hub.SetTheme(_theme); // cùng bộ màu → chỉ cập nhật ô chọn
        RefreshBot();
        // A running bot keeps its current look; the status line says so.
        if (AnyBotRunning)
            SetStatus("Bot áp dụng giao diện mới ở lần mở sau", Tone.Sub);
    }

    /// <summary>
    /// Three-part assembly version, with 0.0.0 when none is set.
    /// </summary>
    private static string OwnVersion() => (typeof(FormLauncher).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// Returns early when the view is already the only control, so repeated calls do not clear and
    /// re-add it.
    /// </summary>
    private void Show(Control view)
    {
        if (Controls.Count == 1 && ReferenceEquals(Controls[0], view)) return;
        SuspendLayout();
        Controls.Clear();
        Controls.Add(view);
        ResumeLayout();
    }

    /// <summary>
    /// Stops the heartbeat and bot polling and clears _servers, which stops renders, quiet
    /// refreshes and tray actions until a new load.
    /// </summary>
    internal void ShowLogin(string? message)
    {
        _session.StopHeartbeat();
        _botPoll.Stop();
        _servers = null;
        _login.SetBusy(false);
        // The session's email is set first and then overridden by saved credentials when the store
        // has any.
        _login.SetEmail(_session.Email);
        _login.ShowError(message);
        // Điền sẵn tài khoản; nếu đã chọn lưu thì cả mật khẩu
        var cred = _d.Cred?.Load();
        if (cred != null) { _login.SetEmail(cred.Login); _login.SetSavedPassword(cred.Password); }
        Show(_login);
        _login.FocusFirst();
    }

    /// <summary>
    /// async void because it is called from event handlers and BeginInvoke; errors from the
    /// re-login surface as a message on the login view.
    /// </summary>
    private async void SessionDropped(string? message)
    {
        // Tự đăng nhập lại ngầm bằng tài khoản đã lưu; đang tự đăng nhập lại thì không lặp
        var cred = _autoRelogging ? null : _d.Cred?.Load();
        if (cred == null || cred.SignedOut)
        {
            ShowLogin(message);
            return;
        }
        // Phiên vừa đăng nhập lại đã bị đá tiếp — giới hạn số lần trong một giờ
        long now = Environment.TickCount64;
        while (_relogins.Count > 0 && now - _relogins.Peek() > ReloginWindowMs) _relogins.Dequeue();
        if (_relogins.Count >= ReloginMax)
        {
            LicenseLog.Write("launcher", "tự đăng nhập lại quá " + ReloginMax + " lần / giờ → dừng, chờ người dùng đăng nhập");
            ShowLogin("Phiên bị đăng xuất nhiều lần trong 1 giờ (có thể tài khoản đang đăng nhập ở máy khác) — đăng nhập lại để tiếp tục");
            return;
        }
        _relogins.Enqueue(now);
        _autoRelogging = true;
        try
        {
            _session.StopHeartbeat();
            ShowLoading("Phiên đăng nhập đã hết — đang tự đăng nhập lại…");
            // Re-login always keeps the session remembered; invalid credentials also wipe the
            // saved account so the next drop goes straight to the login view.
            string? err = await _session.LoginAsync(cred.Login, cred.Password, remember: true);
            if (IsDisposed) return;
            if (err == null) { await LoadHubAsync(); return; }
            if (err == "invalid_credentials") _d.Cred!.Clear();
            ShowLogin(LicenseMessages.Error(err));
        }
        finally { _autoRelogging = false; }
    }

    /// <summary>
    /// Stores both button callbacks before showing, replacing whatever the previous message screen
    /// had wired.
    /// </summary>
    internal void ShowState(string title, string body, bool error, string primary, Action onPrimary, string? secondary = null, Action? onSecondary = null)
    {
        _statePrimary = onPrimary; _stateSecondary = onSecondary;
        _state.ShowMessage(title, body, error, primary, secondary);
        Show(_state);
    }

    internal void ShowLoading(string text)
    {
        _state.ShowLoading(text);
        Show(_state);
    }

    // ---------------- Lần khởi động ----------------

    internal async Task StartAsync()
    {
        ShowLoading("Đang kiểm tra phiên đăng nhập…");
        // Khôi phục song song với resume: mở bot vẫn chờ nó xong (_recovery)
        _recovery = RecoverInstall();
        string? err = await _session.ResumeAsync();
        // "signed_out" is a normal state and shows the login view without an error line.
        if (err != null) { SessionDropped(err == "signed_out" ? null : LicenseMessages.Error(err)); return; }
        await LoadHubAsync();
    }

    // Dọn dẹp lần cài trước bị ngắt — chạy nền lúc khởi động
    private async Task RecoverInstall()
    {
        string dir = _d.InstallDir;
        int left;
        try { left = await Task.Run(() => Installer.RecoverAndCleanup(dir)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LicenseLog.Write("launcher", "khôi phục lần cài trước lỗi: " + ex.Message);
            return;
        }
        // Zero means everything was restored; a disposed form means the launcher closed while
        // recovery ran.
        if (left == 0 || IsDisposed) return;
        LicenseLog.Write("launcher", "lần cài trước bị ngắt: " + left + " file chưa khôi phục");
        _forceReinstall = true; // mở bot / cập nhật phải cài lại
        SetStatus(LauncherStrings.InstallRecoverFailed(left), Tone.Danger, FixGuide.FileLocked);
    }

    /// <summary>
    /// Busy state stays on the login view for the whole request; the hub loads only after a
    /// successful login.
    /// </summary>
    private async Task OnLogin(string login, string secret, bool byCode, bool remember, bool rememberPw)
    {
        _login.SetBusy(true);
        // Code login sends null as the password and the code as a separate argument.
        string? err = byCode ? await _session.LoginAsync(login, null, remember, secret) : await _session.LoginAsync(login, secret, remember);
        _login.SetBusy(false);
        if (err != null)
        {
            // Đăng nhập bằng mã sai vẫn trả "invalid_credentials": nói rõ về mã
            _login.ShowError(byCode && err == "invalid_credentials"
                ? "Sai tên đăng nhập / email hoặc mã xác thực. Mỗi mã chỉ dùng được một lần — lấy mã mới rồi thử lại"
                : LicenseMessages.Error(err));
            _login.FocusFirst();
            return;
        }
        // Only password logins change saved credentials: ticking remember-password saves them,
        // unticking clears earlier ones; a save failure still lets the user in.
        if (!byCode && _d.Cred != null) // không chọn lưu thì xoá bản đã lưu trước đó
        {
            try { if (rememberPw) _d.Cred.Save(login.Trim(), secret); else _d.Cred.Clear(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { /* vẫn đăng nhập được, chỉ không ghi nhớ */ }
        }
        await LoadHubAsync();
    }

    /// <summary>
    /// Loads servers and bot versions, chooses between the hub and an error screen, and afterwards
    /// handles a pending update request; _loading drops overlapping calls.
    /// </summary>
    internal async Task LoadHubAsync()
    {
        if (_loading) return;
        _loading = true;
        bool showHub = false;
        try
        {
            if (_servers == null) ShowLoading("Đang tải danh sách server…");
            // Gói chạy song song với hỏi kho bản bot
            var serversTask = _session.LoadServersAsync();
            var versionsTask = _d.Api.GetBotVersionsAsync(_cts.Token);
            var result = await serversTask;
            ApiResult<BotVersionInfo[]> versions;
            try { versions = await versionsTask; }
            catch (Exception ex) when (ex is not OperationCanceledException) { versions = ApiResult<BotVersionInfo[]>.NetworkError(ex.Message); }
            if (IsDisposed) return;
            // No server list: "signed_out" hands off to SessionDropped; a revoked or expired
            // session tries a silent re-login when a saved account exists, otherwise an error
            // screen offers retry or logout.
            if (result.Servers == null)
            {
                if (result.Error == "signed_out") { SessionDropped(null); return; }
                bool revoked = result.Error is "session_revoked" or "session_expired";
                if (revoked && !_autoRelogging)
                {
                    // Phiên bị thu hồi → thử tự đăng nhập lại nếu có tài khoản đã lưu
                    var cred = _d.Cred?.Load();
                    if (cred != null && !cred.SignedOut) { SessionDropped(LicenseMessages.Error(result.Error)); return; }
                }
                _servers = null;
                ShowState("Không tải được danh sách server", LicenseMessages.Error(result.Error), true,
                    revoked ? "Đăng nhập lại" : "Thử lại",
                    revoked ? (Action)(async () => await Logout()) : async () => await RetryLoad(),
                    revoked ? null : "Đăng xuất", revoked ? null : (Action)(async () => await Logout()));
                return;
            }
            _servers = result.Servers;
            _fromCache = result.FromCache;
            _hubLoadedAt = Environment.TickCount64;
            // A successful fetch replaces the list; a reachable server without a list gives an
            // empty array; an unreachable server keeps whatever list was loaded before.
            if (versions.Ok) { _versions = versions.Value; _versionsAt = Environment.TickCount64; }
            else if (!versions.Unreachable) _versions = Array.Empty<BotVersionInfo>(); // máy chủ không có danh sách bản bot
            CheckPin();

            RefreshBot();
            // With a bot running the form polls bots; otherwise it starts the session heartbeat.
            if (AnyBotRunning)
            {
                _botPoll.Start();
            }
            else
            {
                _session.StartHeartbeat();
            }
            // The first tile gets focus only when the hub was not already on screen, so a reload
            // does not move focus.
            showHub = Controls.Count != 1 || !ReferenceEquals(Controls[0], _hub);
            Show(_hub);
            Render();
            if (showHub) _hub.FocusFirstTile();
            CheckSelfUpdate();
            // showHub is reused as the success flag read after the finally block.
            showHub = true;
        }
        finally
        {
            _loading = false;
        }
        // Sau _loading=false: update.request còn thì xử lý
        if (showHub) await RunUpdateRequest();
    }

    // Bot tắt và để lại update.request: cập nhật rồi mở lại đúng server đó
    private async Task RunUpdateRequest()
    {
        string req = Path.Combine(_d.InstallDir, BotProcess.UpdateRequestFile);
        if (_busyId != null || !File.Exists(req)) return;
        // With other bots still running, the request is left on disk and its tile only shows which
        // bots must close first; nothing is deleted.
        if (AnyBotRunning)
        {
            string? wanted = null;
            try { wanted = File.ReadAllText(req).Trim(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* đọc lỗi thì bỏ qua */ }
            if (!string.IsNullOrEmpty(wanted) && !_running.Contains(wanted))
            {
                // Còn bot khác đang chạy: báo trên ô chờ, chưa cập nhật
                _tileMsg[wanted] = (LauncherStrings.UpdateWaitOthers(string.Join(", ", _running.Select(NameOf))), Tone.Warning);
                Render();
            }
            return;
        }
        DateTime mark;
        string target;
        try
        {
            // The file is read and deleted in one step, so each request is acted on at most once,
            // even when it turns out to be stale or for a server no longer allowed.
            mark = File.GetLastWriteTimeUtc(req);
            target = File.ReadAllText(req).Trim();
            File.Delete(req);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        // Yêu cầu quá 10 phút là cũ — bỏ
        if (DateTime.UtcNow - mark > TimeSpan.FromMinutes(10)) { LicenseLog.Write("launcher", "bỏ update.request cũ: " + target); return; }
        var s = _servers?.Servers?.FirstOrDefault(x => x.Id == target);
        // A server missing from the list or outside the plan ends the request silently.
        if (s == null || !Allowed(s)) return; // gói không còn server này thì thôi
        LicenseLog.Write("launcher", "bot yêu cầu cập nhật → mở lại " + target);
        // Bot xin cập nhật: bỏ ghim để lấy bản mới nhất
        if (!string.IsNullOrEmpty(_cfg.PinnedBotVersion)) { _cfg.PinnedBotVersion = null; _cfg.Save(_settingsDir); }
        await RunTile(s);
    }

    // Làm mới danh sách server âm thầm, chỉ vẽ lại khi có thay đổi
    private async Task RefreshHubQuiet(int minGapMs)
    {
        if (_servers == null || _loading || _hubQuiet || _busyId != null || _exitHandling
            || Controls.Count != 1 || !ReferenceEquals(Controls[0], _hub)) return;
        if (Environment.TickCount64 - _hubLoadedAt < minGapMs) return;
        _hubQuiet = true;
        // The attempt time is recorded before the request, so a failure also waits a full gap.
        _hubLoadedAt = Environment.TickCount64; // thử thất bại cũng không tải lại ngay
        try
        {
            var r = await _session.LoadServersAsync();
            // Cached answers and answers that arrive after work started are ignored, so a stale
            // list never replaces a live one mid-action.
            if (IsDisposed || r.Servers == null || r.FromCache || _busyId != null || _loading) return;
            // Lists are compared by their JSON; a list previously loaded from cache always counts
            // as changed, which clears the offline banner once the server answers.
            bool changed = _fromCache
                || JsonSerializer.Serialize(r.Servers) != JsonSerializer.Serialize(_servers);
            _fromCache = false;
            if (!changed) return;
            _servers = r.Servers;
            Render();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LicenseLog.Write("launcher", "Tải lại hub: " + ex.Message);
        }
        finally
        {
            _hubQuiet = false;
        }
    }

    /// <summary>
    /// Skips the fetch when the list is under 90 seconds old; callers set _versionsAt to 0 to force
    /// one. The request is cut after 5 seconds and a failure keeps the old list.
    /// </summary>
    private async Task RefreshVersionsIfStale()
    {
        if (Environment.TickCount64 - _versionsAt < VersionsFreshMs) return;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            cts.CancelAfter(5000);
            var v = await _d.Api.GetBotVersionsAsync(cts.Token);
            if (v.Ok) { _versions = v.Value; _versionsAt = Environment.TickCount64; CheckPin(); }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested) { LicenseLog.Write("launcher", "Tải lại danh sách bản bot: " + ex.Message); }
    }

    /// <summary>
    /// Shows the busy text on the state view's buttons during the retry.
    /// </summary>
    private async Task RetryLoad()
    {
        _state.SetBusy("Đang tải danh sách server…");
        await LoadHubAsync();
    }

    /// <summary>
    /// Drops the saved pin when the policy reports it must be unpinned for the current list, saves
    /// the config and tells the user which version was unpinned; an empty or missing list leaves
    /// the pin alone.
    /// </summary>
    private void CheckPin()
    {
        if (string.IsNullOrEmpty(_cfg.PinnedBotVersion) || _versions == null || _versions.Length == 0) return;
        if (BotVersionPolicy.Decide(_d.InstalledVersion!(), _versions, _cfg.PinnedBotVersion).Action == VersionAction.Unpin)
        {
            string bad = _cfg.PinnedBotVersion!;
            _cfg.PinnedBotVersion = null;
            _cfg.Save(_settingsDir);
            SetStatus(LauncherStrings.Unpinned(bad), Tone.Warning);
        }
    }

    // ---------------- Vẽ ----------------

    private void RefreshBot() => _running = new HashSet<string>(_d.Bot.RunningServers(), StringComparer.Ordinal);

    /// <summary>
    /// Rebuilds the whole hub from _servers, _running, _busyId and the version policy; it returns
    /// at once when no list is loaded.
    /// </summary>
    internal void Render()
    {
        if (_servers == null) return;
        var servers = _servers.Servers ?? Array.Empty<HubServer>();
        bool licensed = _servers.Licensed;

        RenderAccount();

        var groups = new List<string>();
        // Groups keep the order in which they first appear in the server list; a server with no
        // group goes under the fallback group.
        foreach (var s in servers) if (!groups.Contains(GroupOf(s))) groups.Add(GroupOf(s));
        bool showFaker = FakerAvailable();
        if (showFaker && !groups.Contains("Công cụ")) groups.Add("Công cụ");
        // A selected group that no longer exists falls back to showing all tiles.
        if (_group != null && !groups.Contains(_group)) _group = null;
        _hub.SetGroups(groups, _group);

        // Banner priority: running bots, then gifts for an unlicensed account, then the licence
        // problem, then offline, then gifts, then an unseen notice, else none.
        if (AnyBotRunning)
            _hub.SetBanner(LauncherStrings.BannerBotRunning(string.Join(", ", _running.Select(NameOf))), Tone.Accent, "Mở bot");
        else if (!licensed && _servers.PendingGifts > 0 && !_fromCache)
            _hub.SetBanner(LauncherStrings.BannerGifts(_servers.PendingGifts), Tone.Accent, "Nhận quà");
        else if (!licensed)
            _hub.SetBanner(LicenseMessages.Reason(_servers.Reason ?? "expired"), Tone.Danger, "Mua / gia hạn");
        else if (_fromCache || _session.Offline)
            _hub.SetBanner("Mất kết nối — đang dùng danh sách đã lưu", Tone.Warning);
        else if (_servers.PendingGifts > 0)
            _hub.SetBanner(LauncherStrings.BannerGifts(_servers.PendingGifts), Tone.Accent, "Nhận quà");
        else if (NoticeOn)
            _hub.SetBanner(_servers.Notice, Tone.Accent, string.IsNullOrEmpty(_servers.NoticeLink) ? "Đã xem" : "Xem");
        else _hub.SetBanner(null, Tone.Sub);

        // One policy decision is made for all tiles, since every server uses the same installed
        // bot.
        var installed = _d.InstalledVersion!();
        var decision = BotVersionPolicy.Decide(installed, _versions, _cfg.PinnedBotVersion);
        var tiles = new List<TileModel>();
        foreach (var s in servers)
        {
            if (_group != null && GroupOf(s) != _group) continue;
            tiles.Add(Tile(s, installed, decision));
        }

        // System Faker: chỉ hiện khi gói có và đã cài sẵn
        if (showFaker && (_group == null || _group == "Công cụ"))
            tiles.Add(new TileModel { Id = FakerTileId, Name = "System Faker", Status = "Bấm để mở", Kind = TileKind.Ready, Tone = TileStates.ToneOf(TileKind.Ready) });

        // The empty-state text appears only when there are no servers and no tool tile.
        _hub.SetTiles(tiles);
        _hub.SetEmpty(servers.Length == 0 && !showFaker ? "Gói của bạn chưa có server nào" : null,
            "Xem các gói để chọn gói có server bạn muốn chơi.", false, "Xem các gói");

        RenderVersions(installed);
        RenderStatus();
        // An auto-apply is queued with BeginInvoke so it runs after this render returns;
        // _applyFailed and _applying stop it repeating after a failure or while one is in
        // progress.
        _hub.SetLauncherUpdate(_stagedLauncher, CanApplyLauncherUpdate());
        // Có bản Launcher tải sẵn và đang rảnh: áp luôn
        if (_d.SelfUpdate && _stagedLauncher != null && !_applyFailed && !_applying && CanApplyLauncherUpdate())
            BeginInvoke(new Action(ApplyLauncherUpdate));
    }

    /// <summary>
    /// The tile kind comes from TileStates.Map; this method only picks the status text and
    /// percentage for that kind.
    /// </summary>
    private TileModel Tile(HubServer s, Version? installed, VersionDecision decision)
    {
        var kind = TileStates.Map(new TileInput(s.Id, Allowed(s), _running.Contains(s.Id), _busyId, decision, _cfg.PinnedBotVersion));
        var m = new TileModel { Id = s.Id, Name = s.Name, DataVersion = s.LatestPackageVersion, Kind = kind, Tone = TileStates.ToneOf(kind), Clickable = TileStates.Clickable(kind, _busyId != null) };

        switch (kind)
        {
            case TileKind.Busy: m.Status = _busyText; m.Percent = _busyPercent; break;
            case TileKind.Ready: m.Status = "Sẵn sàng"; break;
            case TileKind.UpdateAvailable: m.Status = installed == null ? "Chưa cài — bấm để cài" : LauncherStrings.TileUpdate(decision.Version); break;
            case TileKind.Pinned: m.Status = LauncherStrings.TilePinned(_cfg.PinnedBotVersion); break;
            case TileKind.NotInPlan: m.Status = "Ngoài gói — xem các gói"; break;
            case TileKind.Running: m.Status = "Đang chạy — bấm để mở"; break;
            // Other kinds: another tile busy, a bot running on a different server, or the server
            // outside the plan.
            default: m.Status = _busyId != null ? "Chờ ô khác xong" : Allowed(s) ? "Đóng bot để đổi server" : "Ngoài gói — xem các gói"; break;
        }

        // A stored tile message overrides the status, except on the busy tile, whose progress must
        // stay visible.
        if (kind != TileKind.Busy && _tileMsg.TryGetValue(s.Id, out var msg))
        {
            m.Status = msg.Text; // lỗi mở bot hiện ở ngay ô vừa bấm
            m.Tone = msg.Tone;
        }
        return m;
    }

    /// <summary>
    /// Picker item 0 is the latest version and the rest follow _versions with the latest skipped;
    /// OnVersion relies on this same order.
    /// </summary>
    private void RenderVersions(Version? installed)
    {
        var items = new List<string>();
        int active = 0;
        string? note = null;
        var latest = BotVersionPolicy.Latest(_versions);
        if (latest != null)
        {
            items.Add(LauncherStrings.Latest(latest.Version));
            note = ChangeNotes.Summary(latest.Notes);
            foreach (var v in _versions!)
            {
                if (v == latest) continue;
                items.Add(LauncherStrings.Older(v.Version, v.PublishedAt));
                if (!string.IsNullOrEmpty(_cfg.PinnedBotVersion) && BotVersionPolicy.Find(new[] { v }, _cfg.PinnedBotVersion) != null)
                {
                    active = items.Count - 1;
                    note = ChangeNotes.Summary(v.Notes);
                }
            }
        }
        else items.Add(installed != null ? LauncherStrings.Installed(installed.ToString(3)) : "Chưa cài");

        bool busy = AnyBotRunning || _busyId != null;
        // Version switching is offered only when no bot runs, nothing is busy and a latest version
        // is known.
        _hub.SetVersions(items, active, !busy && latest != null,
            AnyBotRunning ? "Đóng bot để đổi phiên bản" : note);
    }

    /// <summary>
    /// Status priority: an explicit _status with its fix steps, then the launcher update note, then
    /// the offline notice, else an empty line.
    /// </summary>
    private void RenderStatus()
    {
        if (!string.IsNullOrEmpty(_status)) { _hub.SetStatus(_status, _statusTone, LauncherStrings.FixSteps(_statusFix), LauncherStrings.FixHasCommand(_statusFix) ? LauncherStrings.DefenderCommand(_d.InstallDir) : null); return; }
        if (_launcherNote != null) { _hub.SetStatus(_launcherNote, Tone.Accent); return; }
        if (_session.Offline || _fromCache) _hub.SetStatus("Mất kết nối máy chủ", Tone.Warning);
        else _hub.SetStatus("", Tone.Sub);
    }

    /// <summary>
    /// Records the status even with no list loaded, so it appears on the next render of the hub.
    /// </summary>
    private void SetStatus(string? text, Tone tone, FixGuide fix = FixGuide.None)
    {
        _status = text; _statusTone = tone; _statusFix = fix;
        if (_servers != null) RenderStatus();
    }

    // ---------------- Suy diễn server ----------------

    private bool Allowed(HubServer s) => s.Allowed && _servers != null && _servers.Licensed;

    /// <summary>
    /// Surrounding spaces are trimmed so " PvP" and "PvP" fall into one group.
    /// </summary>
    private string GroupOf(HubServer s)
    {
        if (!string.IsNullOrWhiteSpace(s.Group)) return s.Group.Trim();
        return "Khác";
    }

    /// <summary>
    /// The tool tile's exe lives in its own subfolder under the install directory.
    /// </summary>
    private string FakerExe => Path.Combine(_d.InstallDir, "SystemFaker", "SoltevoSystemFaker.exe");

    // Ô riêng, chỉ hiện khi: gói còn hạn + đã cài + giấy phép có tính năng systemfaker
    private bool FakerAvailable()
    {
        // The tile needs a licensed plan, the exe on disk and a stored token.
        if (_servers == null || !_servers.Licensed || !File.Exists(FakerExe)) return false;
        string? token = _session.Stored?.Token;
        if (string.IsNullOrEmpty(token)) return false;
        // Reads the Features list from the stored token's payload; a token that cannot be read
        // counts as no tool.
        try { return (SignedEnvelope.PeekPayload<LicenseClaims>(token)?.Features ?? Array.Empty<string>()).Contains("systemfaker"); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Started through the shell with its own folder as working directory; a Win32 or IO failure
    /// shows in the status line with the message.
    /// </summary>
    private void OpenSystemFaker()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(FakerExe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(FakerExe) };
            System.Diagnostics.Process.Start(psi);
            SetStatus(null, Tone.Sub); // dọn dòng lỗi cũ khi mở lại được
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            LicenseLog.Write("launcher", "mở System Faker lỗi: " + ex.Message);
            SetStatus(LauncherStrings.FakerOpenFailed(ex.Message), Tone.Danger);
        }
    }

    /// <summary>
    /// Falls back to the id itself when the server is not in the loaded list.
    /// </summary>
    private string NameOf(string serverId)
    {
        if (string.IsNullOrEmpty(serverId)) return "";
        var name = _servers?.Servers?.FirstOrDefault(x => x.Id == serverId)?.Name;
        return name ?? serverId;
    }

    // ---------------- Hành động ----------------

    private async Task OnTile(string id)
    {
        // Ô công cụ: bấm là mở, không qua cài đặt bot
        if (id == FakerTileId) { OpenSystemFaker(); return; }
        // Order matters: the tool tile opens even while busy; server tiles are ignored while busy,
        // brought to front when running, sent to pricing when outside the plan, otherwise launched
        // with old messages cleared.
        if (_busyId != null) return;
        var s = _servers?.Servers?.FirstOrDefault(x => x.Id == id);
        if (s == null) return;

        RefreshBot();
        if (_running.Contains(id)) { _d.Bot.BringToFront(id); return; } // đã mở — đưa lên trước
        if (!Allowed(s)) { OpenWeb("/pricing"); return; }
        _tileMsg.Remove(id);
        SetStatus(null, Tone.Sub);
        await RunTile(s);
    }

    /// <summary>
    /// Full launch sequence; whatever happens, the finally block clears the busy state and redraws,
    /// and each failure goes to the tile and status line through Fail.
    /// </summary>
    private async Task RunTile(HubServer s)
    {
        // 101 is passed for steps with no known size.
        Busy(s.Id, "Đang chuẩn bị…", 101);
        try
        {
            await RefreshVersionsIfStale();
            // Installing waits for startup recovery to finish.
            await _recovery;
            var installed = _d.InstalledVersion!();
            var d = BotVersionPolicy.Decide(installed, _versions, _cfg.PinnedBotVersion);
            // A pin the policy rejects is cleared, and the decision is remade as if nothing were
            // pinned.
            if (d.Action == VersionAction.Unpin)
            {
                // Ghim hỏng (bản bị rút): coi như chưa ghim
                CheckPin();
                d = BotVersionPolicy.Decide(installed, _versions, null);
            }
            bool justInstalled = false;
            string? missed = null;
            // Forced reinstall reuses the installed version when the server still lists it; if
            // not, the current decision stands.
            if (d.Action != VersionAction.Install && _forceReinstall && installed != null)
            {
                // Lần cài trước bị ngắt: cài lại đúng bản đang có
                var forced = BotVersionPolicy.Find(_versions, installed.ToString());
                if (forced != null) d = new VersionDecision(VersionAction.Install, forced.Version);
            }
            // Other bots share the installed files, so with one running the new server opens on
            // the installed version and the install waits.
            if (d.Action == VersionAction.Install && AnyBotRunning && installed != null)
            {
                // Bot khác đang chạy: không cài đè, mở bằng bản đã cài
                LicenseLog.Write("launcher", "bot " + string.Join(",", _running) + " đang chạy → mở " + s.Id + " bằng bản đã cài " + installed + ", chưa cài " + d.Version);
                d = new VersionDecision(VersionAction.Keep, installed.ToString());
            }
            if (d.Action == VersionAction.Install)
            {
                var target = BotVersionPolicy.Find(_versions, d.Version)!;
                // Progress updates only this tile rather than the whole hub.
                var prog = new Progress<(long Done, long Total)>(p =>
                {
                    _busyText = LauncherStrings.Downloading(target.Version, p.Done, p.Total);
                    // Worked example: Done 512 KB of Total 2048 KB gives 25 percent; a zero Total
                    // gives 101.
                    _busyPercent = p.Total > 0 ? (int)Math.Min(100, p.Done * 100 / p.Total) : 101;
                    _hub.UpdateTile(Tile(s, installed, d));
                });
                try
                {
                    // The callback switches the tile text from downloading to installing.
                    await _flow.InstallAsync(target, prog,
                        () => Busy(s.Id, LauncherStrings.Installing(target.Version), 101),
                        _cts.Token);
                    _forceReinstall = false;
                    justInstalled = true;
                }
                catch (LauncherException ex) when (ex.Fix == FixGuide.Network && installed != null && !_forceReinstall)
                {
                    // Lỗi mạng nhưng vẫn có bản đang cài thì mở luôn bản đó
                    LicenseLog.Write("launcher", "tải bot " + target.Version + " lỗi mạng → mở bản đang có " + installed);
                    missed = target.Version;
                    d = new VersionDecision(VersionAction.Keep, installed.ToString());
                }
            }
            // Không cài được và cũng không có bản nào đang cài
            if (d.Action != VersionAction.Install && installed == null)
                throw new LauncherException(_versions == null
                    ? "Chưa cài bot và không kết nối được máy chủ — thử lại khi có mạng"
                    : "Máy chủ chưa có bản cài đặt — thử lại sau", false, FixGuide.None);

            // The session is handed to the chosen server before launch; the offline, not allowed,
            // error and signed-out results stop here.
            Busy(s.Id, "Đang chuyển phiên sang server…", 101);
            var hand = await _session.HandOffAsync(s.Id);
            switch (hand.Status)
            {
                case HandOffStatus.Offline:
                    Fail(s.Id, LauncherStrings.OfflineOnly(NameOf(hand.CurrentServerId)), Tone.Warning); return;
                case HandOffStatus.NotAllowed: Fail(s.Id, LicenseMessages.Error(hand.Code), Tone.Danger); return;
                case HandOffStatus.Error: Fail(s.Id, LicenseMessages.Error(hand.Code), Tone.Danger); return;
                // _busyId is cleared before SessionDropped so the login or reload it triggers is
                // not blocked by the busy state.
                case HandOffStatus.SignedOut: _busyId = null; SessionDropped(hand.Code == "signed_out" ? null : LicenseMessages.Error(hand.Code)); return;
            }

            Busy(s.Id, "Đang mở bot…", 101);
            // Launch runs on a worker thread so the UI keeps responding.
            try { await Task.Run(() => _d.Bot.Launch(s.Id)); }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { _session.HandOffFailed(); Fail(s.Id, "Cần quyền quản trị — bấm lại ô để thử", Tone.Danger, FixGuide.NeedAdmin); return; }
            catch (BotTamperedException ex)
            {
                // File bot khác bản phát hành: cài lại là khỏi
                _session.HandOffFailed();
                // The version to check: the one just installed, or the one already installed.
                string? checkedV = justInstalled ? d.Version : installed?.ToString();
                // Không có bot.manifest mà vẫn bị chặn: bản quá cũ, cài lại cũng không được
                if ((justInstalled || BotVersionPolicy.Same(installed, _tooOldVersion))
                    && !File.Exists(Path.Combine(_d.InstallDir, ReleaseManifest.FileName)))
                {
                    if (justInstalled) _tooOldVersion = d.Version;
                    Fail(s.Id, LauncherStrings.BotTooOld(_tooOldVersion!), Tone.Danger);
                    return;
                }
                _forceReinstall = true; // lần mở sau phải cài lại
                // Retrying helps only when that version is still listed on the server; otherwise
                // the user is sent to the tray repair, which needs a connection.
                bool retry = BotVersionPolicy.Find(_versions, checkedV) != null;
                Fail(s.Id, retry ? ex.Message : "File bot đã bị thay đổi so với bản phát hành — cần mạng để cài lại: chuột phải khay ▸ Sửa lỗi cài đặt bot", Tone.Danger, ex.Fix);
                return;
            }
            catch (Exception ex) { _session.HandOffFailed(); Fail(s.Id, LauncherStrings.LaunchFailed(ex.Message), Tone.Danger); return; }

            // The id is added by hand because the process may not be visible yet; PollBot's
            // 60-second grace covers that gap.
            _running.Add(s.Id);
            _launchedId = s.Id;
            _launchedAt = Environment.TickCount64;
            if (missed != null) SetStatus(LauncherStrings.BotStartedOld(missed, installed!.ToString()), Tone.Warning);
            else SetStatus("Đã mở bot — Launcher thu nhỏ, mở lại khi bot tắt", Tone.Sub);
            // Polling starts and the window minimizes; PollBot brings it back once every bot has
            // exited.
            _botPoll.Start();
            WindowState = FormWindowState.Minimized;
        }
        catch (LauncherException ex) { Fail(s.Id, ex.Message, ex.NeedsAction ? Tone.Warning : Tone.Danger, ex.Fix); }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { /* đóng Launcher giữa chừng — im lặng */ }
        catch (Exception ex) { Fail(s.Id, LauncherStrings.LaunchFailed(ex.Message), Tone.Danger); }
        finally
        {
            _busyId = null;
            _busyPercent = -1;
            if (!IsDisposed && _servers != null) Render();
        }
    }

    // Cập nhật toàn bộ từ khay: kiểm tra Launcher + bot, cài bot mới nếu có.
    private async Task UpdateAllNow()
    {
        // The window is shown first so the user sees progress; nothing starts without a loaded
        // list or while busy or installing.
        ShowFromTray();
        if (_servers == null || _busyId != null || _flow.Installing) return;
        // TrayBusyId marks every tile as waiting for the tray action.
        Busy(TrayBusyId, null, -1);
        SetStatus("Đang kiểm tra bản mới…", Tone.Sub);
        try
        {
            // The version list is forced fresh and the launcher check forced immediate; the check
            // task is captured here and awaited later.
            _versionsAt = 0; // buộc tải lại danh sách bản bot
            await RefreshVersionsIfStale();
            _selfUpdateAt = null; // buộc kiểm tra Launcher ngay
            CheckSelfUpdate();
            var self = _selfUpdateTask;
            // "Cập nhật" phải kéo bot mới nhất — bỏ ghim
            if (!string.IsNullOrEmpty(_cfg.PinnedBotVersion))
            {
                _cfg.PinnedBotVersion = null;
                _cfg.Save(_settingsDir);
            }
            var installed = _d.InstalledVersion!();
            var d = BotVersionPolicy.Decide(installed, _versions, null);
            // A newer version is installed only with no bot running; a running bot raises a
            // warning that needs action.
            if (d.Action == VersionAction.Install)
            {
                RefreshBot();
                if (AnyBotRunning) throw new LauncherException("Bot đang chạy — tắt bot rồi chọn lại ở khay", true, FixGuide.BotRunning);
                await InstallFromTray(BotVersionPolicy.Find(_versions, d.Version)!);
                SetStatus(LauncherStrings.BotUpdated(d.Version), Tone.Success);
            }
            else if (installed != null) SetStatus(LauncherStrings.BotUpToDate(installed.ToString()), Tone.Sub);
            else throw new LauncherException(_versions == null ? "Chưa cài bot và không kết nối được máy chủ — thử lại khi có mạng" : "Máy chủ chưa có bản cài đặt — thử lại sau", false, FixGuide.Network);
            // Waiting for the launcher check keeps the tray busy state until it finishes, so the
            // apply after the finally block sees a staged update.
            await self;
            await Task.Yield();
        }
        catch (LauncherException ex) { SetStatus(ex.Message, ex.NeedsAction ? Tone.Warning : Tone.Danger, ex.Fix); }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return; }
        finally { EndTrayBusy(); }
        // Có bản Launcher tải sẵn: áp luôn
        if (CanApplyLauncherUpdate()) ApplyLauncherUpdate();
    }

    // Sửa lỗi cài đặt từ khay: khôi phục lần cài dở rồi cài lại bản đang dùng (hoặc bản mới nhất).
    private async Task RepairBot()
    {
        // Repair needs a loaded list, nothing busy, and every bot closed.
        ShowFromTray();
        if (_servers == null || _busyId != null || _flow.Installing) return;
        RefreshBot();
        if (AnyBotRunning) { SetStatus("Bot đang chạy — tắt bot rồi chọn lại ở khay", Tone.Warning, FixGuide.BotRunning); return; }
        Busy(TrayBusyId, null, -1);
        SetStatus("Đang sửa lỗi cài đặt bot…", Tone.Sub);
        try
        {
            try
            {
                // Waits for startup recovery, then runs recovery again; the remaining count is
                // only logged because the reinstall below replaces those files.
                await _recovery;
                string dir = _d.InstallDir;
                int left = await Task.Run(() => Installer.RecoverAndCleanup(dir));
                LicenseLog.Write("launcher", "sửa lỗi cài đặt: khôi phục lần cài dở còn " + left + " file lỗi → cài lại");
                _versionsAt = 0; // buộc tải lại danh sách bản bot
                await RefreshVersionsIfStale();
                var installed = _d.InstalledVersion!();
                // Target is the installed version when the server still lists it, otherwise the
                // latest.
                var target = (installed != null ? BotVersionPolicy.Find(_versions, installed.ToString()) : null)
                    ?? BotVersionPolicy.Latest(_versions);
                if (target == null)
                    throw new LauncherException(_versions == null
                        ? "Chưa cài bot và không kết nối được máy chủ — thử lại khi có mạng"
                        : "Máy chủ chưa có bản cài đặt — thử lại sau", false, FixGuide.Network);
                await InstallFromTray(target);
                _forceReinstall = false;
                SetStatus(LauncherStrings.RepairDone(target.Version), Tone.Success);
            }
            catch (LauncherException ex) { SetStatus(ex.Message, ex.NeedsAction ? Tone.Warning : Tone.Danger, ex.Fix); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { SetStatus(LauncherStrings.InstallFailed(ex.Message), Tone.Danger, FixGuide.FileLocked); }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        }
        finally { EndTrayBusy(); }
    }

    /// <summary>
    /// Tray installs report progress in the hub's status line rather than on a tile.
    /// </summary>
    private Task InstallFromTray(BotVersionInfo target) =>
        _flow.InstallAsync(target,
            new Progress<(long Done, long Total)>(p => _hub.SetStatus(LauncherStrings.Downloading(target.Version, p.Done, p.Total), Tone.Sub, null)),
            () => _hub.SetStatus(LauncherStrings.Installing(target.Version), Tone.Sub, null), _cts.Token);

    /// <summary>
    /// Clears the busy marker and redraws so tiles become clickable again.
    /// </summary>
    private void EndTrayBusy()
    {
        _busyId = null;
        if (!IsDisposed && _servers != null) Render();
    }

    /// <summary>
    /// The Logs folder is recreated first, and any failure to open it is only logged.
    /// </summary>
    private void OpenLogs()
    {
        // Thư mục Logs có thể đã bị xoá: tạo lại rồi mới mở
        string dir = Path.Combine(_d.InstallDir, "Logs");
        try
        {
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) { LicenseLog.Write("launcher", "Mở thư mục log lỗi: " + ex.Message); }
    }

    /// <summary>
    /// Sets the busy tile, text and percent together and redraws, which also disables clicks on
    /// other tiles.
    /// </summary>
    private void Busy(string id, string? text, int percent)
    {
        _busyId = id; _busyText = text; _busyPercent = percent; Render();
    }

    /// <summary>
    /// The message goes both to that tile and to the status line, with optional fix steps.
    /// </summary>
    private void Fail(string id, string text, Tone tone, FixGuide fix = FixGuide.None)
    {
        _tileMsg[id] = (text, tone);
        SetStatus(text, tone, fix);
    }

    // ---------------- Bot ----------------

    private async Task PollBot()
    {
        // Skipped while exit handling or logout is already in progress.
        if (_exitHandling) return;
        var runningNow = new HashSet<string>(_d.Bot.RunningServers(), StringComparer.Ordinal);
        // Worked example: launched at tick 10,000 and polled at 40,000 with no process seen yet:
        // 30,000 ms is under 60,000, so the id still counts as running; once its process appears,
        // _launchedId is cleared.
        bool launching = _launchedId != null && !runningNow.Contains(_launchedId)
            && Environment.TickCount64 - _launchedAt < 60000;
        if (launching) runningNow.Add(_launchedId!); // tiến trình vừa khởi động chưa hiện — đừng tưởng bot đã tắt
        else if (_launchedId != null && runningNow.Contains(_launchedId)) _launchedId = null;

        // Còn bot chạy: chỉ cập nhật danh sách, bot nào vừa tắt thì xử lý
        if (runningNow.Count > 0)
        {
            // With some bots still running, only changes are handled: each exited bot without a
            // quit signal gets a crash report, then a pending update request is checked.
            if (!runningNow.SetEquals(_running))
            {
                bool gone = _running.Any(x => !runningNow.Contains(x));
                foreach (string x in _running.Where(x => !runningNow.Contains(x)))
                    if (!BotProcess.ConsumeQuitSignal(_d.InstallDir, x)) AutoCrashReport(x);
                _running = runningNow;
                Render();
                if (gone) await RunUpdateRequest();
            }
            return;
        }

        // Không còn bot nào chạy: báo phiên, xử lý update.request, hiện lại Launcher
        _exitHandling = true;
        // From here every bot has exited; polling stops and _exitHandling blocks a second pass.
        _botPoll.Stop();
        try
        {
            // An update request or a quit signal counts as a normal exit; crash reports go only
            // for bots that left neither.
            bool upd = File.Exists(Path.Combine(_d.InstallDir, BotProcess.UpdateRequestFile));
            bool quit = false; // bot tự thoát (nút đóng trong bot)
            foreach (string ceased in _running)
            {
                bool signaled = BotProcess.ConsumeQuitSignal(_d.InstallDir, ceased);
                quit |= signaled;
                if (!signaled && !upd) AutoCrashReport(ceased);
            }

            _launchedId = null;
            // The session is told the bots exited, passing whether the exit was requested; false
            // means the session is gone and the login view is shown.
            bool signedIn = await _session.OnBotExitedAsync(_cts.Token, upd || quit);
            if (IsDisposed) return;
            if (!signedIn)
            {
                _running.Clear();
                ShowLogin(null);
                RestoreWindow();
                return;
            }

            RefreshBot();
            // A bot started while the session call was awaited, so polling resumes instead of
            // bringing back the hub.
            if (AnyBotRunning) // có bot mới chạy trong lúc chờ
            {
                _botPoll.Start();
                Render();
                return;
            }

            SetStatus(null, Tone.Sub);
            RestoreWindow();
            // The reload ends by running any update request the bot left.
            await LoadHubAsync(); // LoadHubAsync chạy RunUpdateRequest ở cuối
        }
        catch (OperationCanceledException) { /* đang đóng Launcher */ }
        finally
        {
            _exitHandling = false;
        }
    }

    // Tự gửi lỗi bot văng: chỉ khi có token và tìm thấy dấu vết crash mới (trong 10 phút)
    private void AutoCrashReport(string serverId)
    {
        // Reports only with a token, an API address and the server's auto-report setting on;
        // versions are read now, before the worker thread starts.
        string? token = _session.Stored?.Token;
        string api = _d.ApiUrl;
        string dir = _d.InstallDir;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(api) || !AutoReportOn(dir, serverId)) return;
        string launcherV = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";
        string botV = _d.InstalledVersion!()?.ToString(3) ?? "?";
        // Fire-and-forget on a worker thread; every failure is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(4000); // Windows ghi file crash sau khi tiến trình chết
                var now = DateTime.Now;
                // Only a crash found within the last 10 minutes is sent; otherwise nothing is
                // reported.
                var crashAt = CrashEvidence.TakeCrash(dir, now.AddMinutes(-10), now);
                if (crashAt == null) return;
                string note = "Gửi lúc " + now.ToString("dd/MM/yyyy HH:mm:ss") + " · Launcher " + launcherV + " tự gửi · bot cài " + botV + " · server " + serverId + Environment.NewLine;
                byte[] logZip = FeedbackBundle.Build(null, null, now, note, out _, null, crashAt, null, dir, Path.Combine(dir, "Logs"));
                string client = JsonSerializer.Serialize(new Dictionary<string, string> { ["launcher"] = launcherV, ["bot"] = botV, ["server"] = serverId, ["windows"] = Environment.OSVersion.Version.ToString() });
                var body = new FeedbackSubmit("bug", "[Bot tự gửi] bot văng (" + serverId + ") lúc " + crashAt.Value.ToString("HH:mm:ss"), client);
                var r = await new FeedbackClient(api).SendAsync(token, "launcher", body, new[] { new FeedbackClient.Attachment("log", "launcher.zip", logZip) }, default);
                LicenseLog.Write("feedback", "bot văng " + serverId + " lúc " + crashAt.Value.ToString("HH:mm:ss") + " → tự gửi: " + (r.Ok ? "đã gửi #" + r.Value!.Id : "lỗi " + (r.Error?.Message ?? r.Status.ToString())));
            }
            catch (Exception ex) { LicenseLog.Write("feedback", "tự gửi bot văng lỗi: " + ex.Message); }
        });
    }

    /// <summary>
    /// Reads that server's bot settings file; a missing file, a missing key or a read error all
    /// count as enabled.
    /// </summary>
    private static bool AutoReportOn(string installDir, string serverId)
    {
        try
        {
            string ini = Path.Combine(installDir, "Settings", serverId, "General.ini");
            if (!File.Exists(ini)) return true;
            foreach (var line in File.ReadAllLines(ini))
            {
                string t = line.Trim();
                if (t.StartsWith("Set_TuGuiBaoLoi=", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the 16-character key prefix; "False" in any case or "0" turns
                    // reporting off, any other value leaves it on.
                    string v = t[16..].Trim();
                    return !v.Equals("False", StringComparison.OrdinalIgnoreCase) && v != "0";
                }
            }
        }
        catch (Exception) { /* đọc lỗi → mặc định bật như bot */ }
        return true;
    }

    /// <summary>
    /// Shows the window from the tray when hidden and un-minimizes it.
    /// </summary>
    private void RestoreWindow()
    {
        if (!Visible) ShowFromTray();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    }

    /// <summary>
    /// Sets _quit before Close so FormClosing lets the close through instead of hiding to the tray.
    /// </summary>
    internal void Quit()
    {
        _quit = true;
        Close();
    }

    /// <summary>
    /// The balloon tip appears at most once per run.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        _tray.Visible = true;
        if (_trayHinted) return;
        _trayHinted = true;
        _tray.ShowBalloonTip(3000, "CyvoBex Launcher",
            "Launcher vẫn chạy ở khay. Bấm đúp biểu tượng để mở lại, chuột phải ▸ Thoát Launcher để tắt hẳn.", ToolTipIcon.None);
    }

    /// <summary>
    /// Every time the window comes back from the tray, CheckSelfUpdate is asked to look for a
    /// launcher update.
    /// </summary>
    internal void ShowFromTray()
    {
        _tray.Visible = false;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        CheckSelfUpdate(); // mỗi lần mở cửa sổ là một dịp kiểm tra
    }

    // Cột phải tự tính thời gian còn lại theo giờ máy; còn ≤ 3 ngày thì nhấn mạnh
    private void RenderAccount()
    {
        // Remaining time comes from EndsAt against the machine clock; an unlicensed plan or no end
        // date leaves it null.
        if (_servers == null) return;
        var left = !_servers.Licensed || _servers.EndsAt == null ? (TimeSpan?)null : _servers.EndsAt.Value.ToUniversalTime() - DateTime.UtcNow;
        // Worked example: 2.5 days left is at most 3 so the tone is a warning; without an end
        // date, DaysLeft of 3 or less counts; an unlicensed plan or a passed end time is shown as
        // danger.
        bool soon = left != null ? left.Value.TotalDays <= 3 : _servers.DaysLeft is <= 3;
        var tone = !_servers.Licensed || left is { TotalSeconds: <= 0 } ? Tone.Danger : soon ? Tone.Warning : Tone.Sub;
        _hub.SetAccount(
            string.IsNullOrEmpty(_servers.Login) ? _session.Email : _servers.Login,
            LauncherStrings.PlanLine(_servers.Plan, _servers.DaysLeft, _servers.Licensed, left),
            tone, _busyId == null, left == null ? null : LauncherStrings.PlanEndsTip(_servers.EndsAt!.Value.ToUniversalTime()));
    }

    /// <summary>
    /// Ignored while busy; with a bot running the user must confirm closing it first, and a refusal
    /// or failed close cancels the logout.
    /// </summary>
    private async Task Logout()
    {
        if (_busyId != null) return;
        RefreshBot();
        if (AnyBotRunning && !await CloseBotForLogout()) return;
        // The account column is redrawn without remaining time and with the button disabled while
        // the logout request runs.
        _hub.SetAccount(_servers?.Login ?? _session.Email, LauncherStrings.PlanLine(_servers?.Plan, _servers?.DaysLeft, _servers?.Licensed ?? false, null), Tone.Sub, false, null);
        _d.Cred?.MarkSignedOut(); // đăng xuất thì lần mở sau không tự đăng nhập lại
        await _session.LogoutAsync();
        ShowLogin(null);
    }

    // Đăng xuất khi bot đang chạy: hỏi rồi đóng bot an toàn; cửa sổ game giữ nguyên.
    // Đóng bot không xong thì chưa đăng xuất.
    private async Task<bool> CloseBotForLogout()
    {
        // Cancel is the default button, so Enter does not close the bot.
        var ask = new TaskDialogButton("Đóng bot và đăng xuất", true, true);
        var page = new TaskDialogPage
        {
            Caption = "CyvoBex Launcher",
            Heading = "Đăng xuất và đóng bot?",
            Text = "Bot đang chạy sẽ được đóng an toàn, mọi nhân vật đang auto sẽ dừng. Cửa sổ game vẫn mở.",
            Icon = TaskDialogIcon.Warning,
            Buttons = { ask, TaskDialogButton.Cancel }
        };
        page.DefaultButton = TaskDialogButton.Cancel;
        if (TaskDialog.ShowDialog(this, page) != ask) return false;
        // Polling is paused so PollBot does not treat the requested exits as crashes; the loop
        // waits up to 15 seconds, checking every 300 ms.
        _exitHandling = true;
        _botPoll.Stop();
        ShowLoading("Đang đóng bot…");
        foreach (string id in _running) _d.Bot.RequestQuit(id);
        long end = Environment.TickCount64 + 15000;
        while (_d.Bot.IsRunning() && Environment.TickCount64 < end) await Task.Delay(300);
        _exitHandling = false;
        RefreshBot();
        if (!AnyBotRunning) return true;
        _botPoll.Start();
        Show(_hub);
        SetStatus("Bot chưa đóng được — đóng bot bằng tay rồi đăng xuất lại", Tone.Warning);
        Render();
        return false;
    }

    /// <summary>
    /// Feedback box opened from the hub, with no text filled in.
    /// </summary>
    private void OpenFeedback() => OpenFeedback(null);

    // Hộp góp ý ngay trong Launcher; prefill: nội dung chuyển sang từ hội thoại trợ lý
    private void OpenFeedback(string? prefill)
    {
        // Without a token or API address the box is not opened.
        string? token = _session.Stored?.Token;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_d.ApiUrl)) return; // ngoại tuyến: không gửi được
        string client = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["launcher"] = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?",
            ["bot"] = _d.InstalledVersion!()?.ToString(3) ?? "",
            ["windows"] = Environment.OSVersion.Version.ToString()
        });
        // The log attachment is built only when the form asks for it, with the moment it passes.
        using var form = new FormFeedback(new FormFeedback.Options
        {
            Source = "launcher", ClientInfo = client, Token = token, ApiUrl = _d.ApiUrl, WebUrl = _d.WebUrl, Icon = Icon,
            Message = prefill, LogLabel = "Kèm launcher.log",
            Log = s => LicenseLog.Write("feedback", s),
            LogsAt = (pid, name, at) =>
            {
                string clientInfo = "Gửi lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")
                    + " · từ Launcher " + (typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?")
                    + " · bot cài " + (_d.InstalledVersion!()?.ToString(3) ?? "?") + Environment.NewLine;
                byte[] zip = FeedbackBundle.Build(null, null, DateTime.Now, clientInfo, out _,
                    null, at, null, _d.InstallDir, Path.Combine(_d.InstallDir, "Logs"));
                return new List<FeedbackClient.Attachment> { new("log", "launcher.zip", zip) };
            }
        });
        form.ShowDialog(this);
    }

    // Cửa sổ trợ lý — mỗi lúc chỉ một cửa sổ; đã mở thì đưa lên trước
    private FormAssistant? _assistant;

    /// <summary>
    /// Needs a token and API address; an assistant window that is still open is restored and
    /// activated instead of opening a second.
    /// </summary>
    private void OpenAssistant()
    {
        if (string.IsNullOrEmpty(_session.Stored?.Token) || string.IsNullOrEmpty(_d.ApiUrl)) return;
        if (_assistant != null && !_assistant.IsDisposed) { _assistant.WindowState = FormWindowState.Normal; _assistant.Activate(); return; }
        // The token is passed as a function so the assistant reads the current one on each use.
        _assistant = new FormAssistant(new FormAssistant.Options
        {
            Token = () => _session.Stored?.Token, ApiUrl = _d.ApiUrl, Icon = Icon,
            Context = AssistantContext, ContextOffUi = true, Log = s => LicenseLog.Write("assistant", s),
            AttachLabel = "Kèm thông tin Launcher",
            AttachTip = "Gửi kèm bản Launcher / bot đã cài, server, cài đặt chung của bot (đã che mật khẩu, khoá, tên tài khoản, địa chỉ IP) và các dòng log gần nhất để trợ lý chỉ đúng chỗ.",
            // Chuyển hội thoại sang hộp góp ý
            HandOff = text => OpenFeedback(text)
        });
        _assistant.Show(this);
    }

    // Thông tin gửi kèm cho trợ lý: phiên bản, cài đặt chung của 2 server gần nhất (che khoá nhạy cảm), đuôi log
    private string AssistantContext()
    {
        // Built on demand for the assistant; errors while reading files are logged and whatever
        // was collected so far is returned.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Launcher " + (typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?")
            + " · bot đã cài " + (_d.InstalledVersion!()?.ToString(3) ?? "chưa cài")
            + " · Windows " + Environment.OSVersion.Version);
        try
        {
            // Takes the two server folders whose General.ini was written most recently.
            foreach (var di in Directory.Exists(_settingsDir) ? new DirectoryInfo(_settingsDir).GetDirectories()
                .Where(x => File.Exists(Path.Combine(x.FullName, "General.ini")))
                .OrderByDescending(x => File.GetLastWriteTimeUtc(Path.Combine(x.FullName, "General.ini"))).Take(2) : new List<DirectoryInfo>())
            {
                sb.AppendLine().AppendLine("Cài đặt chung bot — server " + di.Name + ":");
                int shown = 0;
                foreach (string line in File.ReadLines(Path.Combine(di.FullName, "General.ini")))
                {
                    // Lines without "=" or 160 characters or longer are skipped, and at most 80
                    // lines per file are sent.
                    if (!line.Contains('=') || line.Length >= 160) continue;
                    int at = line.IndexOf('=');
                    string key = line[..at].Trim();
                    // Khoá nhạy cảm chỉ gửi tên, giá trị ẩn
                    bool secret = SecretKeys.Any(x => key.Contains(x, StringComparison.OrdinalIgnoreCase)) || key.EndsWith("ip", StringComparison.OrdinalIgnoreCase);
                    sb.AppendLine(secret ? key + "=<ẩn>" : Ipv4.Replace(line.Trim(), "<ip>"));
                    if (++shown >= 80) break;
                }
                string logs = Path.Combine(_d.InstallDir, "Logs", di.Name);
                var log = Directory.Exists(logs) ? new DirectoryInfo(logs).GetFiles("auto_*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
                if (log != null) sb.AppendLine().AppendLine("Log bot gần nhất (" + log.Name + "):").AppendLine(TailLines(log.FullName, 25));
            }
            string launcherLog = Path.Combine(_d.InstallDir, "Logs", "launcher.log");
            if (File.Exists(launcherLog)) sb.AppendLine().AppendLine("launcher.log (cuối):").AppendLine(TailLines(launcherLog, 25));
        }
        catch (Exception ex) { LicenseLog.Write("assistant", "đọc thông tin gửi kèm lỗi: " + ex.Message); }
        return sb.ToString();
    }

    // n dòng cuối, chỉ đọc 16KB cuối — không nạp cả file log
    private static string TailLines(string path, int n)
    {
        // Only the last 16,384 bytes are read, and when the file is bigger the first line read may
        // be partial.
        bool trimmed = new FileInfo(path).Length > 16384; // dòng đầu có thể bị cắt dở
        var lines = System.Text.Encoding.UTF8.GetString(TailBytes(path, 16384)).Replace("\r\n", "\n").Split('\n');
        // Worked example: a 20,000-byte file split into 300 lines with n = 25 skips max(1, 275) =
        // 275 lines; a 10-line small file skips max(0, -15) = 0 and returns all 10.
        return Ipv4.Replace(string.Join("\n", lines.Skip(Math.Max(trimmed ? 1 : 0, lines.Length - n))), "<ip>");
    }

    /// <summary>
    /// Matched case-insensitively as substrings of the key, so "UserName" or "ProxyHost" are both
    /// hidden.
    /// </summary>
    private static readonly string[] SecretKeys = ["pass", "key", "token", "secret", "seed", "hwid", "mac", "proxy", "license", "telegram", "captcha", "user", "account", "email", "host"];
    private static readonly Regex Ipv4 = new(@"\b\d{1,3}(\.\d{1,3}){3}\b");

    // Mở chia sẻ đọc/ghi/xoá: bot có thể đang ghi log
    private static byte[] TailBytes(string path, int max)
    {
        // Shared read, write and delete so a bot writing the log does not block this read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long start = Math.Max(0, fs.Length - max);
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[fs.Length - start];
        int got = 0, n;
        while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
        // Reads until the buffer is full or the stream ends, and trims the array when fewer bytes
        // arrived.
        return got == buf.Length ? buf : buf.Take(got).ToArray();
    }

    /// <summary>
    /// Creates the folder first so Explorer always has something to open.
    /// </summary>
    private void OpenDataFolder()
    {
        Directory.CreateDirectory(_d.InstallDir);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + _d.InstallDir + "\"") { UseShellExecute = true });
    }

    // Chuyển thư mục cài đặt: khoá khi bot chạy hoặc đang cài
    private void MoveInstallDir()
    {
        // The dialog asks the callback before moving; a running bot or an install in progress
        // blocks the move with a reason.
        using var dialog = new InstallDirDialog(_d.InstallDir, () => (AnyBotRunning || _d.Bot.IsRunning()) ? "Đóng bot trước khi chuyển" : (_flow.Installing || _busyId != null) ? "Đang tải / cài bot — chờ xong rồi chuyển" : null, Icon, false);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.MovedTo == null) return;
        LicenseLog.Write("launcher", "đã chuyển thư mục cài " + _d.InstallDir + " → " + dialog.MovedTo + (dialog.FilesLeft > 0 ? " (còn " + dialog.FilesLeft + " file ở chỗ cũ — dọn lần mở sau)" : ""));
        // After a move, background work is cancelled and the launcher quits; the restart
        // properties tell the caller to start the same exe again, with the window showing and the
        // session kept.
        _cts.Cancel(); // nền chạy trên thư mục cũ: dừng lại rồi mở lại từ chỗ mới
        RestartExe = Environment.ProcessPath;
        RestartMoved = true;
        RestartInTray = false; // người dùng vừa thao tác: mở lại cửa sổ, không vào khay
        _keepSession = true;
        Quit();
    }

    /// <summary>
    /// Refuses while any bot runs, and quietly while an install or tile is busy; the user then
    /// confirms, optionally keeping settings and account lists.
    /// </summary>
    private async Task Uninstall()
    {
        if (AnyBotRunning || _d.Bot.IsRunning())
        {
            SetStatus("Đóng bot trước khi gỡ cài đặt", Tone.Warning);
            return;
        }
        if (_flow.Installing || _busyId != null) return;
        var keep = new TaskDialogVerificationCheckBox("Giữ cài đặt và danh sách tài khoản game (cài lại dùng tiếp)") { Checked = false };
        var go = new TaskDialogButton("Gỡ cài đặt", true, true);
        var page = new TaskDialogPage
        {
            Caption = "CyvoBex Launcher",
            Heading = "Gỡ CyvoBex khỏi máy này?",
            Text = "Xóa bot, log, file tạm và Launcher. Phiên đăng nhập trên máy này bị đăng xuất. Gói đã mua vẫn còn trong tài khoản.",
            Icon = TaskDialogIcon.Warning,
            Verification = keep,
            Buttons = { go, TaskDialogButton.Cancel }
        };
        page.DefaultButton = TaskDialogButton.Cancel;
        if (TaskDialog.ShowDialog(this, page) != go) return;
        ShowLoading("Đang gỡ cài đặt…"); // chặn UI để không bấm tiếp giữa chừng
        // The loading screen blocks further clicks; background work is cancelled and a running
        // self-update gets up to 10 seconds to finish before files are removed.
        _cts.Cancel(); // dừng việc nền đang chạy
        // Chờ lần tự cập nhật đang chạy xong trước khi xoá file
        await Task.WhenAny(_selfUpdateTask, Task.Delay(10000));
        // Saved credentials are cleared and logout is attempted; a failed logout does not stop the
        // uninstall.
        _d.Cred?.Clear();
        try { await _session.LogoutAsync(); } catch (Exception) { /* mất mạng vẫn gỡ được */ }
        bool keepData = keep.Checked;
        // Removal runs on a worker thread; a count above zero is shown with the install path in
        // the final dialog.
        int left = await Task.Run(() => Uninstaller.Remove(_d.InstallDir, Path.GetTempPath(), keepData));
        if (!keepData) InstallLocation.Forget();
        TaskDialog.ShowDialog(this, new TaskDialogPage
        {
            Caption = "CyvoBex Launcher",
            Heading = "Đã gỡ CyvoBex. Launcher sẽ đóng và tự xóa.",
            Text = left > 0 ? LauncherStrings.UninstallLeft(left, _d.InstallDir) : null,
            Icon = left > 0 ? TaskDialogIcon.Warning : TaskDialogIcon.ShieldSuccessGreenBar
        });
        // Schedules the exe's own removal after exit, then quits.
        try { Uninstaller.DeleteSelfAfterExit(Environment.ProcessPath); } catch (Exception) { /* vẫn đóng bình thường */ }
        Quit();
    }

    /// <summary>
    /// Follows the same priority as the banner chosen in Render, so the button does what its label
    /// says.
    /// </summary>
    private void OnBannerAction()
    {
        if (AnyBotRunning) foreach (var id in _running) _d.Bot.BringToFront(id);
        else if (_servers?.PendingGifts > 0 && !_fromCache) OpenWeb("/account");
        else if (_servers != null && !_servers.Licensed) OpenWeb("/pricing");
        else if (_servers?.PendingGifts == 0 && NoticeOn)
        {
            // Only site-relative paths (not starting with "//") or https links are opened; the
            // notice is marked seen either way and the banner redrawn.
            string link = _servers.NoticeLink ?? "";
            if (link.StartsWith("/") && !link.StartsWith("//")) OpenWeb(link);
            else if (link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); }
                catch (Exception ex) { LicenseLog.Write("launcher", "Mở link thông báo lỗi: " + ex.Message); }
            }
            if (!NoticeSeen.Write(_d.InstallDir, _servers.NoticeId))
                LicenseLog.Write("launcher", "Không lưu được NoticeSeen vào General.ini");
            Render();
        }
    }

    // Thông báo từ hub chỉ hiện khi có mạng và chưa đánh dấu đã xem
    private bool NoticeOn => _servers != null && !string.IsNullOrEmpty(_servers.Notice) && !string.IsNullOrEmpty(_servers.NoticeId)
        && !_fromCache && !_session.Offline && NoticeSeen.Read(_d.InstallDir) != _servers.NoticeId;

    /// <summary>
    /// Maps a picker index back to a version: 0 unpins, higher indexes pin older versions in list
    /// order.
    /// </summary>
    private void OnVersion(int index)
    {
        var latest = BotVersionPolicy.Latest(_versions);
        if (latest == null) return;
        // Worked example: with _versions [latest, A, B], index 2 picks older[1] = B; index 0 or 3
        // clears the pin.
        var older = _versions!.Where(v => v != latest).ToList();
        // Mục 0 là bản mới nhất (bỏ ghim); các mục sau ghim bản cũ tương ứng
        _cfg.PinnedBotVersion = index <= 0 || index > older.Count ? null : older[index - 1].Version;
        _cfg.Save(_settingsDir);
        SetStatus(null, Tone.Sub);
        Render();
    }

    /// <summary>
    /// async void for view events; the pricing and account pages start a 5-minute burst of faster
    /// hub refreshes.
    /// </summary>
    private async void OpenWeb(string path)
    {
        // Mở trang mua/tài khoản: làm mới hub dày hơn trong 5 phút
        if (path is "/pricing" or "/account") _hubBurstUntil = Environment.TickCount64 + HubBurstWindowMs;
        string url = _d.WebUrl.TrimEnd('/') + path;
        if (_servers != null && (path == "/account" || path == "/pricing"))
        {
            // For account and pricing with a loaded list, asks the session for a signed-in link
            // and falls back to the plain URL.
            url = await _session.WebLinkAsync(path) ?? url; // không lấy được link đăng nhập sẵn thì mở trang thường
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { LicenseLog.Write("launcher", "Mở web lỗi: " + ex.Message); }
    }

    // ---------------- Tự cập nhật Launcher ----------------

    // Nhiều đường gọi (timer, Activated, khay…) — _selfUpdating giữ chỉ một lần kiểm tra chạy cùng lúc
    private void CheckSelfUpdate()
    {
        // Returns when self-update is off or SelfUpdate.ShouldCheck refuses for the last start
        // time, the minimum gap and the running flag.
        if (!_d.SelfUpdate || !SelfUpdate.ShouldCheck(Environment.TickCount64, _selfUpdateAt, SelfUpdate.MinGapMs, _selfUpdating)) return;
        _selfUpdateAt = Environment.TickCount64;
        _selfUpdating = true;
        if (_servers != null) Render();
        // Comparison base is the staged version when one parses, otherwise the running assembly,
        // so an already staged version is not downloaded again.
        var ct = _cts.Token;
        // Mốc so sánh: bản đã tải sẵn nếu có, không thì bản đang chạy
        var baseline = _stagedLauncher != null && Version.TryParse(_stagedLauncher, out var sv) ? sv : typeof(FormLauncher).Assembly.GetName().Version;
        // Fetching and staging run on a worker thread; the result goes back to the UI thread
        // through BeginInvoke, which can fail once the form is closing.
        _selfUpdateTask = Task.Run(async () =>
        {
            string? staged = null;
            try
            {
                var (rel, _) = await _d.Updater.LatestAsync("launcher", ct);
                if (rel != null && Updater.Newer(rel.Version, baseline))
                    if (await _d.Updater.StageLauncherUpdateAsync(rel, ct)) staged = rel.Version;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { LicenseLog.Write("launcher", "Tự cập nhật Launcher: " + ex.Message); }
            catch (OperationCanceledException) { }

            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => OnSelfUpdateChecked(staged))); }
            catch (InvalidOperationException) { /* đóng Launcher giữa chừng */ }
        });
    }

    /// <summary>
    /// Clears the running flag; a staged version replaces any note, and a re-download that found
    /// nothing clears only the waiting note.
    /// </summary>
    private void OnSelfUpdateChecked(string? staged)
    {
        _selfUpdating = false;
        if (staged != null)
        {
            _stagedLauncher = staged;
            _launcherNote = null;
            LicenseLog.Write("launcher", "Đã tải sẵn Launcher " + staged);
        }
        else if (_launcherNote == "Bản Launcher tải sẵn không còn — đang tải lại, xong sẽ tự cập nhật")
            _launcherNote = null; // tải lại không ra bản mới: bỏ dòng chờ
        if (_servers != null) Render();
    }

    // Chỉ áp khi không tải, không cài bot và không ô server nào đang bận
    private bool CanApplyLauncherUpdate() => SelfUpdate.CanApplyNow(_stagedLauncher, _selfUpdating, _flow.Installing, _busyId != null);

    /// <summary>
    /// Applies a staged launcher by restarting; when blocked by a download, a bot install or a busy
    /// tile, only a note is shown and Render applies it later.
    /// </summary>
    private void ApplyLauncherUpdate()
    {
        if (_stagedLauncher == null || _applying) return;
        if (!CanApplyLauncherUpdate())
        {
            _launcherNote = _selfUpdating ? "Đang tải bản Launcher mới — xong sẽ tự cập nhật"
                : _flow.Installing ? "Đang cài bot — cài xong Launcher sẽ tự cập nhật"
                : "Ô server đang xử lý — xong Launcher sẽ tự cập nhật";
            if (_servers != null) RenderStatus(); // chỉ vẽ lại dòng trạng thái
            return;
        }
        _applying = true;
        _launcherNote = LauncherStrings.LauncherUpdating(_stagedLauncher);
        if (_servers != null)
        {
            RenderStatus();
            // The hub repaints right away so the updating note shows before the form closes.
            _hub.Refresh(); // vẽ ngay trước khi Launcher đóng
        }
        string? own = Environment.ProcessPath;
        string? target = null;
        SelfUpdate.Result result = SelfUpdate.Result.Busy;
        // Busy is the result when there is no process path or Apply throws, which leads to the
        // retry note below.
        try { if (own != null) result = SelfUpdate.Apply(_d.InstallDir, own, p => target = p); }
        catch (Exception ex) { LicenseLog.Write("launcher", "Áp Launcher mới lỗi: " + ex.Message); }
        if (result == SelfUpdate.Result.Gone)
        {
            // Bản tải sẵn đã mất (bị xoá / cách ly): tải lại một lần
            _applying = false; _stagedLauncher = null;
            // Gone: the first time the staged file is dropped and downloaded again right away; a
            // second time sets _applyFailed and leaves it to the user.
            if (_goneRetries++ == 0)
            {
                LicenseLog.Write("launcher", "Bản Launcher tải sẵn không còn dùng được → tải lại");
                _applyFailed = false;
                _launcherNote = "Bản Launcher tải sẵn không còn — đang tải lại, xong sẽ tự cập nhật";
                _selfUpdateAt = null; // kiểm tra lại ngay
                CheckSelfUpdate();
            }
            else
            {
                // Tải lại vẫn mất: thôi tự tải, chờ người dùng
                LicenseLog.Write("launcher", "Bản Launcher tải sẵn lại không dùng được (" + _goneRetries + " lần) — thôi tự tải lại, chờ lần dò sau");
                _applyFailed = true;
                _launcherNote = "Cập nhật Launcher lỗi (file đang bị giữ) — tắt hẳn Launcher (khay ▸ Thoát) rồi mở lại, hoặc bấm \"Cập nhật Launcher\" để thử lại";
            }
            Render();
            return;
        }
        // Any other non-Ok result marks the update failed; Denied names the folder that lacks
        // permission.
        if (result != SelfUpdate.Result.Ok)
        {
            // Không áp được (file bị giữ / không có quyền): chờ người dùng bấm thử lại
            LicenseLog.Write("launcher", "Không áp được Launcher " + _stagedLauncher + " (" + result + ", " + own + ") — chờ người dùng bấm thử lại");
            _applying = false;
            _applyFailed = true;
            _launcherNote = result == SelfUpdate.Result.Denied ? LauncherStrings.LauncherUpdateDenied(Path.GetDirectoryName(own)!)
                : "Cập nhật Launcher lỗi (file đang bị giữ) — tắt hẳn Launcher (khay ▸ Thoát) rồi mở lại, hoặc bấm \"Cập nhật Launcher\" để thử lại";
            Render();
            return;
        }
        LicenseLog.Write("launcher", "Cập nhật Launcher " + _stagedLauncher + " → mở lại");
        // On success the caller restarts the exe at the path Apply reported, going back to the
        // tray when the window was hidden or minimized.
        RestartExe = target;
        RestartInTray = !Visible || WindowState == FormWindowState.Minimized;
        _keepSession = true;
        Quit();
    }

    /// <summary>
    /// Set just before Quit by MoveInstallDir or ApplyLauncherUpdate so code outside the form can
    /// restart after it closes; RestartMoved is set only by MoveInstallDir.
    /// </summary>
    public string? RestartExe { get; private set; }
    public bool RestartInTray { get; private set; }
    public bool RestartMoved { get; private set; }
}
