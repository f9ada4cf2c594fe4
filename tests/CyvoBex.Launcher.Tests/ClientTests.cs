using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;

/// <summary>Các client hub còn lại qua hub loopback, trợ lý, mã lỗi, log seal và mã hoá gói.</summary>
public class ClientTests
{
    private const string Tk = "tk";
    private static readonly Guid Conv = Guid.Parse("0b4c8e5e-0000-4000-8000-000000000001");

    /// <summary>
    /// Flattens any ApiResult&lt;T&gt; to one tuple shape, so every client call in the theory can
    /// be compared the same way whatever T is.
    /// </summary>
    private static (object?, int, string?) R<T>(ApiResult<T> r) where T : class => (r.Value, r.Status, r.Error?.Code);

    private static async Task<(object? Value, int Status, string? Code)> Call(string call, string url)
    {
        // MarkRepliesSeenAsync returns nothing to compare, so this call gives the default tuple.
        // Its theory row has a null reply, so the test stops before the error check.
        if (call == "feedback.seen") { await new FeedbackClient(url).MarkRepliesSeenAsync(Tk); return default; }
        return call switch
        {
            "assistant.quota" => R(await new AssistantClient(url).QuotaAsync(Tk)),
            "assistant.chat" => R(await new AssistantClient(url).ChatAsync(Tk, new AssistantChatRequest(null, "hoi"))),
            "assistant.recent" => R(await new AssistantClient(url).RecentAsync(Tk)),
            "assistant.turns" => R(await new AssistantClient(url).ConversationAsync(Tk, Conv)),
            "assistant.rate" => R(await new AssistantClient(url).RateAsync(Tk, 9, 1)),
            "config.upload" => R(await new ConfigClient(url).UploadAsync(Tk, "s1", new ConfigUpload("1.0", 2, 1, "h", "d"))),
            "config.list" => R(await new ConfigClient(url).ListAsync(Tk, "s1")),
            "config.get" => R(await new ConfigClient(url).GetAsync(Tk, "s1", 7)),
            "link.list" => R(await new LinkClient(url).ListAsync(Tk)),
            "link.code" => R(await new LinkClient(url).CodeAsync(Tk)),
            "link.join" => R(await new LinkClient(url).JoinAsync(Tk, "AB12")),
            "machine.upload" => R(await new MachineReportClient(url).UploadAsync(Tk, "s1", new MachineReportUpload("1.0", []))),
            "promo.claim" => R(await new PromoClient(url).ClaimAsync(Tk, "s1", "A")),
            "feedback.replies" => R(await new FeedbackClient(url).RepliesAsync(Tk)),
            "feedback.reply" => R(await new FeedbackClient(url).ReplyAsync(Tk, 5, "ok")),
            "feedback.logRequests" => R(await new FeedbackClient(url).LogRequestsAsync(Tk)),
            "license.package" => R(await new LicenseClient(url).GetPackageAsync("s1", Tk)),
            _ => throw new ArgumentException(call),
        };
    }

