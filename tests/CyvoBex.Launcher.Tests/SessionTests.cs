using System.Security.Cryptography;

/// <summary>
/// Phiên hub qua HubSession + LicenseClient + SessionStore như Program nối: đăng nhập bị từ chối, nối phiên,
/// heartbeat, đăng xuất, giao phiên cho bot (select-server), danh sách server với cache, gói niêm phong trong license.dat.
/// </summary>
public class SessionTests
{
    private const string Hwid = "hw-1";

    /// <summary>
    /// Wires the session the way the program does. The default delay only ends on cancellation, so
    /// a heartbeat a test starts just waits. ticks and utcNow pin the issue time.
    /// </summary>
    private static HubSession Session(string url, TempDir dir, out SessionStore store,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<long>? ticks = null, Func<DateTime>? utcNow = null)
    {
        store = new SessionStore(dir["Settings/license.dat"], Hwid);
        return new HubSession(new LicenseClient(url), store, new ServerListCache(dir["Settings"]), Hwid, () => "1.0.0", () => false,
            delay ?? ((t, ct) => Task.Delay(Timeout.Infinite, ct)), ticks, utcNow);
    }

    // Phiên đã lưu trên đĩa như sau một lần đăng nhập có nhớ
    private static StoredLicense Seed(SessionStore store, ECDsa key, string serverId = "s1")
    {
        // Remember is true, so a blanked session still keeps Email and Remember.
        var s = new StoredLicense
        {
            SessionId = Guid.NewGuid(), RefreshSecret = "old-secret", Token = TestKeys.Token(key, serverId),
            Email = "an@x.vn", Remember = true,
        };
        store.Save(s);
        return s;
    }

    /// <summary>
    /// Builds a servers answer with tiles ordered by index and the plan reported as "expired".
    /// </summary>
    private static HubServersResponse Servers(params string[] ids) =>
        new("an@x.vn", false, "expired", "Cơ bản", 3, ids.Select((id, i) => new HubServer(id, "Server " + id, "Game", i, true, "1.0")).ToArray());

    // ── Đăng nhập ──

    [Theory]
    [InlineData(401, "invalid_credentials", "invalid_credentials")]
    [InlineData(429, "login_locked", "login_locked")]   // login_locked thắng http_429
    [InlineData(429, "slow_down", "http_429")]
    [InlineData(0, null, "network")]                    // không ai trả lời
    public async Task LoginRefusedMapsToCodeAndStoresNothing(int status, string? code, string expected)
    {
        // code! is null only when status is 0. That case uses a dead URL, so this reply is never
        // sent.
        using var hub = new TestHub(_ => HubReply.Error(status, code!));
        using var dir = new TempDir();
        var s = Session(status == 0 ? TestHub.DeadUrl() : hub.Url, dir, out var store);

        Assert.Equal(expected, await s.LoginAsync("an@x.vn", "pw", remember: true));
        Assert.False(s.SignedIn);
        Assert.Null(store.Load());
    }

    // ── Nối phiên ──

    [Fact]
    public async Task ResumeRefreshesAndStoresNewSessionWithIssueTime()
    {
        using var key = TestKeys.NewKey();
        var fresh = TestKeys.Session(key, secret: "new-secret");
        using var hub = new TestHub(r => r.Path == "api/license/refresh" ? HubReply.Json(fresh) : HubReply.Empty(404));
        using var dir = new TempDir();
        var now = new DateTime(2026, 1, 2, 12, 0, 0, DateTimeKind.Utc);
        // 3600000 ticks is one hour, so the boot stamp is one hour before now: 12:00 gives 11:00.
        var s = Session(hub.Url, dir, out var store, ticks: () => 3600000, utcNow: () => now);
        var old = Seed(store, key);

        Assert.Null(await s.ResumeAsync());

        var sent = hub.Seen("api/license/refresh").Single().Json<RefreshRequest>()!;
        Assert.Equal((old.SessionId, "old-secret", Hwid), (sent.SessionId, sent.RefreshSecret, sent.Hwid));
        var saved = store.Load()!;
        Assert.Equal((fresh.SessionId, "new-secret", fresh.Token), (saved.SessionId, saved.RefreshSecret, saved.Token));
        // Mốc phát = tick lúc nhận phiên và giờ khởi động máy suy ra từ đó
        Assert.Equal(3600000, saved.TickAtIssue);
        Assert.Equal(now.AddHours(-1), saved.BootStamp);
        Assert.False(s.Offline);
    }

