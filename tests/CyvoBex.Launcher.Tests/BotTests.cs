using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using Label = System.Windows.Forms.Label;

/// <summary>Chọn bản bot, ghim, "Có gì mới", mở bot (BotProcess) và các hàm thư viện chúng dựa vào.</summary>
public class BotTests
{
    private static readonly DateTime Day = new(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    private static BotVersionInfo[]? List(string? versions) =>
        versions?.Split([','], StringSplitOptions.RemoveEmptyEntries).Select(v => new BotVersionInfo(v, Day, "", 1)).ToArray();

    // ---------------- Chọn bản bot và ghim ----------------

    [Theory]
    [InlineData("1.8.0.0", null, null, VersionAction.Keep, null)]            // không có danh sách
    [InlineData("1.8.0.0", "", "1.7", VersionAction.Keep, null)]            // danh sách rỗng không bỏ ghim
    [InlineData(null, "1.8,1.9", null, VersionAction.Install, "1.9")]       // chưa cài → bản mới nhất
    [InlineData("1.8.0.0", "1.9,1.8", null, VersionAction.Install, "1.9")]  // đang cũ hơn → cài
    [InlineData("1.8.0.0", "1.8", null, VersionAction.Keep, null)]          // "1.8" là 1.8.0.0
    [InlineData("2.0.0.0", "1.9", null, VersionAction.Keep, null)]          // không hạ cấp khi không ghim
    [InlineData("1.9.0.0", "1.9,1.8", "1.8.0", VersionAction.Install, "1.8")] // ghim bản cũ → cài đúng bản đó
    [InlineData("1.8.0.0", "1.9,1.8", "1.8", VersionAction.Keep, null)]     // đã cài bản ghim
    [InlineData("1.8.0.0", "1.9", "1.7", VersionAction.Unpin, "1.7")]       // bản ghim bị rút → bỏ ghim
    [InlineData(null, "beta", null, VersionAction.Keep, null)]              // không bản nào đọc được
    public void DecideFollowsInstalledListAndPin(string? installed, string? listed, string? pinned, object action, string? version)
    {
        var d = BotVersionPolicy.Decide(installed == null ? null : Version.Parse(installed), List(listed), pinned);
        Assert.Equal(new VersionDecision((VersionAction)action, version), d);
    }

    [Fact]
    public void LookupsCompareVersionsAsNumbers()
    {
        var list = List("1.8,1.8.0.0,1.7,x")!;
        Assert.Same(list[0], BotVersionPolicy.Latest(list)); // bằng nhau thì bản đứng trước
        Assert.Same(list[0], BotVersionPolicy.Find(list, "1.8.0"));
        Assert.Null(BotVersionPolicy.Find(list, "1.9"));
        Assert.True(BotVersionPolicy.Same(new Version(1, 8, 0, 0), "1.8"));
        Assert.False(BotVersionPolicy.Same(new Version(1, 8, 0, 1), "1.8"));
        Assert.False(BotVersionPolicy.Same(null, "1.8"));
    }

    [Theory]
    [InlineData("s1", false, true, null, null, TileKind.Busy)]
    [InlineData("s2", true, true, null, null, TileKind.Dimmed)]                  // ô khác bận đè cả đang chạy
    [InlineData(null, true, false, null, null, TileKind.Running)]                // đang chạy đè ngoài gói
    [InlineData(null, false, false, VersionAction.Install, null, TileKind.NotInPlan)]
    [InlineData(null, false, true, VersionAction.Install, "1.8", TileKind.Pinned)]
    [InlineData(null, false, true, VersionAction.Unpin, "1.7", TileKind.Ready)]  // ghim hỏng không hiện là ghim
    [InlineData(null, false, true, VersionAction.Install, null, TileKind.UpdateAvailable)]
    [InlineData(null, false, true, VersionAction.Keep, null, TileKind.Ready)]
    public void TileStateFollowsBusyRunningPlanPinAndDecision(string? busy, bool running, bool allowed, object? action, string? pinned, object kind)
    {
        var d = action == null ? null : new VersionDecision((VersionAction)action, "1.9");
        Assert.Equal((TileKind)kind, TileStates.Map(new TileInput("s1", allowed, running, busy, d, pinned)));
    }

    [Theory]
    [InlineData(TileKind.Ready, Tone.Success, true)]
    [InlineData(TileKind.UpdateAvailable, Tone.Warning, true)]
    [InlineData(TileKind.Running, Tone.Accent, true)]
    [InlineData(TileKind.Busy, Tone.Accent, false)]
    [InlineData(TileKind.Pinned, Tone.Sub, true)]
    [InlineData(TileKind.NotInPlan, Tone.Sub, true)]
    [InlineData(TileKind.Dimmed, Tone.Sub, true)]
    public void TileToneAndClickWhileIdleOrBusy(object kind, object tone, bool clickableIdle)
    {
        Assert.Equal((Tone)tone, TileStates.ToneOf((TileKind)kind));
        Assert.Equal(clickableIdle, TileStates.Clickable((TileKind)kind, anyBusy: false));
        Assert.False(TileStates.Clickable((TileKind)kind, anyBusy: true));
    }

    // ---------------- Cài lại bắt buộc trong RunTile ----------------

    /// <summary>
    /// Lần mở trước thấy file bot bị tráo nên đặt _forceReinstall. RunTile phải tải lại gói trước khi giao phiên
    /// — cả khi bản đang cài là mới nhất (quyết định Keep); có bản mới hơn thì cài bản mới, không cài lại bản cũ.
    /// Hub từ chối giấy phép ở select-server (403 not_licensed) nên bot không được mở, ô báo lỗi đó.
    /// RunTile là private: gọi qua reflection trên FormLauncher thật, hub loopback.
    /// </summary>
    [Theory]
    [InlineData("1.8", "1.8")]
    [InlineData("1.9,1.8", "1.9")]
    public void ForcedReinstallFetchesPackageBeforeHandOff(string listed, string fetched)
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        var zip = Zip(("readme.txt", "bot"));
        var sha = Convert.ToHexString(SHA256.HashData(zip));
        var versions = listed.Split(',').Select(v => new BotVersionInfo(v, Day, "", zip.Length, sha, ReleaseSignature.Sign("bot", v, sha, key))).ToArray();
        var servers = new HubServersResponse("an@x.vn", false, "expired", "Cơ bản", 0, [new HubServer("s1", "Thần Long", "TLBB", 0, true, "1")]);
        using var hub = new TestHub(r => r.Path switch
        {
            "api/license/activate" => HubReply.Json(TestKeys.Session(key)),
            "api/license/servers" => HubReply.Json(servers),
            "api/updates/list" => HubReply.Json(versions),
            "api/license/select-server" => HubReply.Error(403, "not_licensed"),
            _ when r.Path.StartsWith("api/updates/file/bot/") => new HubReply(200, zip, "application/zip"),
            _ => HubReply.Empty(404),
        });
        var api = new LicenseClient(hub.Url);
        var session = new HubSession(api, new SessionStore(dir["Settings/license.dat"], "hw-1"), new ServerListCache(dir["Settings"]),
            "hw-1", () => "1.0.0", () => false, delay: (_, ct) => Task.Delay(Timeout.Infinite, ct));
        var deps = new LauncherDeps
        {
            Api = api, Session = session, Updater = new Updater(hub.Url, dir.Path, [key]), Bot = new BotProcess(dir.Path, [key]),
            InstallDir = dir.Path, WebUrl = hub.Url, ApiUrl = hub.Url, InstalledVersion = () => new Version(1, 8, 0, 0),
            AutoStart = false, SelfUpdate = false,
        };

        string? tile = null;
        bool forceAfter = true;
        Ui.Run(async () =>
        {
            Assert.Null(await session.LoginAsync("an@x.vn", "pw", remember: true));
            using var form = new FormLauncher(deps);
            await form.LoadHubAsync();
            Field(form, "_forceReinstall").SetValue(form, true);
            var run = typeof(FormLauncher).GetMethod("RunTile", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)run.Invoke(form, [servers.Servers[0]])!;
            forceAfter = (bool)Field(form, "_forceReinstall").GetValue(form)!;
            var view = (HubView)Field(form, "_hub").GetValue(form)!;
            tile = ((List<ServerTile>)Field(view, "_tiles").GetValue(view)!).Single().Model.Status;
            session.StopHeartbeat();
        });

        var paths = hub.Requests.Select(r => r.Path).ToList();
        Assert.Equal(["api/updates/file/bot/" + fetched], paths.Where(p => p.StartsWith("api/updates/file/")));
        Assert.True(paths.IndexOf("api/updates/file/bot/" + fetched) < paths.IndexOf("api/license/select-server"));
        Assert.Equal("s1", hub.Seen("api/license/select-server").Single().Json<SelectServerRequest>()!.ServerId);
        Assert.True(File.Exists(dir["readme.txt"]));
        Assert.False(forceAfter);
        Assert.Equal(LicenseMessages.Error("not_licensed"), tile);
    }