    [Theory]
    [InlineData("assistant.quota", "GET", "api/license/assistant/quota", "", """{"limit":50,"used":2}""")]
    [InlineData("assistant.chat", "POST", "api/license/assistant/chat", """{"conversationId":null,"message":"hoi","context":null}""",
        """{"conversationId":"0b4c8e5e-0000-4000-8000-000000000001","answer":"a","limit":50,"used":3,"answerId":9}""")]
    [InlineData("assistant.recent", "GET", "api/license/assistant/conversations", "",
        """[{"conversationId":"0b4c8e5e-0000-4000-8000-000000000001","title":"t","lastAt":"2026-01-02T03:04:05"}]""")]
    [InlineData("assistant.turns", "GET", "api/license/assistant/conversations/0b4c8e5e-0000-4000-8000-000000000001", "",
        """[{"role":"assistant","text":"a","id":9,"rating":1}]""")]
    [InlineData("assistant.rate", "POST", "api/license/assistant/rate", """{"answerId":9,"rating":1}""", "{}")]
    [InlineData("config.upload", "POST", "api/license/config/s1", """{"appVersion":"1.0","characters":2,"accounts":1,"hash":"h","data":"d"}""",
        """{"id":7,"duplicate":false}""")]
    [InlineData("config.list", "GET", "api/license/config/s1", "",
        """[{"id":7,"serverId":"s1","deviceLabel":null,"thisDevice":true,"createdAt":"2026-01-02T03:04:05","size":9,"appVersion":"1.0","characters":2,"accounts":1}]""")]
    [InlineData("config.get", "GET", "api/license/config/s1/7", "",
        """{"info":{"id":7,"serverId":"s1","deviceLabel":"PC","thisDevice":false,"createdAt":"2026-01-02T03:04:05","size":9,"appVersion":"1.0","characters":2,"accounts":1},"data":"d"}""")]
    [InlineData("link.list", "GET", "api/license/links", "", """[{"id":3,"login":"b@x.vn","createdAt":"2026-01-02T03:04:05"}]""")]
    [InlineData("link.code", "POST", "api/license/links/code", "", """{"code":"AB12","expiresAt":"2026-01-02T03:04:05"}""")]
    [InlineData("link.join", "POST", "api/license/links", """{"code":"AB12"}""", """{"id":3,"login":"b@x.vn","createdAt":"2026-01-02T03:04:05"}""")]
    [InlineData("machine.upload", "PUT", "api/license/machine-report/s1", """{"appVersion":"1.0","items":[]}""",
        """{"id":5,"serverId":"s1","deviceLabel":"PC","thisDevice":true,"updatedAt":"2026-01-02T03:04:05","accounts":0,"appVersion":"1.0"}""")]
    [InlineData("promo.claim", "POST", "api/license/promo/claim", """{"server":"s1","character":"A"}""", """{"text":"ok","left":2}""")]
    [InlineData("feedback.replies", "GET", "api/license/feedback/replies", "",
        """[{"id":5,"message":"m","reply":"r","repliedAt":"2026-01-02T03:04:05","createdAt":"2026-01-02T03:04:05","unread":true,"thread":null,"fixedIn":"1.2.0"}]""")]
    [InlineData("feedback.reply", "POST", "api/license/feedback/5/reply", """{"text":"ok"}""", """{"author":"me","text":"ok","at":"2026-01-02T03:04:05"}""")]
    [InlineData("feedback.logRequests", "GET", "api/license/feedback/log-requests", "", """[{"id":5,"from":"2026-01-02T03:04:05","to":"2026-01-02T05:04:05"}]""")]
    [InlineData("feedback.seen", "POST", "api/license/feedback/replies/seen", "", null)]
    [InlineData("license.package", "GET", "api/license/package/s1", "", """{"serverId":"s1","version":"1.2.0","manifest":"m","dataKey":null}""")]
    public async Task HubCallSendsRouteAndBearerThenReadsReplyAndErrorCode(string call, string method, string path, string sent, string? reply)
    {
        // A null reply stands for a route that answers 204 with no body.
        using var hub = new TestHub(r => reply == null ? HubReply.Empty(204) : new HubReply(200, Encoding.UTF8.GetBytes(reply)));
        var (value, _, _) = await Call(call, hub.Url);

        var req = hub.Requests.Single();
        Assert.Equal((method, path, sent), (req.Method, req.Path, req.Text));
        Assert.Equal("Bearer " + Tk, req.Headers["Authorization"]);
        Assert.Equal(Hwid.Compute(), req.Headers["X-Hwid"]);
        if (reply == null) return;
        // Re-serialising the parsed value with the client's own options must give back the hub
        // JSON exactly. A field the DTO drops, renames or reorders, or a date written in another
        // form, fails here.
        Assert.Equal(reply, JsonSerializer.Serialize(value, SignedEnvelope.Json));

        // The same hub now refuses every call. The client must return a null value with the hub's
        // status and its JSON error code, not throw.
        hub.Handle = _ => HubReply.Error(409, "invalid_request", "Sai dữ liệu");
        Assert.Equal<(object?, int, string?)>((null, 409, "invalid_request"), await Call(call, hub.Url));
    }

    [Theory]
    [InlineData(502, "bad gateway", 502, "http_502")]   // lỗi không phải JSON → mã theo status
    [InlineData(200, "<html>", 0, "network")]            // 200 mà không đọc được
    [InlineData(0, null, 0, "network")]                  // không ai nghe
    public async Task UnreadableAnswerMapsToStatusCodeOrNetwork(int status, string? body, int wantStatus, string wantCode)
    {
        // The body is served as text/html so that it is never valid JSON. Status 0 points at an
        // address where nothing is listening.
        using var hub = new TestHub(r => new HubReply(status, Encoding.UTF8.GetBytes(body ?? ""), "text/html"));
        var r = await new AssistantClient(status == 0 ? TestHub.DeadUrl() : hub.Url).QuotaAsync(Tk);
        Assert.Equal((false, wantStatus, wantCode), (r.Ok, r.Status, r.Error!.Code));
    }

