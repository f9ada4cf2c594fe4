// Thay cho hub CyvoBex (máy chủ license / cập nhật / góp ý) — máy chủ thật không có trong repo.
// Chỉ các endpoint launcher gọi lúc chạy; JSON theo hợp đồng của CyvoBex.Licensing với SignedEnvelope.Json.
// Tài khoản, server, thông báo, các bản bot đọc từ hub.json; góp ý nhận được ghi vào data/.
// Gói luôn từ chối: mọi phiên, token và danh sách server đều Licensed=false (lý do "expired"),
// không feature; chọn server và Trợ lý trả 403. Không giữ khoá phát hành → bản bot không có chữ ký.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using CyvoBex.Licensing;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string root = builder.Environment.ContentRootPath;
var hub = JsonSerializer.Deserialize<Hub>(File.ReadAllText(Path.Combine(root, "hub.json")), SignedEnvelope.Json)!;
string feedbackDir = Directory.CreateDirectory(Path.Combine(root, "data", "feedback")).FullName;

// Khoá ký token tạo mới mỗi lần chạy: token của lần chạy trước không còn đúng chữ ký.
var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
string kid = "hub-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
var keys = new Dictionary<string, ECDsa> { [kid] = key };
var sessions = new ConcurrentDictionary<Guid, Session>();
string? latestBot = hub.BotVersions.MaxBy(b => Version.TryParse(b.Version, out var v) ? v : null)?.Version;

app.MapPost("api/license/activate", async (HttpRequest q) =>
{
    var r = (await q.ReadFromJsonAsync<ActivateRequest>(SignedEnvelope.Json))!;
    var a = hub.Accounts.FirstOrDefault(x => string.Equals(x.Login, r.Login, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(x.Email, r.Login, StringComparison.OrdinalIgnoreCase));
    bool ok;
    // Mã xác thực dùng một lần: đúng là gạch khỏi danh sách.
    lock (hub) ok = a != null && (string.IsNullOrEmpty(r.Code) ? r.Password == a.Password : a.Codes.Remove(r.Code));
    if (!ok) return Fail(401, ErrorCodes.InvalidCredentials, "Sai tên đăng nhập / email hoặc mật khẩu");
    var s = new Session(Guid.NewGuid(), a!, r.ServerId ?? "", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))
    { Secret = NewSecret() };
    sessions[s.Id] = s;
    return Results.Json(Answer(s), SignedEnvelope.Json);
});

app.MapPost("api/license/refresh", async (HttpRequest q) =>
{
    var r = (await q.ReadFromJsonAsync<RefreshRequest>(SignedEnvelope.Json))!;
    if (!sessions.TryGetValue(r.SessionId, out var s)) return Revoked();
    // Mỗi lần làm mới đổi secret; secret cũ gửi lại là bị từ chối.
    lock (s)
    {
        if (s.Secret != r.RefreshSecret) return Revoked();
        s.Secret = NewSecret();
        return Results.Json(Answer(s), SignedEnvelope.Json);
    }
});

app.MapPost("api/license/logout", async (HttpRequest q) =>
{
    var r = (await q.ReadFromJsonAsync<LogoutRequest>(SignedEnvelope.Json))!;
    return sessions.TryGetValue(r.SessionId, out var s) && s.Secret == r.RefreshSecret && sessions.TryRemove(s.Id, out _)
        ? Results.NoContent() : Revoked();
});

app.MapGet("api/license/servers", (HttpRequest q) => Bearer(q) is not { } s ? Revoked()
    : Results.Json(new HubServersResponse(s.Account.Login, false, ErrorCodes.Expired, s.Account.Plan, 0,
        [.. hub.Servers.OrderBy(x => x.SortOrder)], null, 0, hub.Notice?.Text, hub.Notice?.Link, hub.Notice?.Id),
        SignedEnvelope.Json));

app.MapPost("api/license/web-link", async (HttpRequest q) =>
{
    if (Bearer(q) is null) return Revoked();
    var r = await q.ReadFromJsonAsync<WebLinkRequest>(SignedEnvelope.Json);
    return Results.Json(new WebLinkResponse($"{q.Scheme}://{q.Host}/" + (r?.Next ?? "").TrimStart('/')), SignedEnvelope.Json);
});

app.MapPost("api/license/select-server", async (HttpRequest q) =>
{
    var r = (await q.ReadFromJsonAsync<SelectServerRequest>(SignedEnvelope.Json))!;
    if (!sessions.TryGetValue(r.SessionId, out var s) || s.Secret != r.RefreshSecret) return Revoked();
    return Fail(403, ErrorCodes.NotLicensed, "Gói đã hết hạn — gia hạn để mở bot");
});

