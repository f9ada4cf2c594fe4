using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Cài / cập nhật bot qua BotUpdateFlow + Updater từ hub loopback phát bản ký bằng khoá của test,
/// khôi phục lần cài bị ngắt, tự cập nhật Launcher.</summary>
public class UpdateTests : IDisposable
{
    private readonly ECDsa _key = TestKeys.NewKey();
    private readonly TempDir _dir = new();
    private readonly Dictionary<string, Func<HubReply>> _served = new();
    private readonly TestHub _hub;

    public UpdateTests()
    {
        Updater.ResumeDelayMs = 0; // không chờ 2 s giữa các lần thử
        Directory.CreateDirectory(Bot);
        // Any path not in _served gets 404, which the blob-404 case relies on.
        _hub = new TestHub(r => _served.TryGetValue(r.Path, out var f) ? f() : HubReply.Empty(404));
    }

    public void Dispose() { _hub.Dispose(); _dir.Dispose(); _key.Dispose(); }

    private string Bot => _dir["bot"];
    private string In(string rel) => Path.Combine(Bot, rel);
    private Updater Up(string? url = null) => new(url ?? _hub.Url, Bot, new[] { _key });
    private Task Install(BotVersionInfo v, string? url = null) =>
        new BotUpdateFlow(Up(url), Bot).InstallAsync(v, null, () => { }, CancellationToken.None);

    private static byte[] Rand(int n) => RandomNumberGenerator.GetBytes(n);
    private static string Sha(byte[] b) => ReleaseSignature.Sha256Hex(new MemoryStream(b));