    [Theory]
    [InlineData(0, null, "", null)]   // mất mạng: giữ phiên, đánh dấu offline
    [InlineData(404, "http_404", "", null)]   // mã lạ không phải lỗi tài khoản
    [InlineData(401, "session_revoked", "", "session_revoked")]
    [InlineData(401, "session_revoked", "Phiên đóng do gửi lại secret cũ quá hạn", "session_reused")]
    public async Task ResumeRefusedKeepsSessionOfflineOrDropsTokenKeepingEmail(int status, string? code, string message, string? expected)
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Error(status, code!, message));
        using var dir = new TempDir();
        var s = Session(status == 0 ? TestHub.DeadUrl() : hub.Url, dir, out var store);
        var old = Seed(store, key);

        Assert.Equal(expected, await s.ResumeAsync());

        var saved = store.Load()!;
        // A null result means the session is kept as offline and signed in. Otherwise the token
        // and secret are blanked, and Email and Remember survive.
        bool kept = expected == null;
        Assert.Equal(kept, s.Offline);
        Assert.Equal(kept, s.SignedIn);
        Assert.Equal(kept ? old.Token : "", saved.Token);
        Assert.Equal(kept ? "old-secret" : "", saved.RefreshSecret);
        Assert.Equal(("an@x.vn", true), (saved.Email, saved.Remember));
    }

    [Fact]
    public async Task ResumeWhileBotRunsLeavesSessionToBot()
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Empty(500));
        using var dir = new TempDir();
        var store = new SessionStore(dir["Settings/license.dat"], Hwid);
        // No server-list cache, and the bot-running callback returns true, so the bot owns the
        // session from the start.
        var s = new HubSession(new LicenseClient(hub.Url), store, null, Hwid, () => "1.0.0", () => true);
        Seed(store, key);

        Assert.Null(await s.ResumeAsync());

        Assert.True(s.BotOwns);
        // While the bot owns the session, resume must not contact the hub at all.
        Assert.Empty(hub.Requests);
    }

    // ── Heartbeat ──

    [Fact]
    public async Task HeartbeatRotatesSecretSavesAndRaisesRefreshed()
    {
        using var key = TestKeys.NewKey();
        var fresh = TestKeys.Session(key, secret: "new-secret");
        using var hub = new TestHub(r => r.Path == "api/license/refresh" ? HubReply.Json(fresh) : HubReply.Empty(404));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        Seed(store, key);
        SessionResponse? raised = null;
        s.Refreshed += r => raised = r;
        string? gone = null;
        s.SignedOut += c => gone = c;

        await s.HeartbeatAsync();

        Assert.Equal("old-secret", hub.Seen("api/license/refresh").Single().Json<RefreshRequest>()!.RefreshSecret);
        Assert.Equal("new-secret", store.Load()!.RefreshSecret);
        Assert.Equal("new-secret", raised?.RefreshSecret);
        Assert.Null(gone);
    }

    [Fact]
    public async Task HeartbeatRefusedDropsTokenKeepsEmailAndRaisesSignedOut()
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Error(401, "session_expired"));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        Seed(store, key);
        string? gone = null;
        s.SignedOut += c => gone = c;
        bool refreshed = false;
        s.Refreshed += _ => refreshed = true;

        await s.HeartbeatAsync();

        Assert.Equal("session_expired", gone);
        Assert.False(refreshed);
        var saved = store.Load()!;
        Assert.Equal(("", "", "an@x.vn"), (saved.Token, saved.RefreshSecret, saved.Email));
        Assert.Equal("an@x.vn", s.Email);
        Assert.False(s.SignedIn);
    }

    [Fact]
    public async Task HeartbeatLoopWaitsFiveMinutesWithJitterThenBacksOffDoublingToCapWhileOffline()
    {
        using var key = TestKeys.NewKey();
        var fresh = TestKeys.Session(key);
        using var hub = new TestHub(_ => HubReply.Json(fresh));
        using var dir = new TempDir();
        var waits = new List<TimeSpan>();
        // RunContinuationsAsynchronously stops the awaiting test from resuming inline on the
        // heartbeat loop's thread when the fifth wait sets the result.
        var fifth = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var s = Session(hub.Url, dir, out var store, delay: (t, ct) =>
        {
            lock (waits) { waits.Add(t); if (waits.Count < 5) return Task.CompletedTask; }
            fifth.TrySetResult(true);
            return Task.Delay(Timeout.Infinite, ct);
        });
        Seed(store, key);
        Assert.Null(await s.ResumeAsync());
        // Hub sập sau lần nối phiên: mọi heartbeat sau đó là offline
        hub.Handle = _ => HubReply.Empty(503);

        s.StartHeartbeat();
        // A 10 s guard, so a loop that stalls fails the test instead of hanging it.
        Assert.Same(fifth.Task, await Task.WhenAny(fifth.Task, Task.Delay(10000)));
        s.StopHeartbeat();

        // The first wait after a successful resume is HeartbeatMs with jitter, from 15000 ms below
        // to 14999 ms above it.
        Assert.InRange(waits[0].TotalMilliseconds, HubSession.HeartbeatMs - 15000, HubSession.HeartbeatMs + 14999);
        // Each failed offline heartbeat doubles the wait from 60 s (60000, 120000, 240000), and
        // the next doubling is capped at HeartbeatMs. Being offline never signs the user out.
        Assert.Equal(new[] { 60000.0, 120000, 240000, HubSession.HeartbeatMs }, waits.Skip(1).Select(w => w.TotalMilliseconds));
        Assert.True(s.Offline);
        Assert.True(s.SignedIn);
    }

    // ── Đăng xuất ──

    [Fact]
    public async Task LogoutPostsSecretAndBlanksStoredToken()
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Empty(204));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        var old = Seed(store, key);

        await s.LogoutAsync();

        var sent = hub.Seen("api/license/logout").Single().Json<LogoutRequest>()!;
        Assert.Equal((old.SessionId, "old-secret"), (sent.SessionId, sent.RefreshSecret));
        var saved = store.Load()!;
        Assert.Equal(("", "", "an@x.vn"), (saved.Token, saved.RefreshSecret, saved.Email));
        Assert.False(s.SignedIn);
    }

    // ── Giao phiên cho bot (select-server) ──

    [Fact]
    public async Task HandOffTellsHubTheServerAndStoresReturnedSession()
    {
        using var key = TestKeys.NewKey();
        var fresh = TestKeys.Session(key, serverId: "s2", secret: "new-secret");
        using var hub = new TestHub(r => r.Path == "api/license/select-server" ? HubReply.Json(fresh) : HubReply.Empty(404));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        var old = Seed(store, key);

        var r = await s.HandOffAsync("s2");

        Assert.Equal(HandOffStatus.Ok, r.Status);
        var sent = hub.Seen("api/license/select-server").Single().Json<SelectServerRequest>()!;
        Assert.Equal(new SelectServerRequest(old.SessionId, "old-secret", Hwid, "s2", 0, "1.0.0"), sent);
        var saved = store.Load()!;
        Assert.Equal(("new-secret", fresh.Token), (saved.RefreshSecret, saved.Token));
        Assert.Equal("s2", s.SessionServerId);
        Assert.True(s.BotOwns);
        // After a successful handoff the bot owns the session and the launcher stops its
        // heartbeat.
        Assert.False(s.Heartbeating);
    }

    /// <summary>
    /// Offline, a handoff to the server the stored token already names counts as Ok. Any other
    /// server gets Offline, with "s1" as the current one.
    /// </summary>
    [Theory]
    [InlineData(0, null, "s1", (int)HandOffStatus.Ok, null, null)]          // mất mạng, phiên đã cho s1
    [InlineData(0, null, "s2", (int)HandOffStatus.Offline, null, "s1")]     // mất mạng, server khác
    [InlineData(403, "server_not_allowed", "s1", (int)HandOffStatus.NotAllowed, "server_not_allowed", null)]
    [InlineData(409, "bot_limit", "s1", (int)HandOffStatus.Error, "bot_limit", null)]
    [InlineData(403, "not_licensed", "s1", (int)HandOffStatus.Error, "not_licensed", null)]
    public async Task HandOffWithoutNewSessionMapsHubAnswer(int status, string? code, string serverId,
        int result, string? expectedCode, string? current)
    {
        var expected = (HandOffStatus)result;
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Error(status, code!));
        using var dir = new TempDir();
        var s = Session(status == 0 ? TestHub.DeadUrl() : hub.Url, dir, out var store);
        var old = Seed(store, key, "s1");

        var r = await s.HandOffAsync(serverId);
        // Read before StopHeartbeat, which would end the loop being checked.
        bool beating = s.Heartbeating;
        s.StopHeartbeat();

        Assert.Equal(new HandOffResult(expected, expectedCode, current), r);
        // With no new session returned, the stored token is never replaced.
        Assert.Equal(old.Token, store.Load()!.Token);
        // Bot giữ phiên khi Ok; còn lại launcher lấy lại và chạy heartbeat tiếp
        Assert.Equal(expected == HandOffStatus.Ok, s.BotOwns);
        Assert.Equal(expected != HandOffStatus.Ok, beating);
        Assert.Equal(status == 0, s.Offline);
    }

    [Theory]
    [InlineData("session_revoked", "", "session_revoked")]
    [InlineData("session_expired", "", "session_expired")]
    [InlineData("session_revoked", "Phiên đóng do gửi lại secret cũ quá hạn", "session_reused")]
    public async Task HandOffOnEndedSessionDropsTokenAndSignsOut(string code, string message, string expected)
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Error(401, code, message));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        Seed(store, key);

        var r = await s.HandOffAsync("s1");

        Assert.Equal(new HandOffResult(HandOffStatus.SignedOut, expected), r);
        var saved = store.Load()!;
        Assert.Equal(("", "an@x.vn"), (saved.Token, saved.Email));
        Assert.False(s.Heartbeating);
        Assert.False(s.BotOwns);
    }

    // ── Danh sách server và cache offline ──

    [Fact]
    public async Task LoadServersSavesFreshAnswerToCache()
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(r => r.Path == "api/license/servers" ? HubReply.Json(Servers("s1", "s2")) : HubReply.Empty(404));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        var old = Seed(store, key);

        var r = await s.LoadServersAsync();

        Assert.Equal((false, (string?)null), (r.FromCache, r.Error));
        Assert.Equal(new[] { "s1", "s2" }, r.Servers!.Servers.Select(x => x.Id));
        var req = hub.Seen("api/license/servers").Single();
        // The server list is fetched with the stored token as a bearer and the hwid in X-Hwid.
        Assert.Equal(("Bearer " + old.Token, Hwid), (req.Headers["Authorization"], req.Headers["X-Hwid"]));
        Assert.Equal(new[] { "s1", "s2" }, new ServerListCache(dir["Settings"]).Load()!.Servers.Select(x => x.Id));
    }

    [Theory]
    [InlineData(true, 0, null, true, null)]                        // mất mạng → danh sách đã lưu
    [InlineData(true, 404, "http_404", true, null)]                 // mã lạ = lỗi kết nối
    [InlineData(true, 401, "session_revoked", false, "session_revoked")] // lỗi tài khoản: cache không che
    [InlineData(false, 0, null, false, "network")]
    public async Task LoadServersFailureUsesCacheOnlyForConnectionProblems(bool cached, int status, string? code, bool fromCache, string? error)
    {
        using var key = TestKeys.NewKey();
        using var hub = new TestHub(_ => HubReply.Error(status, code!));
        using var dir = new TempDir();
        var s = Session(status == 0 ? TestHub.DeadUrl() : hub.Url, dir, out var store);
        Seed(store, key);
        if (cached) new ServerListCache(dir["Settings"]).Save(Servers("s9"));

        var r = await s.LoadServersAsync();

        Assert.Equal((fromCache, error), (r.FromCache, r.Error));
        Assert.Equal(fromCache ? "s9" : null, r.Servers?.Servers.Single().Id);
        // Only the account error leaves the session online. Network failures and unknown codes
        // mark it offline, cached list or not.
        Assert.Equal(error != "session_revoked", s.Offline);
    }

    // ── Gói niêm phong trong license.dat ──

    private static StoredLicense WithPackage(SessionStore store, ECDsa key, string cacheKey)
    {
        // Seeds the session, then saves again with a cache key and one package slot for s1.
        var s = Seed(store, key);
        s.CacheKey = cacheKey;
        s.Packages["s1"] = new PackageSlot
        {
            Version = "2.1", Bot = "1.0.3", Manifest = "m", Key = "pkg-key",
            Json = new(StringComparer.OrdinalIgnoreCase) { ["quest.json"] = "{\"a\":1}" },
        };
        store.Save(s);
        return s;
    }

    [Fact]
    public void StoredPackageRoundTripsSealedAndOtherHwidCannotOpenFile()
    {
        using var key = TestKeys.NewKey();
        using var dir = new TempDir();
        var store = new SessionStore(dir["Settings/license.dat"], Hwid);
        WithPackage(store, key, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));

        var p = store.Load()!.Packages["s1"];

        // Sealed is set once the package is stored sealed, yet the fields come back unchanged.
        Assert.NotNull(p.Sealed);
        Assert.Equal(("2.1", "1.0.3", "m", "pkg-key"), (p.Version, p.Bot, p.Manifest, p.Key));
        Assert.Equal("{\"a\":1}", p.Json["quest.json"]);
        // A store opened with another hwid cannot read the file, and Load returns null.
        Assert.Null(new SessionStore(dir["Settings/license.dat"], "hw-2").Load());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PackageSealedAtLogoutOpensAfterSignInOnlyUnderSameCacheKey(bool sameKey)
    {
        using var key = TestKeys.NewKey();
        string k1 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The login answer carries either the cache key the package was sealed under or a new
        // random one.
        var issued = TestKeys.Session(key) with { CacheKey = sameKey ? k1 : Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
        using var hub = new TestHub(r => r.Path == "api/license/activate" ? HubReply.Json(issued) : HubReply.Empty(204));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);
        WithPackage(store, key, k1);

        await s.LogoutAsync();
        var dropped = store.Load()!;
        // Logout drops the cache key and the package JSON but keeps the version metadata.
        Assert.Null(dropped.CacheKey);
        Assert.Empty(dropped.Packages["s1"].Json);
        Assert.Equal("2.1", dropped.Packages["s1"].Version);

        Assert.Null(await s.LoginAsync("an@x.vn", "pw", remember: true));

        var p = store.Load()!.Packages["s1"];
        // Key and JSON come back only when the new session's cache key matches the one in force at
        // logout.
        Assert.Equal(sameKey ? "pkg-key" : null, p.Key);
        Assert.Equal(sameKey ? 1 : 0, p.Json.Count);
    }
}
