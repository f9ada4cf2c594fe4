using System.Globalization;
using System.Reflection;

/// <summary>
/// Màn hub của FormLauncher (dưới Xvfb) như Program nối, giao diện sáng/tối, NoticeSeen, giỏ icon
/// và chữ LauncherStrings.
/// </summary>
public class UiTests
{
    // Hai nhóm, ba server; gói đã hết hạn
    private static readonly HubServersResponse Servers = new("an@x.vn", false, "expired", "Cơ bản", 0,
    [
        new HubServer("vl-1", "Võ Lâm 1", "Võ Lâm", 1, true, "1.0"),
        new HubServer("vl-2", "Võ Lâm 2", "Võ Lâm", 2, true, "1.0"),
        new HubServer("kt-1", "Kiếm Thế 1", "Kiếm Thế", 3, false, "1.0"),
    ]);

    private static readonly BotVersionInfo[] Versions =
    [
        new("1.2.0", new DateTime(2025, 3, 1), "Sửa lỗi", 100),
        new("1.1.0", new DateTime(2025, 2, 1), "", 100),
    ];

    /// <summary>
    /// Null means "no opinion", letting OnHub supply the default reply.
    /// </summary>
    private static HubReply? HubAnswers(HubRequest r) => r.Path switch
    {
        "api/license/servers" => HubReply.Json(Servers),
        "api/updates/list" => HubReply.Json(Versions),
        _ => null,
    };

    [Fact]
    public void HubShowsTilesExpiredBannerAndPlanLine_GroupFilters()
    {
        OnHub(HubAnswers, async (form, hub, _) =>
        {
            await Ui.Until(() => form.Controls.Count == 1 && form.Controls[0] is HubView);
            Assert.Single(hub.Seen("api/license/refresh"));
            var view = form.Controls[0];

            // Gói hết hạn: mọi ô đều ngoài gói, kể cả server gói có
            Assert.Equal(["Võ Lâm 1", "Võ Lâm 2", "Kiếm Thế 1"], Tiles(view).Select(t => t.Model.Name));
            Assert.All(Tiles(view), t => Assert.Equal(TileKind.NotInPlan, t.Model.Kind));
            Assert.Contains(All(view), c => c is Label { Text: "Gói đã hết hạn — gia hạn để dùng tiếp", Visible: true });
            Assert.Contains(All(view), c => c is Button { Text: "Mua / gia hạn", Visible: true });
            Assert.Contains(All(view), c => c is Label { Text: "Gói Cơ bản — hết hiệu lực" });
            Assert.Equal("Mới nhất — 1.2.0", All(view).OfType<ComboBox>().Single().Items[0]);

            // Bấm dòng nhóm như người dùng
            var row = All(view).OfType<Label>().Single(l => l.Text == "Võ Lâm");
            // OnClick is protected, so reflection drives the same path as a real click.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(row, [EventArgs.Empty]);
            Assert.Equal(["Võ Lâm 1", "Võ Lâm 2"], Tiles(view).Select(t => t.Model.Name));
        });
    }