    [Theory]
    [InlineData(200)]
    [InlineData(404)]
    public async Task PackageFileGivesBytesOnlyOnSuccess(int status)
    {
        byte[] file = [1, 2, 3];
        using var hub = new TestHub(r => new HubReply(status, status == 200 ? file : [], "application/octet-stream"));
        // The server id holds a space to prove that path segments are escaped: "s 1" must arrive
        // as "s%201".
        var got = await new LicenseClient(hub.Url).GetPackageFileAsync("s 1", "1.2.0", "game.db.enc", Tk);

        // Single also proves that a 404 is asked for once and not retried.
        var req = hub.Requests.Single();   // 404 không thử lại
        Assert.Equal("api/license/package/s%201/1.2.0/game.db.enc", req.Path);
        Assert.Equal("Bearer " + Tk, req.Headers["Authorization"]);
        Assert.Equal(status == 200 ? file : null, got);
    }

    [Theory]
    [InlineData(204, null, null)]
    [InlineData(404, """{"code":"not_found","message":"Không thấy liên kết"}""", "Không thấy liên kết")]
    [InlineData(500, """{"code":"oops"}""", "HTTP 500")]
    public async Task LinkDeleteGivesNullOrHubMessage(int status, string? body, string? expected)
    {
        using var hub = new TestHub(r => new HubReply(status, body == null ? [] : Encoding.UTF8.GetBytes(body)));
        // DeleteAsync returns null on success and the hub's message on failure. When the error
        // body has a code but no message, it falls back to "HTTP <status>".
        Assert.Equal(expected, await new LinkClient(hub.Url).DeleteAsync(Tk, 7));
        var req = hub.Requests.Single();
        Assert.Equal(("DELETE", "api/license/links/7", "Bearer " + Tk), (req.Method, req.Path, req.Headers["Authorization"]));
    }

    /// <summary>
    /// Only session_revoked that carries SessionReusedMessage becomes session_reused. The same
    /// message under another code leaves the code unchanged.
    /// </summary>
    [Theory]
    [InlineData("session_revoked", ErrorCodes.SessionReusedMessage, "session_reused")]
    [InlineData("session_revoked", "Đăng nhập ở máy khác", "session_revoked")]
    [InlineData("session_expired", ErrorCodes.SessionReusedMessage, "session_expired")]
    public void CodeOfSplitsReusedSecretFromRevoked(string code, string message, string expected) =>
        Assert.Equal(expected, LicenseMessages.CodeOf(new ErrorResponse(code, message)));

    [Fact]
    public void MessagesShowUnknownCodeAndReasonFallsBackToError()
    {
        // An unknown code still shows the raw code in parentheses, so it can be looked up.
        // signed_out must give an empty text.
        Assert.Contains("(weird_code)", LicenseMessages.Error("weird_code"));
        Assert.Equal("", LicenseMessages.Error("signed_out"));
        Assert.NotEqual(LicenseMessages.Error("session_revoked"), LicenseMessages.Error("session_reused"));
        // Reason falls back to the Error text for codes it has no own wording for. For expired it
        // has its own text, without the raw code.
        Assert.Equal(LicenseMessages.Error("device_limit"), LicenseMessages.Reason("device_limit"));
        Assert.DoesNotContain("(expired)", LicenseMessages.Reason("expired"));
    }

    // ---- Log seal .ntr và gói .enc ----

    /// <summary>RSA OAEP-SHA256 của test qua BouncyCastle (RSA.Create() của Mono không có OAEP-SHA256).</summary>
    private sealed class BcRsa : RSA
    {
        /// <summary>
        /// The 1024-bit key keeps key generation fast. With OAEP-SHA256 it can carry at most 128 −
        /// 2·32 − 2 = 62 bytes per block, so whatever SealedLog wraps with RSA must fit in that.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _k;

        public BcRsa()
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            _k = g.GenerateKeyPair();
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => Oaep(true, data, padding);
        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => Oaep(false, data, padding);

        private byte[] Oaep(bool encrypt, byte[] data, RSAEncryptionPadding padding)
        {
            // Fails the test if the code under test asks for any padding other than OAEP-SHA256.
            Assert.Equal(RSAEncryptionPadding.OaepSHA256, padding);
            var e = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            e.Init(encrypt, encrypt ? _k.Public : _k.Private);
            return e.ProcessBlock(data, 0, data.Length);
        }

        /// <summary>
        /// Export and import throw, so SealedLog may only use Encrypt and Decrypt on the key it is
        /// given.
        /// </summary>
        public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new NotSupportedException();
        public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
    }

