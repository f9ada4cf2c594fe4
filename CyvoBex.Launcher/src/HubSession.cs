using System.Security.Cryptography;
using CyvoBex.Licensing;

/// <summary>
/// Owns the local license session: sign-in, resume, periodic refresh and the
/// hand-off to the bot while it runs.
/// <list type="bullet">
/// <item><description>An unreachable refresh skips AcceptAsync and marks the session offline instead of dropping it.</description></item>
/// <item><description>The heartbeat stops while the bot owns the session and resumes once the bot has exited.</description></item>
/// <item><description><see cref="LoadServersAsync"/>: when the network fails, the cached list is reused and marked offline.</description></item>
/// </list>
/// </summary>
internal sealed class HubSession
{
    public event Action<string>? SignedOut;
    public event Action<SessionResponse>? Refreshed;

    // One in-flight operation at a time. Two racing refreshes could rotate the
    // session twice.
    private readonly SemaphoreSlim _op = new(1, 1);
    /// <summary>
    /// Five minutes between refreshes while online. With the ±15 s jitter in StartHeartbeat, each
    /// wait is 285000 to 314999 ms, because Random.Next excludes its upper bound.
    /// </summary>
    public const int HeartbeatMs = 300000;

    private readonly ILicenseApi _api;
    private readonly SessionStore _store;
    private readonly ServerListCache? _cache;

    private readonly string _hwid;
    private readonly Func<string> _appVersion;
    private readonly Func<bool> _botRunning;
    // Injectable seam so heartbeat timing and the bot-exit grace are deterministic
    // in tests. Production uses Task.Delay by default.
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    // Elapsed-time base for an issued session. Defaults to Environment.TickCount64
    // and DateTime.UtcNow.
    private readonly Func<long> _ticks;
    private readonly Func<DateTime> _utcNow;

    // Read from other threads without taking the lock.
    private volatile StoredLicense? _s;
    /// <summary>
    /// Set inside and outside the lock, and read by the UI through BotOwns and Offline.
    /// </summary>
    private volatile bool _botOwns, _offline;