    private static byte[] Zip(IEnumerable<(string Path, byte[] Data)> files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (p, d) in files)
                using (var s = zip.CreateEntry(p).Open()) s.Write(d, 0, d.Length);
        return ms.ToArray();
    }

    /// <summary>Đóng gói như quy trình phát hành: bot.manifest + chữ ký nằm trong zip, bot.files ký riêng,
    /// chữ ký gói trên sha của zip; hub phát gói, danh sách file và từng file theo sha.</summary>
    private BotVersionInfo Publish(string version, params (string Path, byte[] Data)[] files)
    {
        using var stage = new TempDir();
        foreach (var (p, d) in files) { Directory.CreateDirectory(Path.GetDirectoryName(stage[p])!); File.WriteAllBytes(stage[p], d); }
        var manifest = Encoding.UTF8.GetBytes(ReleaseManifest.Build(stage.Path, version));
        File.WriteAllBytes(stage[ReleaseManifest.FileName], manifest);
        var sig = Encoding.ASCII.GetBytes(ReleaseManifest.Sign(manifest, _key));
        File.WriteAllBytes(stage[ReleaseManifest.SigName], sig);
        var list = Encoding.UTF8.GetBytes(ReleaseFiles.Build(stage.Path, version));

        // The manifest and its signature come first, then the files in the order given.
        // FailedInstallPutsBackThePreviousFiles relies on config.json being the last entry.
        var all = new[] { (ReleaseManifest.FileName, manifest), (ReleaseManifest.SigName, sig) }.Concat(files).ToArray();
        // Every file, including the manifest and signature, is served by its sha, so a delta can
        // fetch any of them. Identical content maps to one key.
        foreach (var (_, d) in all) _served["api/updates/blob/" + Sha(d)] = () => new HubReply(200, d, "application/octet-stream");
        var pkg = Zip(all);
        _served["api/updates/file/bot/" + version] = () => new HubReply(200, pkg, "application/zip");
        _served["api/updates/files/bot/" + version] = () => HubReply.Json(new FileList(Convert.ToBase64String(list), ReleaseFiles.Sign(list, _key)));
        var sha = Sha(pkg);
        return new BotVersionInfo(version, DateTime.UtcNow, "", pkg.Length, sha, ReleaseSignature.Sign("bot", version, sha, _key));
    }

    private sealed record FileList(string List, string Signature);

    private ReleaseManifest.Status Verified()
    {
        var s = ReleaseManifest.Verify(Bot, new[] { _key }, out var hold, out _);
        // Disposes what Verify hands back so nothing stays open on the bot folder after the check.
        hold.Dispose();
        return s;
    }

    /// <summary>
    /// Requests is filled from the hub's own thread, so it is read under its lock. Skip(from) keeps
    /// only requests made after the snapshot.
    /// </summary>
    private string[] Fetched(string prefix, int from) { lock (_hub.Requests) return _hub.Requests.Skip(from).Where(r => r.Path.StartsWith(prefix)).Select(r => r.Path).ToArray(); }

    [Fact]
    public async Task FullPackageInstallsIntoEmptyFolderAndIsCached()
    {
        var v = Publish("1.0.0", (Updater.BotExe, Rand(3000)), ("lib/a.dll", Rand(2000)));

        await Install(v);

        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        Assert.Single(_hub.Seen("api/updates/file/bot/1.0.0"));
        Assert.True(File.Exists(In("versions-cache/bot-1.0.0.zip")));
        Assert.False(Directory.Exists(In(".install")));
    }

    [Fact]
    public async Task DeltaFetchesOnlyChangedFilesAndKeepsTheRest()
    {
        byte[] exe = Rand(8000), b = Rand(8000), a2 = Rand(100);
        await Install(Publish("1.0.0", (Updater.BotExe, exe), ("a.dll", Rand(100)), ("lib/b.dll", b)));
        File.WriteAllText(In("notes.txt"), "của người dùng");
        var v2 = Publish("1.1.0", (Updater.BotExe, exe), ("a.dll", a2), ("lib/b.dll", b));
        int before = _hub.Requests.Count;

        await Install(v2);

        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        Assert.Equal(a2, File.ReadAllBytes(In("a.dll")));
        Assert.Empty(_hub.Seen("api/updates/file/bot/1.1.0"));
        // Only a.dll changed, but a new version also changes the manifest and its signature. The
        // exe and lib/b.dll keep their sha and must not be fetched.
        var changed = new[] { a2, File.ReadAllBytes(In(ReleaseManifest.FileName)), File.ReadAllBytes(In(ReleaseManifest.SigName)) }
            .Select(d => "api/updates/blob/" + Sha(d)).OrderBy(p => p);
        Assert.Equal(changed, Fetched("api/updates/blob/", before).OrderBy(p => p));
        Assert.True(File.Exists(In("notes.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CachedPackageIsReusedOnlyWhileItVerifies(bool corrupt)
    {
        var v = Publish("1.0.0", (Updater.BotExe, Rand(3000)), ("a.dll", Rand(500)));
        await Install(v);
        File.Delete(In("a.dll"));
        var cached = In("versions-cache/bot-1.0.0.zip");
        // Flipping one byte breaks the cached zip's sha. Without corruption the reinstall must
        // make no hub request at all.
        if (corrupt) { var z = File.ReadAllBytes(cached); z[z.Length / 4] ^= 0xFF; File.WriteAllBytes(cached, z); }
        int before = _hub.Requests.Count;

        await Install(v);

        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        Assert.Equal(corrupt, _hub.Requests.Count > before);
    }

    [Fact]
    public async Task StalledDownloadResumesWithRange()
    {
        var v = Publish("1.0.0", (Updater.BotExe, Rand(3000)), ("a.dll", Rand(3000)));
        var pkg = _served["api/updates/file/bot/1.0.0"]().Body;
        using var hub = new StallingHub("api/updates/file/bot/1.0.0", pkg);
        int idle = Updater.ReadIdleMs;
        // The timeout is static and restored in finally so later tests get the normal value back.
        Updater.ReadIdleMs = 1000; // im 1 s thay vì 30 s là coi như đứt
        try { await Install(v, hub.Url); }
        finally { Updater.ReadIdleMs = idle; }

        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        // The resume request must start exactly where the stall left off: half the package, the
        // same body.Length / 2 that was written.
        Assert.Equal(pkg.Length / 2, hub.Ranges.First());
    }

    [Fact]
    public async Task PackageSignedByAnotherKeyIsRefusedAndNothingInstalled()
    {
        var v = Publish("1.0.0", (Updater.BotExe, Rand(3000)), ("a.dll", Rand(2000)));
        using var other = TestKeys.NewKey();

        // Same version and sha, signed by another key: it must be refused before anything is
        // written, so the bot folder stays empty.
        var e = await Assert.ThrowsAsync<LauncherException>(() => Install(v with { Signature = ReleaseSignature.Sign("bot", v.Version, v.Sha256, other) }));

        Assert.Contains("sai chữ ký", e.Message);
        Assert.Equal(FixGuide.None, e.Fix);
        Assert.Empty(Directory.GetFileSystemEntries(Bot));
    }

    /// <summary>Phần chênh không dùng được thì cài cả gói (blob 404 từng ném ObjectDisposedException).</summary>
    [Theory]
    [InlineData("list-signature")]
    [InlineData("blob-404")]
    public async Task DeltaFallsBackToFullPackage(string fault)
    {
        byte[] exe = Rand(8000), a2 = Rand(100);
        await Install(Publish("1.0.0", (Updater.BotExe, exe), ("a.dll", Rand(100))));
        var v2 = Publish("1.1.0", (Updater.BotExe, exe), ("a.dll", a2));
        using var other = TestKeys.NewKey();
        var list = System.Text.Json.JsonSerializer.Deserialize<FileList>(_served["api/updates/files/bot/1.1.0"]().Body, SignedEnvelope.Json)!;
        // blob-404 makes the delta fail midway, after blobs were requested. list-signature fails
        // before any blob is fetched, which is what the last assertion checks.
        if (fault == "blob-404") _served.Remove("api/updates/blob/" + Sha(a2));
        else _served["api/updates/files/bot/1.1.0"] = () => HubReply.Json(list with { Signature = ReleaseFiles.Sign(Convert.FromBase64String(list.List), other) });
        int before = _hub.Requests.Count;

        await Install(v2);

        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        Assert.Equal(a2, File.ReadAllBytes(In("a.dll")));
        Assert.Single(_hub.Seen("api/updates/file/bot/1.1.0"));
        Assert.Equal(fault == "blob-404", Fetched("api/updates/blob/", before).Length > 0);
    }

    [Fact]
    public async Task FailedInstallPutsBackThePreviousFiles()
    {
        byte[] exe = Rand(8000), a1 = Rand(100);
        await Install(Publish("1.0.0", (Updater.BotExe, exe), ("a.dll", a1)));
        var man1 = File.ReadAllBytes(In(ReleaseManifest.FileName));
        // A directory where the last packaged file must go makes the install fail after earlier
        // files were replaced. This exercises the rollback and the FileLocked fix.
        Directory.CreateDirectory(In("config.json")); // đích của file cuối gói là thư mục → cài hỏng giữa chừng
        var v2 = Publish("1.1.0", (Updater.BotExe, exe), ("a.dll", Rand(100)), ("config.json", Rand(10)));

        var e = await Assert.ThrowsAsync<LauncherException>(() => Install(v2));

        Assert.Equal(FixGuide.FileLocked, e.Fix);
        Assert.StartsWith(LauncherStrings.InstallFailed(""), e.Message);
        Assert.Equal(a1, File.ReadAllBytes(In("a.dll")));
        Assert.Equal(man1, File.ReadAllBytes(In(ReleaseManifest.FileName)));
        Assert.Equal(ReleaseManifest.Status.Ok, Verified());
        Assert.False(Directory.Exists(In(".install")));
    }

    /// <summary>Ảnh đĩa của lần cài bị tắt ngang, như Installer để lại: nhật ký + bản cũ trong .install/&lt;số dòng&gt;.</summary>
    [Fact]
    public void RecoverAndCleanupRollsBackAnInterruptedInstall()
    {
        Directory.CreateDirectory(In(".install"));
        File.WriteAllText(In("a.dll"), "mới a"); File.WriteAllText(In(".install/0"), "cũ a"); // đã thay
        File.WriteAllText(In("b.dll"), "cũ b");                                                // ngắt trước khi dời
        File.WriteAllText(In("n.dll"), "mới n");                                               // file mới
        Directory.CreateDirectory(In("c.dll")); File.WriteAllText(In(".install/3"), "cũ c");    // đích bị chặn
        // Each line index matches the backup name under .install. There is no .install/1, so b.dll
        // keeps its current content, and the new n.dll is removed. The bare trailing "R" is a
        // cut-off last line.
        File.WriteAllText(In(".install/journal.txt"), "R a.dll\nR b.dll\nN n.dll\nR c.dll\nR");

        Assert.Equal(1, Installer.RecoverAndCleanup(Bot));

        Assert.Equal("cũ a", File.ReadAllText(In("a.dll")));
        Assert.Equal("cũ b", File.ReadAllText(In("b.dll")));
        Assert.False(File.Exists(In("n.dll")));
        Assert.False(Directory.Exists(In(".install")));
    }

    [Theory]
    [InlineData("ok", "Ok")]
    [InlineData("no-staged", "Gone")]
    [InlineData("sha-mismatch", "Gone")]
    [InlineData("old-blocked", "Busy")]
    public async Task StagedLauncherReplacesTheRunningExe(string @case, string want)
    {
        var exe = Rand(500);
        var pkg = Zip([("CyvoBex.Launcher.exe", exe)]);
        var sha = Sha(pkg);
        _served["api/updates/file/launcher/9.0.0"] = () => new HubReply(200, pkg, "application/zip");
        var rel = new ReleaseInfo("launcher", "9.0.0", pkg.Length, sha, ReleaseSignature.Sign("launcher", "9.0.0", sha, _key), "/api/updates/file/launcher/9.0.0", "");

        Assert.True(await Up().StageLauncherUpdateAsync(rel, CancellationToken.None));

        var marker = In(Updater.LauncherPathFile);
        Assert.Equal(Environment.ProcessPath ?? "", File.ReadAllText(marker));
        // exe đang chạy là một file tạm ngoài thư mục cài
        Directory.CreateDirectory(_dir["app"]);
        var running = _dir["app/CyvoBex.Launcher.exe"];
        File.WriteAllText(running, "bản cũ");
        // Points the marker at a throwaway exe so Apply replaces that file and never the running
        // test host.
        File.WriteAllText(marker, running);
        var staged = In(Updater.NewLauncher);
        if (@case == "no-staged") File.Delete(staged);
        // One extra byte changes the staged file's sha, so it must be rejected as Gone.
        if (@case == "sha-mismatch") File.AppendAllText(staged, "x");
        // A non-empty directory at the ".old" path blocks moving the old exe aside, giving Busy.
        if (@case == "old-blocked") Directory.CreateDirectory(running + ".old/x");
        string? restarted = null;

        // đường dẫn chưa chuẩn hoá: restart phải nhận đường dẫn tuyệt đối đã chuẩn hoá
        Assert.Equal(want, SelfUpdate.Apply(Bot, Path.Combine(_dir["app"], "..", "app", "CyvoBex.Launcher.exe"), p => restarted = p).ToString());

        Assert.Equal(want == "Ok" ? exe : Encoding.UTF8.GetBytes("bản cũ"), File.ReadAllBytes(running));
        Assert.Equal(want == "Ok" ? running : null, restarted);
        // The staged file survives only in the Busy case, to be retried later.
        Assert.Equal(want == "Busy", File.Exists(staged));
    }

    /// <summary>Hub loopback dựng tay cho điều TestHub không làm được — mạng im giữa thân trả lời:
    /// lần tải gói đầu báo đủ Content-Length, gửi nửa gói rồi im; lần có Range trả 206 phần còn lại.</summary>
    private sealed class StallingHub : IDisposable
    {
        private readonly TcpListener _l = new(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _held = new();
        public List<int> Ranges { get; } = new();
        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_l.LocalEndpoint).Port + "/";

        public StallingHub(string path, byte[] pkg) { _l.Start(); _ = Task.Run(() => Loop(path, pkg)); }

        private async Task Loop(string path, byte[] pkg)
        {
            while (true)
            {
                TcpClient c;
                // Stop in Dispose makes the pending accept throw, which is the only way this loop
                // ends.
                try { c = await _l.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                var s = c.GetStream();
                var head = "";
                // Reads the request head one byte at a time until the blank line, so nothing past
                // the header is consumed. A closed stream (-1) ends the loop early with a partial
                // head.
                for (int b; !head.EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0;) head += (char)b;
                var range = Regex.Match(head, @"Range: bytes=(\d+)-", RegexOptions.IgnoreCase);
                int from = range.Success ? int.Parse(range.Groups[1].Value) : 0;
                if (range.Success) lock (Ranges) Ranges.Add(from);
                var status = !head.StartsWith("GET /" + path + " ") ? "404 Not Found" : range.Success ? "206 Partial Content" : "200 OK";
                // Error replies carry an empty body. Otherwise the body starts at the requested
                // offset, or at 0 when there is no Range.
                var body = status[0] == '4' ? [] : pkg.Skip(from).ToArray();
                var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/zip\r\nContent-Length: {body.Length}\r\n" +
                    (range.Success ? $"Content-Range: bytes {from}-{pkg.Length - 1}/{pkg.Length}\r\n" : "") + "Connection: close\r\n\r\n");
                s.Write(reply, 0, reply.Length);
                // The first full GET announces the whole Content-Length but sends only half and
                // keeps the socket open in _held. The client sees silence rather than end of
                // stream, so only the read-idle timeout can break it. Held sockets close only in
                // Dispose.
                if (status[0] == '2' && !range.Success) { s.Write(body, 0, body.Length / 2); lock (_held) _held.Add(c); continue; } // nửa gói rồi im
                s.Write(body, 0, body.Length);
                c.Dispose();
            }
        }

        public void Dispose() { _l.Stop(); lock (_held) foreach (var c in _held) c.Dispose(); }
    }
}