    [Fact]
    public void SealedLogReadsLinesBackAndSkipsCutLastFrame()
    {
        using var dir = new TempDir();
        using var rsa = new BcRsa();
        string[] lines = ["03:04:05 vào game", "03:04:06 farm bật", "03:04:07 văng"];
        SealedLog.WriteAll(dir["bot.ntr"], rsa, lines);
        var bytes = File.ReadAllBytes(dir["bot.ntr"]);

        Assert.Equal(lines, SealedLog.Read(new MemoryStream(bytes), rsa).ToArray());
        // Crash giữa lúc ghi dòng cuối: frame cụt bị bỏ
        Assert.Equal(lines.Take(2), SealedLog.Read(new MemoryStream(bytes, 0, bytes.Length - 5), rsa).ToArray());
    }

    [Fact]
    public void SealedLogWithChangedByteThrows()
    {
        using var dir = new TempDir();
        using var rsa = new BcRsa();
        SealedLog.WriteAll(dir["bot.ntr"], rsa, ["03:04:05 vào game"]);
        var bytes = File.ReadAllBytes(dir["bot.ntr"]);
        // The index follows the file layout: a 6-byte header whose last two bytes, at offset 4,
        // hold a UInt16 length; that many bytes; then 4 and 12 bytes of frame header. If the
        // length reads 128, the flipped byte is at 6 + 128 + 4 + 12 = 150. The index must change
        // if the format does.
        bytes[6 + BitConverter.ToUInt16(bytes, 4) + 4 + 12] ^= 1;   // byte đầu bản mã của frame đầu

        Assert.ThrowsAny<CryptographicException>(() => SealedLog.Read(new MemoryStream(bytes), rsa).ToList());
    }

    [Fact]
    public void PackageEncRoundTrips()
    {
        var key = PackageCrypto.NewKey();
        var plain = Encoding.UTF8.GetBytes("SQLite format 3 — game.db");
        var enc = PackageCrypto.Encrypt(plain, key);
        // The output buffer is sized from the encrypted bytes alone, before any key is used.
        var back = new byte[PackageCrypto.PlainLength(enc)];
        PackageCrypto.Decrypt(enc, key, back);
        Assert.Equal(plain, back);
    }

    /// <summary>
    /// The offsets assume a 64-byte plaintext, so offset 40 falls inside the ciphertext. A wrong
    /// magic must also surface as CryptographicException, not as another exception type.
    /// </summary>
    [Theory]
    [InlineData(0)]    // magic → không phải .enc
    [InlineData(5)]    // nonce
    [InlineData(20)]   // tag
    [InlineData(40)]   // bản mã
    [InlineData(-1)]   // key khác
    public void ChangedPackageEncIsRefused(int at)
    {
        var key = PackageCrypto.NewKey();
        var enc = PackageCrypto.Encrypt(new byte[64], key);
        if (at < 0) key = PackageCrypto.NewKey(); else enc[at] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => PackageCrypto.Decrypt(enc, key, new byte[64]));
    }

    // ---- Cửa sổ trợ lý (Xvfb) ----

    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Bubbles sit inside nested containers, so the search walks the whole control tree.
    /// </summary>
    private static IEnumerable<FormAssistant.Bubble> Bubbles(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => x is FormAssistant.Bubble b ? [b] : Bubbles(x));

    [Fact]
    public void AssistantDemoAnswersSampleQuestion()
    {
        Ui.Run(async () =>
        {
            using var f = FormAssistant.Demo();
            f.Show();
            await Ui.Until(() => Bubbles(f).Any(b => b.Text.StartsWith("Nhân vật HiệpKháchA đang bật Đánh theo key")));
            Assert.Contains("Sao nhân vật không đánh quái?", Bubbles(f).Select(b => b.Text));
            // The demo shows 2 of 50 questions used.
            Assert.Equal(AssistantStrings.Left(2, 50), F<Label>(f, "_quota").Text);
        });
    }

    [Fact]
    public void AssistantWithoutPlanShowsHubRefusalAndBlocksAsking()
    {
        const string refusal = "Gói của bạn chưa có Trợ lý AI — nâng gói để dùng";
        // The hub refuses every route, so the quota check the form makes on opening is what gets
        // refused.
        using var hub = new TestHub(r => HubReply.Error(403, "feature_locked", refusal));
        Ui.Run(async () =>
        {
            using var f = new FormAssistant(new FormAssistant.Options { Token = () => Tk, ApiUrl = hub.Url, Context = () => "", HandOff = _ => { } });
            f.Show();
            await Ui.Until(() => Bubbles(f).Any(b => b.Text == refusal));
            Assert.False(F<TextBox>(f, "_input").Enabled);
            Assert.False(F<UiButton>(f, "_send").Enabled);
        });
        // The form must have sent its bearer token on the quota request even though it was
        // refused.
        Assert.Equal("Bearer " + Tk, hub.Seen("api/license/assistant/quota").Single().Headers["Authorization"]);
    }
}