    public HubSession(ILicenseApi api, SessionStore store, ServerListCache? cache,
        string hwid, Func<string> appVersion, Func<bool> botRunning,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<long>? ticks = null,
        Func<DateTime>? utcNow = null)
    {
        _api = api;
        _store = store;
        _cache = cache;
        _hwid = hwid;
        _appVersion = appVersion;
        _botRunning = botRunning;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _ticks = ticks ?? (() => Environment.TickCount64);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// A dropped session keeps its record with a blank token, so this checks the token rather than
    /// _s.
    /// </summary>
    public bool SignedIn => !string.IsNullOrEmpty(_s?.Token);
    public string Email => _s?.Email ?? "";
    public bool BotOwns => _botOwns;
    public bool Offline => _offline;
    public bool Heartbeating => _beat != null;
    public StoredLicense? Stored => _s;

    /// <summary>
    /// Time given to the bot after it exits before the launcher checks whether it still runs and
    /// takes the session back.
    /// </summary>
    public static readonly TimeSpan BotExitGrace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A web session link for the "get more time" CTAs. Null when signed out or
    /// when the hub does not answer within three seconds.
    /// </summary>
    public async Task<string?> WebLinkAsync(string next)
    {
        // Prefers the disk copy over the cached one.
        var s = _store.Load() ?? _s;
        if (s == null || string.IsNullOrEmpty(s.Token)) return null;
        // Any failure, including this three-second cancel, ends in null below, never an exception.
        using var cts = new CancellationTokenSource(3000);
        try
        {
            var r = await _api.GetWebLinkAsync(s.Token, _hwid, next, cts.Token);
            return r.Ok ? r.Value!.Url : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? SessionServerId => ServerOf(_s?.Token);

    /// <returns>null on success, an error code on failure.</returns>
    public async Task<string?> LoginAsync(string login, string password, bool remember, string? code = null)
    {
        // Behind the same lock as ResumeAsync/HeartbeatAsync, so a request still
        // in flight with an older refresh secret cannot overwrite the new session.
        await _op.WaitAsync();
        try
        {
            // If the store's file lock times out, the result is "network" rather than an error
            // about the account.
            return await Locked(async stored =>
            {
                var r = await _api.ActivateAsync(new ActivateRequest(
                    login.Trim(), password ?? "", _hwid, null, _appVersion(), "", code));
                if (!r.Ok)
                {
                    // The order matters. A 429 carrying an unknown code is reported as http_429,
                    // where Unreachable alone would have called it "network".
                    return r.Error?.Code == "login_locked"
                        ? "login_locked"
                        : r.Status == 429 ? "http_429"
                        : Unreachable(r) ? "network"
                        : r.Error?.Code ?? "error";
                }
                // An existing record is reused so fields not set here survive a fresh sign-in.
                var s = stored ?? new StoredLicense();
                s.Email = login.Trim();
                s.Remember = remember;
                // OnExit signs out only when this is set, so an unremembered login is gone after
                // the launcher closes.
                s.ClearOnExit = !remember;
                await AcceptAsync(s, r.Value!);
                _botOwns = false;
                _offline = false;
                return null;
            }, () => "network");
        }
        catch (Exception ex) when (IsLocalIo(ex))
        {
            LicenseLog.Write("launcher", $"đăng nhập: không lưu được phiên — {ex.Message}");
            return SaveFailed;
        }
        finally { _op.Release(); }
    }

    /// <returns>
    /// null when a session exists to resume. "signed_out" when there is none. An
    /// error code when the hub has to be told.
    /// </returns>
    public async Task<string?> ResumeAsync()
    {
        // _s is read by HeartbeatAsync and OnExit from other threads, so the fresh
        // load has to land before the first await.
        var loaded = _store.Load();
        _s = loaded;
        if (loaded == null || string.IsNullOrEmpty(loaded.Token)) return "signed_out";

        // While the bot is running it owns the session; a refresh here could
        // revoke the session the bot is holding.
        if (_botRunning())
        {
            // No refresh and no heartbeat here. OnBotExitedAsync takes the session back later.
            _botOwns = true;
            return null;
        }
        // Waits for an operation already in flight instead of racing it.
        await _op.WaitAsync();
        try
        {
            return await Locked(async s =>
            {
                // Reloaded under the lock, since the file can change between the first load and
                // acquiring it.
                _s = s;
                if (s == null || string.IsNullOrEmpty(s.Token)) return "signed_out";
                var r = await _api.RefreshAsync(Request(s));
                if (r.Ok)
                {
                    await AcceptAsync(s, r.Value!);
                    _offline = false;
                    return null;
                }
                // A connection problem keeps the session and only marks it offline.
                if (Unreachable(r))
                {
                    _offline = true;
                    return null;
                }
                // A known account error blanks the token and refresh secret but keeps the record,
                // so Email and Remember survive.
                await DropSessionAsync(s);
                return LicenseMessages.CodeOf(r.Error) ?? "error";
            }, () => { _offline = true; return null; });
        }
        catch (Exception ex) when (IsLocalIo(ex))
        {
            LicenseLog.Write("launcher", $"nối phiên: không lưu được phiên — {ex.Message}");
            return SaveFailed;
        }
        finally { _op.Release(); }
    }

    public async Task<ServersResult> LoadServersAsync()
    {
        // Re-read from disk: the session file may have been rewritten since it
        // was last loaded.
        var disk = _store.Load();
        // A missing file leaves the in-memory copy alone but still reports signed_out below.
        if (disk != null) _s = disk;
        if (disk == null || string.IsNullOrEmpty(disk.Token))
        {
            return new ServersResult(null, false, "signed_out");
        }
        var r = await _api.GetServersAsync(disk.Token, _hwid);
        if (r.Ok)
        {
            _offline = false;
            _cache?.Save(r.Value!);
            return new ServersResult(r.Value, false, null);
        }
        // A real answer from the API is about the account, not the connection,
        // and the cached list must not paper over it.
        if (r.Unreachable || r.Error == null || !ApiErrorCodes.Contains(r.Error.Code))
        {
            _offline = true;
            var cached = _cache?.Load();
            // The cached list comes back flagged as offline. "network" is reported only when there
            // is no cache at all.
            return new ServersResult(cached, cached != null, cached == null ? "network" : null);
        }
        return new ServersResult(null, false, r.Error.Code);
    }

    /// <summary>
    /// Compared ordinally. Any code outside this set is treated as a connection problem, not an
    /// account answer.
    /// </summary>
    private static readonly HashSet<string> ApiErrorCodes = new(StringComparer.Ordinal)
    {
        "invalid_credentials", "account_locked", "login_locked",
        "email_unverified", "device_limit",
        "server_not_allowed", "session_revoked", "session_expired",
        "not_licensed",
        "invalid_request", "trial_used", "trial_ip_limit",
        "expired", "pending_order", "bot_limit",
    };

    public async Task<HandOffResult> HandOffAsync(string serverId)
    {
        // Stopped before the file lock so no refresh races the bot for the
        // session. Restarted on the failure path so an abort keeps heartbeating.
        StopHeartbeat();
        // Stays null if something uncaught is thrown. The outer finally then sees neither Ok nor
        // SignedOut and restarts the heartbeat.
        HandOffResult result = null!;
        try
        {
        await _op.WaitAsync();
        try
        {
            result = await _store.Exclusive(async s =>
            {
                _s = s;
                if (s == null || string.IsNullOrEmpty(s.Token))
                    return new HandOffResult(HandOffStatus.SignedOut, "signed_out", null);
                // Báo hub server bot sắp mở; phiên mới trả về thay phiên cũ như lúc đăng nhập
                var r = await _api.SelectServerAsync(new SelectServerRequest(
                    s.SessionId, s.RefreshSecret, _hwid, serverId, 0, _appVersion()));
                if (r.Ok)
                {
                    await AcceptAsync(s, r.Value!);
                    _offline = false;
                    _botOwns = true;
                    return HandOffResult.Ok;
                }
                if (Unreachable(r))
                {
                    // Mất mạng: chỉ mở được server mà phiên đang giữ
                    _offline = true;
                    string? current = ServerOf(s.Token);
                    return current == serverId ? HandOffResult.Ok : new HandOffResult(HandOffStatus.Offline, null, current);
                }
                string code = LicenseMessages.CodeOf(r.Error) ?? "error";
                if (code == "server_not_allowed") return new HandOffResult(HandOffStatus.NotAllowed, code);
                if (code is "session_revoked" or "session_expired" or "session_reused")
                {
                    await DropSessionAsync(s);
                    return new HandOffResult(HandOffStatus.SignedOut, code);
                }
                return new HandOffResult(HandOffStatus.Error, code);
            });
            return result;
        }
        catch (TimeoutException)
        {
            // A timed-out file lock still reports Ok; the launcher just marks itself offline.
            _offline = true;
            result = HandOffResult.Ok;
            return result;
        }
        catch (Exception ex) when (IsLocalIo(ex))
        {
            LicenseLog.Write("launcher", $"giao phiên: không lưu được phiên — {ex.Message}");
            result = new HandOffResult(HandOffStatus.Error, SaveFailed, null);
            return result;
        }
        finally { _op.Release(); }
        }
        finally
        {
            // The bot owns the session after a successful hand-off; on an error
            // the launcher takes it back and resumes the heartbeat.
            if (result?.Status == HandOffStatus.Ok)
            {
                // Reached on the timeout path too, not only after the lock was taken.
                _botOwns = true;
            }
            else if (result?.Status != HandOffStatus.SignedOut)
            {
                // SignedOut leaves the heartbeat stopped, because there is no token to refresh.
                _botOwns = false;
                StartHeartbeat();
            }
        }
    }

    /// <summary>Called when <see cref="FormLauncher.RunTile"/> could not start the bot
    /// after the hand-off: takes the session back from the bot and
    /// resumes the heartbeat.</summary>
    public void HandOffFailed()
    {
        _botOwns = false;
        StartHeartbeat();
    }

    /// <summary>
    /// Waits out the grace period (skipped for an update), then takes the session
    /// back if the bot is no longer running and resumes the heartbeat. The delay
    /// aborts the moment the launcher closes.
    /// </summary>
    public async Task<bool> OnBotExitedAsync(CancellationToken ct = default, bool forUpdate = false)
    {
        // An update skips the grace so the bot's exit is acted on at once.
        if (!forUpdate)
            await _delay(BotExitGrace, ct);
        // A bot still running after the grace keeps ownership, and the heartbeat stays stopped.
        if (_botRunning())
        {
            _botOwns = true;
            return true;
        }
        var disk = _store.Load();
        // The file is reloaded instead of trusting _s, since the bot held the session while it
        // ran.
        _s = disk;
        _botOwns = false;
        // Without a token the heartbeat is not restarted and false is returned.
        if (disk == null || string.IsNullOrEmpty(disk.Token)) return false;
        StartHeartbeat();
        return true;
    }

    public async Task LogoutAsync()
    {
        // Stopped before waiting on the lock, so the loop cannot queue another refresh behind this
        // logout.
        StopHeartbeat();
        // Waits for an in flight heartbeat or launch refresh instead of removing
        // the file under one. The old handle still holds the pre logout state,
        // so an unserialised refresh rewrites the session on disk afterwards.
        await _op.WaitAsync();
        try
        {
            await Locked(async s =>
            {
                if (s is { RefreshSecret.Length: > 0 })
                {
                    // Its result is not checked; the local session is dropped either way.
                    await _api.LogoutAsync(new LogoutRequest(s.SessionId, s.RefreshSecret));
                }
                if (s != null) await DropSessionAsync(s);
                return null;
            }, () =>
            {
                // On a lock timeout only the in-memory copy is blanked; nothing is written to
                // disk.
                var c = _s;
                if (c != null) { c.Token = ""; c.RefreshSecret = ""; }
                return null;
            });
        }
        catch (Exception ex) when (IsLocalIo(ex))
        {
            LicenseLog.Write("launcher", $"đăng xuất: không lưu được license.dat — {ex.Message}");
        }
        finally
        {
            // Runs even when saving failed, so the launcher never stays locked out of its own
            // session.
            _botOwns = false;
            _op.Release();
        }
    }

    public async Task HeartbeatAsync()
    {
        // The bot owns the session while it runs; a refresh here would revoke it.
        if (_botOwns || _botRunning()) return;
        // Settled under the lock and acted on after it: SignedOut subscribers
        // may call back into LoginAsync, which re-takes this and would
        // deadlock the heartbeat.
        string? dead = null;
        SessionResponse? fresh = null;
        await _op.WaitAsync();
        try
        {
            dead = await Locked(async s =>
            {
                // Checked again under the lock, because the bot may have started while this waited
                // for it.
                if (_botOwns || _botRunning()) return null;
                _s = s;
                if (s == null || string.IsNullOrEmpty(s.Token)) return "signed_out";
                var r = await _api.RefreshAsync(Request(s));
                if (r.Ok)
                {
                    await AcceptAsync(s, r.Value!);
                    _offline = false;
                    fresh = r.Value;
                    return null;
                }
                if (Unreachable(r))
                {
                    _offline = true;
                    return null;
                }
                await DropSessionAsync(s);
                // The fallback here is session_revoked, where ResumeAsync falls back to "error".
                return LicenseMessages.CodeOf(r.Error) ?? "session_revoked";
            }, () => null);
        }
        finally { _op.Release(); }
        // Events fire only after _op is released.
        if (dead != null)
        {
            StopHeartbeat();
            SignedOut?.Invoke(dead);
        }
        // Subscribers pick up the refreshed session.
        else if (fresh != null)
        {
            Refreshed?.Invoke(fresh);
        }
    }

    private CancellationTokenSource? _beat;

    public void StartHeartbeat()
    {
        // A second heartbeat loop would race the first one's file writes.
        if (_beat != null) return;
        // No loop is started without a token to refresh.
        if (!SignedIn) return;
        var cts = new CancellationTokenSource();
        _beat = cts;
        _ = Task.Run(async () =>
        {
            // The jitter only spreads launchers that resume on the same tick, so it
            // needs no crypto strength.
            var rnd = new Random();
            // Interval for consecutive offline ticks, adjusted by
            // SessionStore.NextBackoff after each heartbeat.
            var backoff = SessionStore.OfflineRetryMs;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Offline ticks use the backoff. Online ticks use 300000 ± 15000 ms.
                    await _delay(TimeSpan.FromMilliseconds(_offline
                        ? backoff
                        : HeartbeatMs + rnd.Next(-15000, 15000)), cts.Token);
                }
                catch (OperationCanceledException) { break; }
                // StopHeartbeat may cancel just as the delay completes, so this is checked again
                // before refreshing.
                if (cts.IsCancellationRequested) break;
                // Taken before the heartbeat so NextBackoff can tell going offline, staying
                // offline and coming back.
                var wasOffline = _offline;
                try { await HeartbeatAsync(); }
                catch (Exception ex) { LicenseLog.Write("launcher", $"heartbeat: {ex.Message}"); }
                backoff = SessionStore.NextBackoff(wasOffline, _offline, backoff, HeartbeatMs);
            }
        });
    }

    public void StopHeartbeat()
    {
        // The exchange means concurrent stops cancel and dispose a given source only once.
        var c = Interlocked.Exchange(ref _beat, null);
        if (c != null) { c.Cancel(); c.Dispose(); }
    }

    /// <summary>
    /// Signs out on exit when the user chose not to be remembered, unless the bot
    /// owns the session.
    /// </summary>
    public void OnExit()
    {
        StopHeartbeat();
        // Skipped if the bot owns or runs the session, the user chose to be remembered, or there
        // is no token.
        if (_botOwns || _botRunning() || _s == null || !_s.ClearOnExit || !SignedIn) return;
        // Waits at most three seconds on shutdown.
        try { Task.Run(LogoutAsync).Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception) { }
    }

    /// <summary>Which server a session is for, before the network answers.</summary>
    public static string? ServerOf(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        // Any token that cannot be parsed gives null rather than an exception.
        try { return SignedEnvelope.PeekPayload<LicenseClaims>(token)?.ServerId; }
        catch (Exception) { return null; }
    }

    // Local disk failures: the session itself is still valid on the hub, so they
    // must not log out and must not escape as unhandled exceptions.
    public const string SaveFailed = "save_failed";

    /// <summary>
    /// CryptographicException counts as local, since a failure to protect the file says nothing
    /// about the hub.
    /// </summary>
    private static bool IsLocalIo(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or CryptographicException;

    private async Task AcceptAsync(StoredLicense s, SessionResponse r)
    {
        s.SessionId = r.SessionId;
        s.RefreshSecret = r.RefreshSecret;
        s.Token = r.Token;
        s.CacheKey = r.CacheKey;
        // Every accepted session clears DropCode.
        s.DropCode = null;
        // Issue time as a tick count plus the boot stamp it is measured from.
        var tick = _ticks();
        s.TickAtIssue = tick;
        // Example: UtcNow 12:00:00 with tick 3600000 ms gives BootStamp 11:00:00.
        s.BootStamp = _utcNow() - TimeSpan.FromMilliseconds(tick);
        // Set before the save. If the save throws, memory already holds the new session and the
        // caller returns SaveFailed.
        _s = s;
        await _store.SaveAsync(s);
    }

    private async Task DropSessionAsync(StoredLicense s)
    {
        s.DropCode = null;
        s.Token = "";
        s.RefreshSecret = "";
        s.DropPackages();
        _s = s;
        await _store.SaveAsync(s);
    }

    private RefreshRequest Request(StoredLicense s) => new(
        s.SessionId, s.RefreshSecret, _hwid, 0, _appVersion(), s.PackageVersion);

    private async Task<string?> Locked(Func<StoredLicense?, Task<string?>> op,
        Func<string?> timedOut)
    {
        // Exclusive hands op the record loaded under the file lock. Only a timeout maps to the
        // fallback; other exceptions propagate.
        try { return await _store.Exclusive(op); }
        catch (TimeoutException ex)
        {
            LicenseLog.Write("launcher", ex.Message);
            return timedOut();
        }
    }

    // Anything that is not a known account error counts as the hub being
    // unreachable.
    private static bool Unreachable(ApiResult<SessionResponse> r) =>
        r.Unreachable || r.Error == null || !ApiErrorCodes.Contains(r.Error.Code);
}
