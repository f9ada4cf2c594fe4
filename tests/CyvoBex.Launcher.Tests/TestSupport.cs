using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class TestSetup
{
    // xunit chạy bản sao (shadow copy) của assembly ở thư mục khác; Mono chỉ tìm libkernel32.so cạnh
    // assembly → chép sang đó trước mọi test (NoticeSeen, UiThemeSetting, FormLauncher)
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void CopyKernel32()
    {
        var at = Path.Combine(Path.GetDirectoryName(typeof(NoticeSeen).Assembly.Location)!, "libkernel32.so");
        var lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32.so");
        if (File.Exists(lib) && !File.Exists(at)) File.Copy(lib, at);
    }
}

/// <summary>
/// Một luồng giao diện chung cho mọi test tạo form, với message loop thật (Application.Run) như Launcher:
/// form của các test không rải trên nhiều luồng, continuation của await quay về luồng này.
/// </summary>
internal static class Ui
{
    private static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var t = new Thread(() =>
        {
            var c = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(c);
            ready.SetResult(c);
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return ready.Task.Result;
    });

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)) || done.Task.IsCompleted, "Hết giờ chờ giao diện");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Chờ điều kiện trên luồng giao diện mà không chặn message loop.</summary>
    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(10))
            Assert.True(DateTime.UtcNow < end, "Hết giờ chờ giao diện");
    }
}

/// <summary>Một yêu cầu hub loopback đã nhận.</summary>
internal sealed record HubRequest(string Method, string Path, string Query, WebHeaderCollection Headers, byte[] Body)
{
    public string Text => Encoding.UTF8.GetString(Body);
    public T? Json<T>() => JsonSerializer.Deserialize<T>(Body, SignedEnvelope.Json);
}

/// <summary>Câu trả lời của hub loopback.</summary>
internal sealed record HubReply(int Status, byte[] Body, string ContentType = "application/json", Dictionary<string, string>? Headers = null)
{
    public static HubReply Json(object body, int status = 200) => new(status, JsonSerializer.SerializeToUtf8Bytes(body, SignedEnvelope.Json));
    public static HubReply Error(int status, string code, string message = "") => Json(new ErrorResponse(code, message), status);
    public static HubReply Empty(int status) => new(status, []);
}

/// <summary>
/// Hub loopback trong test: HttpListener trên 127.0.0.1, mỗi yêu cầu gọi Handle và được ghi vào Requests.
/// </summary>
internal sealed class TestHub : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public Func<HubRequest, HubReply> Handle;
    public List<HubRequest> Requests { get; } = new();

    public TestHub(Func<HubRequest, HubReply> handle)
    {
        Handle = handle;
        Url = FreeUrl();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            using var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            var req = new HubRequest(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath.TrimStart('/'), ctx.Request.Url.Query.TrimStart('?'),
                (WebHeaderCollection)ctx.Request.Headers, ms.ToArray());
            lock (Requests) Requests.Add(req);
            HubReply reply;
            try { reply = Handle(req); }
            catch (Exception ex) { reply = new HubReply(500, Encoding.UTF8.GetBytes(ex.ToString()), "text/plain"); }
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            if (reply.Headers != null) foreach (var h in reply.Headers) ctx.Response.AddHeader(h.Key, h.Value);
            ctx.Response.ContentLength64 = reply.Body.Length;
            if (reply.Body.Length > 0) ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            ctx.Response.Close();
        }
        catch (Exception) { /* client đã đóng kết nối */ }
    }

    public HubRequest[] Seen(string path) { lock (Requests) return Requests.Where(r => r.Path == path).ToArray(); }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (Exception) { } }

    /// <summary>Địa chỉ loopback không ai nghe — "mất mạng".</summary>
    public static string DeadUrl() => FreeUrl();

    private static string FreeUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port + "/";
    }
}

/// <summary>Thư mục tạm, xoá khi Dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyvobex-test-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string this[string rel] => System.IO.Path.Combine(Path, rel);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
}

internal static class TestKeys
{
    /// <summary>Khoá P-256 của test (ECDsa.Create() không chạy dưới Mono).</summary>
    public static ECDsa NewKey()
    {
        // Bộ khởi tạo module của Launcher đăng ký ECDsa — chạy nó trước khi Create
        System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(typeof(SignedEnvelope).Module.ModuleHandle);
        var k = ECDsa.Create("ECDsa")!;
        k.GenerateKey(ECCurve.NamedCurves.nistP256);
        return k;
    }

    /// <summary>Phiên hub với token ký bằng key cho trước.</summary>
    public static SessionResponse Session(ECDsa key, string serverId = "s1", bool licensed = false, string secret = "secret-1") =>
        new(Guid.NewGuid(), secret, Token(key, serverId, licensed), licensed, licensed ? null : "expired", "Cơ bản", 3, false, null, null,
            CacheKey: Convert.ToBase64String(new byte[32]));

    public static string Token(ECDsa key, string serverId, bool licensed = false) =>
        SignedEnvelope.Sign(new LicenseClaims(Guid.NewGuid(), Guid.NewGuid(), serverId, licensed, "Cơ bản", DateTime.UtcNow,
            DateTime.UtcNow.AddHours(1), null, 1, []), "k1", key);
}