    // ---------------- Có gì mới ----------------

    [Fact]
    public void ChangeNotesParseKindsAndOnlyFirstPlainLineIsSummary()
    {
        var lines = ChangeNotes.Parse("Sửa lỗi đăng nhập\r\n\r\n## Mới\n- Ghim bản\nthêm nữa\n### nhỏ");
        Assert.Equal(new (NoteKind, string)[] { (NoteKind.Summary, "Sửa lỗi đăng nhập"), (NoteKind.Heading, "Mới"), (NoteKind.Bullet, "Ghim bản"),
            (NoteKind.Text, "thêm nữa"), (NoteKind.Text, "### nhỏ") }, lines);
    }

    [Theory]
    [InlineData("  Sửa lỗi\n- a", "Sửa lỗi")]
    [InlineData("\n\n## Mới\nSửa lỗi", null)]
    [InlineData("- a\nSửa lỗi", null)]
    [InlineData(null, null)]
    public void SummaryIsFirstLineOnlyWhenPlain(string? notes, string? summary) => Assert.Equal(summary, ChangeNotes.Summary(notes));

    [Theory]
    [InlineData("1.8.0.0", 1)]
    [InlineData("2.0", -1)]
    [InlineData(null, -1)]
    public void WhatsNewMarksInstalledVersionAndOpensOnIt(string? installed, int current)
    {
        BotVersionInfo[] list = [new("1.9", Day, "## Mới\n- a", 1), new("1.8", Day, "Sửa lỗi", 1)];
        Ui.Run(() =>
        {
            using var dialog = new WhatsNewDialog(list, installed == null ? null : Version.Parse(installed), null);
            dialog.Show();
            var rows = ((List<(Panel Box, Label Text)>)Field(dialog, "_rows").GetValue(dialog)!).Select(r => r.Text.Text);
            Assert.Equal(list.Select((v, i) => LauncherStrings.WhatsNewRow(v.Version, i == current)), rows);
            Assert.Equal(Math.Max(current, 0), (int)Field(dialog, "_index").GetValue(dialog)!);
            Assert.Equal(current >= 0, ((Label)Field(dialog, "_tag").GetValue(dialog)!).Visible);
            dialog.Close();
        });
    }