    [Fact]
    public void DarkThemeFromMenuIsSavedAndRebuildsHub()
    {
        // UiColors.Current is static. It is restored so later tests start from the same theme.
        var was = UiColors.Current;
        try
        {
            OnHub(HubAnswers, async (form, _, dir) =>
            {
                await Ui.Until(() => form.Controls.Count == 1 && form.Controls[0] is HubView);
                var old = form.Controls[0];
                // The dark menu item is private, so reflection reads it.
                var dark = (ToolStripMenuItem)typeof(HubView).GetField("_dark", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(old)!;
                dark.PerformClick();
                // ThemeSelected chỉ báo sau khi menu đóng (BeginInvoke)
                await Ui.Until(() => form.Controls.Count == 1 && form.Controls[0] != old);

                var ini = File.ReadAllLines(dir["Settings/General.ini"]).Select(l => l.Trim()).ToArray();
                // Blank lines are ignored, and the file holds only the section header and the
                // theme key.
                Assert.Equal(["[Microauto]", "Theme=dark"], ini.Where(l => l.Length > 0));
                Assert.Same(UiColors.Dark, UiColors.Current);
                Assert.Equal(UiColors.Dark.Background, form.BackColor);
                Assert.Equal(3, Tiles(form.Controls[0]).Count());
                Assert.True(old.IsDisposed);
            });
        }
        finally { UiColors.Current = was; }
    }

    [Fact]
    public void ServerListErrorRetryLeavesBothButtonsUsable()
    {
        OnHub(r => r.Path == "api/license/servers" ? HubReply.Error(503, "maintenance") : HubAnswers(r), async (form, hub, _) =>
        {
            await Ui.Until(() => form.Controls[0] is StateView { Primary: { Text: "Thử lại", Visible: true } });
            var state = (StateView)form.Controls[0];
            state.Primary.PerformClick();
            // SetBusy khoá cả hai nút, lần tải lại lỗi tiếp phải mở lại cả hai
            await Ui.Until(() => hub.Seen("api/license/servers").Length == 2 && state.Primary.Text == "Thử lại");
            Assert.True(state.Primary.Enabled);
            Assert.True(All(state).OfType<Button>().Single(b => b.Text == "Đăng xuất").Enabled);
        });
    }

    [Fact]
    public void LoadingAfterMessageWithoutBodyShowsItsText()
    {
        Ui.Run(() =>
        {
            using var form = new Form();
            var state = new StateView();
            form.Controls.Add(state);
            form.Show();
            // A message with no body, followed by ShowLoading, must still show the loading text.
            state.ShowMessage("Không tải được danh sách server", null, true, "Thử lại");
            state.ShowLoading("Đang tải danh sách server…");
            Assert.Contains(All(state), c => c is Label { Text: "Đang tải danh sách server…", Visible: true });
        });
    }

    [Theory]
    [InlineData(null, "light")] // chưa có General.ini
    [InlineData("dark", "dark")]
    [InlineData("Dark", "light")]
    public void ThemeReadsBackNormalized(string? stored, string expected)
    {
        using var dir = new TempDir();
        if (stored != null) Assert.True(UiThemeSetting.Write(dir.Path, stored));
        Assert.Equal(expected, UiThemeSetting.Read(dir.Path));
    }

    [Fact]
    public void NoticeSeenAndThemeKeepApartInGeneralIni()
    {
        using var dir = new TempDir();
        // Interleaved writes show that each key survives the other's rewrite of General.ini.
        Assert.True(NoticeSeen.Write(dir.Path, "n-41"));
        Assert.True(UiThemeSetting.Write(dir.Path, "dark"));
        Assert.True(NoticeSeen.Write(dir.Path, "n-42"));
        Assert.Equal("n-42", NoticeSeen.Read(dir.Path));
        Assert.Equal("dark", UiThemeSetting.Read(dir.Path));
    }

    [Theory]
    [InlineData("", null, null)]     // giỏ trống
    [InlineData("a", "a", "a")]      // một mục: giữ nguyên
    [InlineData("a b", "a", "b")]    // có mục khác thì không lấy lại mục đang dùng
    [InlineData("a b-", "a", "a")]   // b thiếu pause.ico: không tính
    public void PickNextTakesAnotherCompletePack(string packs, string? current, string? expected)
    {
        using var dir = new TempDir();
        foreach (var p in packs.Split([' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var folder = Directory.CreateDirectory(dir[Path.Combine(IconPacks.Folder, p.TrimEnd('-'))]).FullName;
            foreach (var f in p.EndsWith("-") ? [IconPacks.Launcher, IconPacks.Bot] : new[] { IconPacks.Launcher, IconPacks.Bot, IconPacks.Pause })
                File.WriteAllText(Path.Combine(folder, f), "");
        }
        if (current != null) File.WriteAllText(dir[Path.Combine(IconPacks.Folder, IconPacks.CurrentFile)], current);

        // A fixed seed keeps the pick repeatable. PickNext also records its choice as current.
        Assert.Equal(expected, IconPacks.PickNext(dir.Path, new Random(1)));
        Assert.Equal(expected, IconPacks.Current(dir.Path));
    }

    public static TheoryData<Func<string>, string> Texts => new()
    {
        { () => LauncherStrings.PlanLine("Cơ bản", 5, true, TimeSpan.FromHours(26)), "Gói Cơ bản — còn 1 ngày 2 giờ" },
        { () => LauncherStrings.PlanLine("Cơ bản", 5, true, null), "Gói Cơ bản — còn 5 ngày" },
        { () => LauncherStrings.PlanLine("Cơ bản", 5, false, TimeSpan.FromHours(26)), "Gói Cơ bản — hết hiệu lực" },
        { () => LauncherStrings.Downloading("1.2.0", 5L << 20, 0), "Đang tải bot 1.2.0… 5.0 MB" },
    };

    [Theory]
    [MemberData(nameof(Texts))]
    public void PlanLineAndDownloadingTexts(Func<string> text, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture keeps "." as the decimal separator in "5.0 MB".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, text()); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // ---------------- FormLauncher như Program nối ----------------

    /// <summary>
    /// Phiên đã lưu từ lần trước, hub loopback (refresh trả phiên chưa có gói, còn lại do answer),
    /// FormLauncher tự khởi động khi hiện; chạy trên luồng giao diện chung (Ui).
    /// </summary>
    private static void OnHub(Func<HubRequest, HubReply?> answer, Func<FormLauncher, TestHub, TempDir, Task> body) => Ui.Run(async () =>
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        // When answer returns null, refresh hands out a session for vl-1 and every other path gets
        // 204.
        using var hub = new TestHub(r => answer(r)
            ?? (r.Path == "api/license/refresh" ? HubReply.Json(TestKeys.Session(key, "vl-1")) : HubReply.Empty(204)));
        var store = new SessionStore(dir["Settings/license.dat"], "hw-1");
        store.Save(new StoredLicense { SessionId = Guid.NewGuid(), RefreshSecret = "secret-0", Token = TestKeys.Token(key, "vl-1"), Email = "an@x.vn", Remember = true });
        var api = new LicenseClient(hub.Url);
        var form = new FormLauncher(new LauncherDeps
        {
            Api = api,
            Session = new HubSession(api, store, new ServerListCache(dir["Settings"]), "hw-1", () => "1.0.0", () => false),
            Updater = new Updater(hub.Url, dir.Path, new[] { key }),
            Bot = new NoBot(),
            InstallDir = dir.Path,
            ApiUrl = hub.Url,
            WebUrl = hub.Url,
        });
        try
        {
            form.Show();
            await body(form, hub, dir);
        }
        finally
        {
            // Quit runs before Dispose so the form shuts down its work first.
            form.Quit();
            form.Dispose();
        }
    });

    /// <summary>
    /// Yields every descendant recursively, each before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    private static IEnumerable<ServerTile> Tiles(Control view) => All(view).OfType<ServerTile>();

    // Không có bot nào đang chạy
    private sealed class NoBot : IBotHost
    {
        public bool IsRunning() => false;
        public IReadOnlyList<string> RunningServers() => [];
        public void Launch(string serverId) { }
        public void BringToFront(string serverId) { }
        public void RequestQuit(string serverId) { }
    }
}
