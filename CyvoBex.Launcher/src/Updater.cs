/*
 * Finds the newest bot or launcher release through a release API and turns it into a verified
 * temporary zip, then installs or stages it. LatestAsync yields the ReleaseInfo. DownloadAsync
 * fetches the whole package with resumable range requests, and DeltaAsync builds a zip from only
 * the changed files; both return an open stream positioned at 0 that the caller must dispose.
 * Install extracts into the install directory and deletes files not in the manifest, while
 * StageLauncherUpdateAsync writes the new launcher beside the current one. One HttpClient, the
 * install directory, the release keys and the static tunables are shared by all calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using CyvoBex.Licensing;

/// <summary>
/// Kiểm tra & tải bản cập nhật mới nhất của bot và launcher.
/// </summary>
internal sealed class Updater
{
    /// <summary>
    /// All four names are file names resolved against the install directory.
    /// </summary>
    public const string BotExe = "CyvoBex1.0.exe";
    public const string NewLauncher = "CyvoBex.Launcher.new.exe";
    public const string LauncherPathFile = "launcher.path";
    /// <summary>
    /// Sidecar file holding the hex SHA-256 of the staged launcher, computed from the bytes
    /// actually written.
    /// </summary>
    public const string NewLauncherSha = "CyvoBex.Launcher.new.exe.sha256";
    readonly HttpClient _http;
    readonly string _dir;
    readonly IReadOnlyList<ECDsa> _keys;

    public Updater(string apiUrl, string installDir, IReadOnlyList<ECDsa> releaseKeys)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
        _dir = installDir;
        _keys = releaseKeys;
    }

    public string BotPath => Path.Combine(_dir, BotExe);

    public Version? InstalledVersion()
    {
        // Returns null when the exe is absent or its FileVersion is missing or not a dotted
        // number.
        if (!File.Exists(BotPath)) return null;
        return Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(BotPath).FileVersion, out var v) ? v : null;
    }

    /// <summary>Danh sách mọi server: `tlbb-thanlong` mặc định luôn có, cộng thêm các server hợp lệ
    /// từ <see cref="KnownServers"/>.</summary>
    public static Func<IEnumerable<string>> KnownServers = () => Array.Empty<string>();
    /// <summary>
    /// Lazy sequence: the default id comes first, then entries from KnownServers that pass
    /// ServerIds.IsValid, deduplicated ordinally; the default is pre-seeded so a repeat of it is
    /// dropped, and a null result from the delegate counts as empty.
    /// </summary>
    public static IEnumerable<string> AllServers()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { BotInstance.DefaultServerId };
        yield return BotInstance.DefaultServerId;
        foreach (var s in KnownServers() ?? Array.Empty<string>())
            if (ServerIds.IsValid(s) && seen.Add(s)) yield return s;
    }

    /// <summary>Bot đang chạy ở BẤT KỲ server nào.</summary>
    public static bool BotRunning()
    {
        // Stops at the first server whose mutex exists.
        foreach (var server in AllServers()) if (BotRunning(server)) return true;
        return false;
    }

    /// <summary>Bot đang chạy của một server cụ thể.</summary>
    public static bool BotRunning(string serverId)
    {
        try
        {
            // Only probes for existence; the handle is closed at once and the mutex is never
            // acquired.
            using var _ = Mutex.OpenExisting(BotInstance.Mutex(serverId));
            return true;  // Mutex tồn tại = bot đánh dấu phiên của server này đang sống
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return true; }  // tồn tại nhưng bị từ chối → coi như đang chạy
    }

    /// <param name="kind">"bot" hoặc "launcher".</param>
    public async Task<(ReleaseInfo? info, bool transient)> LatestAsync(string kind, CancellationToken ct)
    {
        try
        {
            using var r = await _http.GetAsync("api/updates/latest?kind=" + kind, ct);
            // 204 means no release for this kind, which is a definite answer, so transient is
            // false.
            if (r.StatusCode == System.Net.HttpStatusCode.NoContent) return (null, false);
            // Any other failing status, network error or timeout is reported as transient;
            // malformed JSON is not caught here and propagates.
            if (!r.IsSuccessStatusCode) return (null, true);
            return (await r.Content.ReadFromJsonAsync<ReleaseInfo>(SignedEnvelope.Json, ct), false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return (null, true); }
    }

    /// <summary>Tải gói về file tạm, tải tiếp phần còn thiếu khi lỗi mạng giữa chừng, rồi kiểm sha + chữ ký.</summary>
    /// <param name="progress">(đã tải byte, ước tính tổng byte).</param>
    /// <param name="allowDowngrade">cho phép cài bản cũ hơn bản đang cài.</param>
    public async Task<FileStream> DownloadAsync(ReleaseInfo rel, string kind, Version? current,
        IProgress<(long done, long total)>? progress, CancellationToken ct, bool allowDowngrade = false)
    {
        // An unparsable version counts as a downgrade, so it is refused unless allowDowngrade is
        // set.
        if (!allowDowngrade && Downgrade(rel.Version, current))
            throw new LauncherException($"Bản {rel.Version} cũ hơn bản đang cài — không hạ cấp", false, FixGuide.None);
        // The GUID makes the name unique, and CreateNew fails rather than reuse an existing file.
        var tmp = Path.Combine(Path.GetTempPath(), $"cyvobex-{kind}-{Guid.NewGuid():N}.zip");
        FileStream? dst = null;
        try
        {
            // FileShare.Delete lets the temp file be deleted while this stream still holds it
            // open.
            dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete, 81920, useAsync: true);
            // total starts as the advertised size and is replaced by Content-Length only on a
            // fresh, non-resumed response.
            long done = 0, total = rel.Size;
            int attempt = 0;
            while (true)
            {
                try
                {
                    // A new linked source each attempt acts as an idle timer: CancelAfter is
                    // re-armed after every read, so it fires only when no data arrives for
                    // ReadIdleMs, not after a fixed total time.
                    using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    using var req = new HttpRequestMessage(HttpMethod.Get, rel.Url.TrimStart('/'));
                    // Resumes with an open-ended range "bytes=done-".
                    if (done > 0) req.Headers.Range = new RangeHeaderValue(done, null);
                    timer.CancelAfter(ReadIdleMs);
                    using var r = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false);
                    if (!r.IsSuccessStatusCode) throw new LauncherException($"Tải bản {rel.Version} thất bại ({(int)r.StatusCode})", false, FixGuide.None);
                    // A server that ignores the range replies 200 with the whole body, so the file
                    // is truncated and restarted; appending would duplicate the prefix already
                    // written.
                    if (done > 0 && r.StatusCode != System.Net.HttpStatusCode.PartialContent) { dst.SetLength(0); done = 0; }
                    // On a 206 the Content-Length covers only the remaining part, so it is never
                    // used as the total.
                    if (done == 0) total = r.Content.Headers.ContentLength ?? rel.Size;
                    using var src = await r.Content.ReadAsStreamAsync(timer.Token).ConfigureAwait(false);
                    var buf = new byte[81920];
                    var tick = System.Diagnostics.Stopwatch.StartNew();
                    timer.CancelAfter(ReadIdleMs);
                    while (true)
                    {
                        int n = await src.ReadAsync(buf, timer.Token).ConfigureAwait(false);
                        if (n <= 0) break;
                        timer.CancelAfter(ReadIdleMs);
                        // Writes use ct rather than the idle timer, so only network reads are
                        // subject to the idle limit.
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        // Progress is throttled to at most one report per 100 ms, with a final
                        // report after the body ends.
                        if (tick.ElapsedMilliseconds >= 100) { progress?.Report((done, total)); tick.Restart(); }
                    }
                    progress?.Report((done, total));
                    // A body that ends short without an error is resumed after a delay; once
                    // retries are used up, the short file goes on to the hash check below.
                    if (done >= total || attempt >= ResumeTries) break;
                    await Task.Delay(ResumeDelayMs, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (attempt < ResumeTries && !ct.IsCancellationRequested &&
                                          (e is OperationCanceledException or HttpRequestException or HttpIOException
                                           || (e is IOException && e.InnerException is System.Net.Sockets.SocketException)))
                {
                    // Retryable errors include an idle-timer expiry, which surfaces as
                    // OperationCanceledException while ct itself is not cancelled. With
                    // ResumeTries 5, attempts 0 through 5 run, and a failure on attempt 5 escapes
                    // to the outer catch.
                    await Task.Delay(ResumeDelayMs, ct).ConfigureAwait(false);
                }
                attempt++;
            }
            await dst.FlushAsync(ct).ConfigureAwait(false);
            dst.Position = 0;
            // The whole file is hashed from the start after flushing, then checked against
            // rel.Sha256 and the release signature for this kind.
            var sha = ReleaseSignature.Sha256Hex(dst);
            if (!Valid(kind, rel, sha, _keys))
                throw new LauncherException("Bản tải về không hợp lệ (sai chữ ký) — thử lại sau", false, FixGuide.None);
            // Rewound again because hashing left the position at the end.
            dst.Position = 0;
            return dst;
        }
        catch (Exception e)
        {
            // Every failure closes and deletes the temp file; LauncherException and caller
            // cancellation pass through, an idle timeout after the last retry maps to the network
            // guide, and disk or access errors map to the disk guide.
            dst?.Dispose();
            TryDelete(tmp);
            if (e is LauncherException || ct.IsCancellationRequested) throw;
            if (e is OperationCanceledException or HttpRequestException or HttpIOException)
                throw new LauncherException(LauncherStrings.DownloadNetwork(rel.Version), false, FixGuide.Network);
            if (e is IOException or UnauthorizedAccessException)
                throw new LauncherException(LauncherStrings.DownloadDisk(rel.Version, e.Message), false, FixGuide.Disk);
            throw;
        }
    }

    /// <summary>Cập nhật theo file: giải danh sách file đã ký, tải riêng các file khác với bản đang cài, đắp thành
    /// 1 zip tạm. Mọi lỗi có thể kỳ vọng → null (launcher tải cả gói).</summary>
    public async Task<FileStream?> DeltaAsync(ReleaseInfo rel, IProgress<(long done, long total)>? progress,
                                              CancellationToken ct)
    {
        string? tmp = null;
        FileStream? dst = null;
        try
        {
            // The version is escaped because it becomes a path segment.
            using var list = await _http.GetAsync($"api/updates/files/bot/{Uri.EscapeDataString(rel.Version)}", ct).ConfigureAwait(false);
            if (!list.IsSuccessStatusCode)
            {
                LicenseLog.Write("launcher", $"cập nhật theo file: bản {rel.Version} chưa có danh sách ({(int)list.StatusCode}) → tải cả gói");
                return null;
            }
            var read = await list.Content.ReadFromJsonAsync<FileListDto>(SignedEnvelope.Json, ct).ConfigureAwait(false);
            if (read is null || string.IsNullOrEmpty(read.List)) return null;
            // Bad base64 throws FormatException, which the filtered catch turns into null.
            var blob = Convert.FromBase64String(read.List);
            // Parse validates the blob against its signature, the expected version and the keys,
            // and returns null with a reason in fail.
            var files = ReleaseFiles.Parse(blob, read.Signature, rel.Version, _keys, out var fail);
            if (files is null)
            {
                LicenseLog.Write("launcher", $"cập nhật theo file: {fail} → tải cả gói");
                return null;
            }
            // Comparing against the installed files runs off the calling thread.
            var missing = await Task.Run(() => ReleaseFiles.Missing(_dir, files), ct).ConfigureAwait(false);
            long todo = 0;
            foreach (var e in missing) todo += e.Size;
            // Example: with a 100 MB package, 70 MB of changed files exceeds 0.6 × 100 = 60 MB, so
            // the whole package is fetched; a zero size skips this check.
            if (rel.Size > 0 && todo > rel.Size * DeltaMaxRatio)
            {
                LicenseLog.Write("launcher", $"cập nhật theo file: cần {missing.Count} file / {todo / 1024} KB (gần bằng cả gói) → tải cả gói");
                return null;
            }
            LicenseLog.Write("launcher",
                $"cập nhật theo file {rel.Version}: {missing.Count}/{files.Count} file khác, {todo / 1024} KB");

            tmp = Path.Combine(Path.GetTempPath(), $"cyvobex-bot-delta-{Guid.NewGuid():N}.zip");
            dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete);
            long done = 0;
            bool gone = false;
            // leaveOpen keeps dst usable after the archive is disposed, and disposal is what
            // writes the zip's central directory into dst.
            using (var zip = new ZipArchive(dst, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var e in missing)
                {
                    var bytes = await BlobAsync(e, ct).ConfigureAwait(false);
                    if (bytes is null)
                    {
                        LicenseLog.Write("launcher", $"cập nhật theo file: không tải được {e.Path} → tải cả gói");
                        gone = true;
                        break;
                    }
                    // Entries are stored uncompressed under the path from the signed list.
                    var z = zip.CreateEntry(e.Path, CompressionLevel.NoCompression);
                    using (var zs = z.Open()) await zs.WriteAsync(bytes, ct).ConfigureAwait(false);
                    done += bytes.Length;
                    progress?.Report((done, todo));
                }
            if (gone)
            {
                // Returning null leaves the try without reaching the catch, so the partial temp zip
                // is removed here, once the archive has been left.
                dst.Dispose(); dst = null; TryDelete(tmp);
                return null;
            }
            // Runs only after the using block has finished the archive.
            await dst.FlushAsync(ct).ConfigureAwait(false);
            dst.Position = 0;
            return dst;
        }
        catch (Exception e) when (!ct.IsCancellationRequested &&
                                  e is HttpRequestException or HttpIOException or OperationCanceledException
                                       or IOException or UnauthorizedAccessException or FormatException
                                       or JsonException or NotSupportedException)
        {
            // Expected failures, including JSON, base64 and NotSupportedException, are logged and
            // cleaned up, then degrade to null; caller cancellation falls through to the bare
            // catch and is rethrown.
            LicenseLog.Write("launcher", $"cập nhật theo file lỗi: {e.Message} → tải cả gói");
            dst?.Dispose();
            if (tmp != null) TryDelete(tmp);
            return null;
        }
        catch
        {
            // Hủy hoặc lỗi khác: vẫn đóng và xoá zip tạm dở dang.
            dst?.Dispose();
            if (tmp != null) TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// Per-read idle limit for DownloadAsync; BlobAsync uses at least 60 s as a whole-request limit
    /// instead.
    /// </summary>
    internal static int ReadIdleMs = 30000;
    /// <summary>
    /// Retries beyond the first attempt, so the total is ResumeTries + 1.
    /// </summary>
    internal static int ResumeTries = 5;
    internal static int ResumeDelayMs = 2000;

    // Phần cần tải vượt tỉ lệ này của cả gói thì tải cả gói.
    internal static double DeltaMaxRatio = 0.6;

    // Số lần thử tải mỗi file.
    internal static int BlobTries = 3;

    /// <summary>
    /// List carries the base64-encoded signed file list, and Signature is checked against the
    /// decoded bytes.
    /// </summary>
    sealed record FileListDto(string List, string Signature);

    /// <summary>
    /// Fetches a file by its content hash and accepts it only when both length and hex SHA-256
    /// (case-insensitive) match the entry. Mismatches and network errors are retried up to
    /// BlobTries attempts in total, with a delay between attempts but not after the last; null
    /// means every attempt failed.
    /// </summary>
    async Task<byte[]?> BlobAsync(ReleaseFiles.Entry e, CancellationToken ct)
    {
        for (int attempt = 0; attempt < BlobTries; attempt++)
        {
            try
            {
                using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timer.CancelAfter(Math.Max(ReadIdleMs, 60000));
                var b = await _http.GetByteArrayAsync("api/updates/blob/" + e.Sha256, timer.Token).ConfigureAwait(false);
                if (b.Length == e.Size && string.Equals(Convert.ToHexString(SHA256.HashData(b)), e.Sha256,
                        StringComparison.OrdinalIgnoreCase)) return b;
                LicenseLog.Write("launcher", $"cập nhật theo file: {e.Path} tải về sai sha / cỡ");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested &&
                                       ex is HttpRequestException or HttpIOException or OperationCanceledException) { }
            if (attempt + 1 < BlobTries) await Task.Delay(ResumeDelayMs, ct).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>
    /// Extraction is delegated to Installer, after which each file reported by
    /// ReleaseManifest.Unlisted is deleted; a file that cannot be deleted is skipped silently.
    /// </summary>
    public void Install(Stream zip)
    {
        Installer.Install(zip, _dir);
        foreach (var stray in ReleaseManifest.Unlisted(_dir))
        {
            try { File.Delete(Path.Combine(_dir, stray)); LicenseLog.Write("launcher", $"xoá dll không thuộc bản cài: {stray}"); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Kiểm chữ ký một file tải về.</summary>
    public bool Verify(string kind, ReleaseInfo rel, string sha)
        => Valid(kind, rel, sha, _keys);

    /// <summary>Tải gói launcher và giải nén CyvoBex.Launcher.exe mới thành CyvoBex.Launcher.new.exe
    /// trong thư mục cài, kèm sha của nó và đường dẫn launcher đang chạy.</summary>
    public async Task<bool> StageLauncherUpdateAsync(ReleaseInfo rel, CancellationToken ct)
    {
        // The running assembly's version is passed as the current version, so an older launcher
        // release is refused; no progress is reported.
        var zip = await DownloadAsync(rel, "launcher", typeof(Updater).Assembly.GetName().Version, null, ct);
        // The stream's Name is the temp file path, kept so the finally block can delete it after
        // disposal.
        var path = zip.Name;
        try
        {
            using var a = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
            var e = a.GetEntry("CyvoBex.Launcher.exe");
            if (e is null) return false;  // gói không chứa launcher
            Directory.CreateDirectory(_dir);
            string newSha;
            // FileMode.Create overwrites any launcher staged earlier.
            using (var s = e.Open())
            using (var d = new FileStream(Path.Combine(_dir, NewLauncher), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                await s.CopyToAsync(d, ct);
                await d.FlushAsync(ct);
                d.Position = 0;
                // Hashed from the written file after flushing and rewinding, so the sidecar
                // matches what is on disk.
                newSha = ReleaseSignature.Sha256Hex(d);
            }
            File.WriteAllText(Path.Combine(_dir, NewLauncherSha), newSha);
            // Records the running launcher's path, or an empty string when the process path is
            // unknown.
            File.WriteAllText(Path.Combine(_dir, LauncherPathFile), Environment.ProcessPath ?? "");
            return true;
        }
        finally { zip.Dispose(); TryDelete(path); }
    }

    /// <summary>
    /// Swallows I/O and access errors so cleanup never replaces the exception being handled.
    /// </summary>
    static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// Started through the shell, with the install directory as the working directory.
    /// </summary>
    public void LaunchBot() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BotPath)
    {
        UseShellExecute = true,
        WorkingDirectory = _dir
    });

    /// <summary>
    /// An unparsable candidate is never newer, and a null current makes any parsable candidate
    /// newer: "1.2.0" against 1.1.5 is true.
    /// </summary>
    public static bool Newer(string candidate, Version? current)
        => Version.TryParse(candidate, out var v) && (current is null || v > current);

    // Bản không đọc được hoặc cũ hơn bản đang cài tính là hạ cấp.
    public static bool Downgrade(string candidate, Version? current)
        => !Version.TryParse(candidate, out var v) || (current is not null && v < current);

    // Chỉ nhận khi sha khớp và chữ ký phát hành hợp lệ cho đúng loại gói.
    public static bool Valid(string kind, ReleaseInfo rel, string sha, IEnumerable<ECDsa> keys)
        => string.Equals(sha, rel.Sha256, StringComparison.OrdinalIgnoreCase)
        && ReleaseSignature.Verify(kind, rel.Version, sha, rel.Signature, keys);
}