    // ---------------- Mở bot ----------------

    [Fact]
    public void LaunchStartsVerifiedBotInItsFolderWithServer()
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        BotFolder(dir, key);

        new BotProcess(dir.Path, [key]).Launch("s1");

        var started = new FileInfo(dir["started.txt"]);
        for (var i = 0; i < 200 && !(started.Exists && started.Length > 0); i++, started.Refresh()) Thread.Sleep(50);
        Assert.Equal("--server s1", File.ReadAllText(started.FullName));
        Assert.True(File.Exists(dir[BotProcess.LauncherExeFile]));
    }

    [Fact]
    public void LaunchRefusesChangedDllBeforeStarting()
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        BotFolder(dir, key);
        File.AppendAllText(dir["Bot.dll"], "x");

        Assert.Throws<BotTamperedException>(() => new BotProcess(dir.Path, [key]).Launch("s1"));
        Thread.Sleep(500); // bot thật khởi động dưới Mono mất ~0,3 giây
        Assert.False(File.Exists(dir["started.txt"]));
    }

    [Theory]
    [InlineData("ok", ReleaseManifest.Status.Ok)]
    [InlineData("no manifest", ReleaseManifest.Status.Missing)]
    [InlineData("other key", ReleaseManifest.Status.BadSignature)]
    [InlineData("changed dll", ReleaseManifest.Status.Tampered)]
    [InlineData("deleted dll", ReleaseManifest.Status.Tampered)]
    [InlineData("foreign dll", ReleaseManifest.Status.Extra)]
    [InlineData("dll in Logs and .install", ReleaseManifest.Status.Ok)]
    [InlineData("unlisted txt", ReleaseManifest.Status.Ok)]
    public void ManifestVerifyReportsWhatChanged(string change, object status)
    {
        using var key = TestKeys.NewKey();
        using var other = TestKeys.NewKey();
        using var dir = new TempDir();
        BotFolder(dir, key);
        switch (change)
        {
            case "no manifest": File.Delete(dir[ReleaseManifest.FileName]); break;
            case "other key": File.WriteAllText(dir[ReleaseManifest.SigName], ReleaseManifest.Sign(File.ReadAllBytes(dir[ReleaseManifest.FileName]), other)); break;
            case "changed dll": File.WriteAllText(dir["Bot.dll"], "BOT"); break;
            case "deleted dll": File.Delete(dir["Bot.dll"]); break;
            case "foreign dll": File.WriteAllText(dir["Hook.dll"], "x"); break;
            case "dll in Logs and .install":
                Directory.CreateDirectory(dir["Logs"]); File.WriteAllText(dir["Logs/a.dll"], "x");
                Directory.CreateDirectory(dir[".install"]); File.WriteAllText(dir[".install/b.dll"], "x"); break;
            case "unlisted txt": File.WriteAllText(dir["notes.txt"], "x"); break;
        }

        var got = ReleaseManifest.Verify(dir.Path, [key], out var hold, out var reason);
        hold.Dispose();
        Assert.True((ReleaseManifest.Status)status == got, reason);
    }

    [Theory]
    [InlineData("bot.quit", BotInstance.DefaultServerId, 0, true, false)]
    [InlineData("bot.quit.s1", "s1", 0, true, false)]
    [InlineData("bot.quit.s1", "s1", 120, false, false)]  // cờ cũ (bot bị giết) — xoá mà không thoát
    [InlineData("bot.quit.s2", "s1", 0, false, true)]     // cờ của server khác không đụng tới
    public void QuitSignalIsConsumedOnlyWhenFreshAndForItsServer(string flag, string serverId, int ageSeconds, bool quit, bool remains)
    {
        using var dir = new TempDir();
        File.WriteAllText(dir[flag], "");
        File.SetLastWriteTimeUtc(dir[flag], DateTime.UtcNow.AddSeconds(-ageSeconds));
        Assert.Equal(quit, BotProcess.ConsumeQuitSignal(dir.Path, serverId));
        Assert.Equal(remains, File.Exists(dir[flag]));
    }

    // ---------------- Thư viện: chữ ký, danh sách file ----------------

    [Fact]
    public void EnvelopeVerifiesWithItsKeyAndPeekReadsWithoutKey()
    {
        using var key = TestKeys.NewKey();
        var env = SignedEnvelope.Sign(new ErrorResponse("a", "b"), "k1", key);
        Assert.True(SignedEnvelope.TryVerify<ErrorResponse>(env, new Dictionary<string, ECDsa> { ["k1"] = key }, out var p));
        Assert.Equal(new ErrorResponse("a", "b"), p);
        Assert.Equal(new ErrorResponse("a", "b"), SignedEnvelope.PeekPayload<ErrorResponse>(env));
    }

    [Theory]
    [InlineData("wrong key")]
    [InlineData("unknown kid")]
    [InlineData("changed payload")]
    [InlineData("two parts")]
    public void EnvelopeRefused(string change)
    {
        using var key = TestKeys.NewKey();
        using var other = TestKeys.NewKey();
        var env = SignedEnvelope.Sign(new ErrorResponse("a", "b"), "k1", key);
        var parts = env.Split('.');
        var keys = new Dictionary<string, ECDsa> { [change == "unknown kid" ? "k2" : "k1"] = change == "wrong key" ? other : key };
        if (change == "changed payload")
            env = parts[0] + "." + SignedEnvelope.Sign(new ErrorResponse("x", "b"), "k1", key).Split('.')[1] + "." + parts[2];
        if (change == "two parts") env = parts[0] + "." + parts[1];

        Assert.False(SignedEnvelope.TryVerify<ErrorResponse>(env, keys, out var p));
        Assert.Null(p);
    }

    [Fact]
    public void ReleaseFilesBuildSignParseAndFindChangedFile()
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["sub"]);
        Directory.CreateDirectory(dir["Logs"]);
        File.WriteAllText(dir["a.txt"], "aaa");
        File.WriteAllText(dir["sub/b b.bin"], "bb");
        File.WriteAllText(dir["Logs/l.txt"], "log");
        var list = Encoding.UTF8.GetBytes(ReleaseFiles.Build(dir.Path, "1.8"));

        var entries = ReleaseFiles.Parse(list, ReleaseFiles.Sign(list, key), "1.8", [key], out _);
        Assert.Equal(["a.txt", "sub/b b.bin"], entries.Select(e => e.Path));
        Assert.Empty(ReleaseFiles.Missing(dir.Path, entries));
        File.WriteAllText(dir["a.txt"], "aAa"); // cùng cỡ, khác hash
        File.Delete(dir["sub/b b.bin"]);
        Assert.Equal(["a.txt", "sub/b b.bin"], ReleaseFiles.Missing(dir.Path, entries).Select(e => e.Path));
    }

    [Theory]
    [InlineData("changed byte", "chữ ký danh sách file sai")]
    [InlineData("wrong key", "chữ ký danh sách file sai")]
    [InlineData("other version", "danh sách file của bản 1.8 (cần 1.9)")]
    [InlineData("parent path", "danh sách file có đường dẫn lạ: ../x")]
    public void ReleaseFilesRefused(string change, string expected)
    {
        using var key = TestKeys.NewKey();
        using var other = TestKeys.NewKey();
        var text = "NVAFILES 1\n1.8\n" + new string('A', 64) + " 1 " + (change == "parent path" ? "../x" : "x") + "\n";
        var list = Encoding.UTF8.GetBytes(text);
        var sig = ReleaseFiles.Sign(list, change == "wrong key" ? other : key);
        if (change == "changed byte") list[list.Length - 2] ^= 1;

        Assert.Null(ReleaseFiles.Parse(list, sig, change == "other version" ? "1.9" : "1.8", [key], out var why));
        Assert.Equal(expected, why);
    }

    // ---------------- Thư viện: quyền theo server, tên theo server ----------------

    [Theory]
    [InlineData("farm,captcha@s1,captcha@!s2,pk@s2", "s1", "farm,captcha")]
    [InlineData("farm,captcha@s1,captcha@!s2,pk@s2", "s2", "farm,pk")]
    [InlineData("captcha,captcha@!s1", "s1", "")]                  // ngoại lệ tắt khoá chung ở đúng server đó
    [InlineData("captcha,captcha@!s1", "s2", "captcha")]
    public void ForServerAppliesSuffixesAndExceptions(string features, string serverId, string expected) =>
        Assert.Equal(expected.Split([','], StringSplitOptions.RemoveEmptyEntries), FeatureKeys.ForServer(features.Split(','), serverId));

    [Theory]
    [InlineData("", "s1", true)]                  // tài khoản cũ không có server: thấy hết
    [InlineData("farm,pk", "s1", true)]
    [InlineData("farm,server:s1", "s1", true)]
    [InlineData("server:s2", "s1", false)]        // có mục server: là danh sách hạn chế
    [InlineData("server:s1", "1", false)]         // khớp đúng cả id
    public void AllowsServerOnlyListedOnceAnyServerEntryExists(string features, string serverId, bool allowed) =>
        Assert.Equal(allowed, FeatureKeys.AllowsServer(features.Split([','], StringSplitOptions.RemoveEmptyEntries), serverId));

    [Theory]
    [InlineData("--server s1", "s1")]
    [InlineData("--tray --server=srv-01", "srv-01")]
    [InlineData("--server", null)]                       // thiếu giá trị
    [InlineData("--server=srv_01 --server s2", null)]    // lần đầu quyết định, id sai → null
    [InlineData("--server ünite", null)]
    [InlineData("--tray", null)]
    public void ServerArgTakesFirstValidId(string args, string? serverId) =>
        Assert.Equal(serverId, ServerArg.Parse(args.Split(' ')));

    [Fact]
    public void ServerIdsAreShortAsciiLettersDigitsDashes()
    {
        Assert.True(ServerIds.IsValid(new string('a', 64)));
        Assert.False(ServerIds.IsValid(new string('a', 65)));
        Assert.False(ServerIds.IsValid(""));
    }

    [Theory]
    [InlineData(null, "CyvoBex_SingleInstance_v1", "CyvoBex_SHOWME_v1", "CyvoBex_QUIT_v1", "ConfigBot")]
    [InlineData(BotInstance.DefaultServerId, "CyvoBex_SingleInstance_v1", "CyvoBex_SHOWME_v1", "CyvoBex_QUIT_v1", "ConfigBot")]
    [InlineData("s1", "CyvoBex_SingleInstance_v1:s1", "CyvoBex_SHOWME_v1:s1", "CyvoBex_QUIT_v1:s1", "ConfigBot.s1")]
    public void BotInstanceNamesKeepDefaultServerBare(string? serverId, string mutex, string show, string quit, string file)
    {
        Assert.Equal(mutex, BotInstance.Mutex(serverId));
        Assert.Equal(show, BotInstance.ShowMessage(serverId));
        Assert.Equal(quit, BotInstance.QuitMessage(serverId));
        Assert.Equal(file, BotInstance.File("ConfigBot", serverId));
    }

    // ---------------- Trợ giúp riêng ----------------

    private static FieldInfo Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static byte[] Zip(params (string Path, string Text)[] files)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, text) in files)
                using (var w = new StreamWriter(z.CreateEntry(path).Open())) w.Write(text);
        return ms.ToArray();
    }

    /// <summary>Thư mục bot đã ký bằng key của test: exe giả + Bot.dll, bot.manifest + .sig.</summary>
    private static void BotFolder(TempDir dir, ECDsa key)
    {
        EmitBot(dir.Path);
        File.WriteAllText(dir["Bot.dll"], "bot");
        var manifest = Encoding.UTF8.GetBytes(ReleaseManifest.Build(dir.Path, "1.8.0.0"));
        File.WriteAllBytes(dir[ReleaseManifest.FileName], manifest);
        File.WriteAllText(dir[ReleaseManifest.SigName], ReleaseManifest.Sign(manifest, key));
    }

    /// <summary>Exe managed tí hon (Reflection.Emit) làm bot: ghi tham số dòng lệnh vào started.txt ở thư mục làm việc.</summary>
    private static void EmitBot(string dir)
    {
        var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("CyvoBex1.0"), AssemblyBuilderAccess.Save, dir);
        var type = ab.DefineDynamicModule("CyvoBex1.0", Updater.BotExe).DefineType("Bot", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), [typeof(string[])]);
        var il = main.GetILGenerator();
        il.Emit(OpCodes.Ldstr, "started.txt");
        il.Emit(OpCodes.Ldstr, " ");
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(string).GetMethod(nameof(string.Join), [typeof(string), typeof(string[])])!);
        il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.WriteAllText), [typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Ret);
        type.CreateType();
        ab.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
        ab.Save(Updater.BotExe);
    }
}