app.MapMethods("api/license/assistant/{**rest}", ["GET", "POST"], (HttpRequest q) => Bearer(q) is null ? Revoked()
    : Fail(403, ErrorCodes.FeatureLocked, "Gói của bạn không có Trợ lý AI — nâng gói để dùng"));

app.MapPost("api/license/feedback", async (HttpRequest q) =>
{
    if (Bearer(q) is not { } s) return Revoked();
    var form = await q.ReadFormAsync();
    long id;
    string dir;
    // Mỗi góp ý một thư mục, tên là số thứ tự kế tiếp.
    lock (hub)
    {
        id = Directory.GetDirectories(feedbackDir)
            .Select(d => long.TryParse(Path.GetFileName(d), out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
        dir = Directory.CreateDirectory(Path.Combine(feedbackDir, id.ToString())).FullName;
    }
    await File.WriteAllTextAsync(Path.Combine(dir, "data.json"), form["data"].ToString());
    await File.WriteAllTextAsync(Path.Combine(dir, "info.txt"),
        $"source: {form["source"]}\naccount: {s.Account.Login}\nat: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\n");
    foreach (var f in form.Files)
    {
        await using var o = File.Create(Path.Combine(dir, f.Name + "-" + Path.GetFileName(f.FileName)));
        await f.CopyToAsync(o);
    }
    return Results.Json(new FeedbackCreated(id), SignedEnvelope.Json);
});

app.MapGet("api/updates/list", (string? kind) => kind != "bot" ? Results.NotFound()
    : Results.Json(hub.BotVersions.Select(b =>
    {
        // Kích thước + sha256 lấy từ file khi có; không có khoá phát hành nên không có chữ ký.
        string? path = BotFile(b);
        if (path == null) return new BotVersionInfo(b.Version, b.PublishedAt, b.Notes, 0);
        using var fs = File.OpenRead(path);
        return new BotVersionInfo(b.Version, b.PublishedAt, b.Notes, fs.Length, ReleaseSignature.Sha256Hex(fs));
    }).ToArray(), SignedEnvelope.Json));

// Không có bản launcher nào để cập nhật.
app.MapGet("api/updates/latest", () => Results.NoContent());

app.MapGet("api/updates/file/bot/{version}", (string version) =>
    hub.BotVersions.FirstOrDefault(b => b.Version == version) is { } b && BotFile(b) is { } path
        ? Results.File(path, "application/zip", enableRangeProcessing: true) : Results.NotFound());

// Không có danh sách file đã ký (cập nhật theo file) → launcher tải cả gói.
app.MapGet("api/updates/files/bot/{version}", () => Results.NotFound());

app.Run();

string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

SessionResponse Answer(Session s)
{
    var now = DateTime.UtcNow;
    string token = SignedEnvelope.Sign(new LicenseClaims(s.Id, s.Account.Id, s.ServerId, false, s.Account.Plan,
        now, now.AddHours(1), null, 0, []), kid, key);
    return new SessionResponse(s.Id, s.Secret, token, false, ErrorCodes.Expired, s.Account.Plan, 0, false,
        hub.Servers.FirstOrDefault(x => x.Id == s.ServerId)?.LatestPackageVersion, null, latestBot, CacheKey: s.CacheKey);
}

// Phiên của token Bearer: đúng chữ ký, chưa hết hạn, phiên còn sống.
Session? Bearer(HttpRequest q)
{
    string h = q.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && SignedEnvelope.TryVerify<LicenseClaims>(h[7..], keys, out var c)
        && c!.ExpiresUtc > DateTime.UtcNow && sessions.TryGetValue(c.SessionId, out var s) ? s : null;
}

string? BotFile(BotRelease b)
{
    string? path = string.IsNullOrEmpty(b.File) ? null : Path.Combine(root, "files", Path.GetFileName(b.File));
    return path != null && File.Exists(path) ? path : null;
}

IResult Revoked() => Fail(401, ErrorCodes.SessionRevoked, "Phiên đăng nhập đã kết thúc — đăng nhập lại");

static IResult Fail(int status, string code, string message) =>
    Results.Json(new ErrorResponse(code, message), SignedEnvelope.Json, statusCode: status);

sealed record Hub(Account[] Accounts, HubServer[] Servers, Notice? Notice, BotRelease[] BotVersions);
sealed record Account(Guid Id, string Login, string Email, string Password, string Plan, List<string> Codes);
sealed record Notice(string Id, string Text, string? Link);
sealed record BotRelease(string Version, DateTime PublishedAt, string Notes, string? File);

sealed class Session(Guid id, Account account, string serverId, string cacheKey)
{
    public Guid Id { get; } = id;
    public Account Account { get; } = account;
    public string ServerId { get; } = serverId;
    public string CacheKey { get; } = cacheKey;
    public string Secret { get; set; } = "";
}
