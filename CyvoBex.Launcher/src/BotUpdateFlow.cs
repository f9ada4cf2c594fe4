using CyvoBex.Licensing;

/// <summary>Lấy bộ cài bot (từ cache, bản vá chênh lệch hoặc tải trọn) rồi cài vào thư mục.</summary>
internal sealed class BotUpdateFlow(Updater up, string installDir)
{
    /// <summary>Số bộ cài giữ lại trong cache: <b>2 bản dùng gần nhất</b>, để cài lại
    /// không phải kéo lại cả bộ.</summary>
    public const int CacheKeep = 2;

    /// <summary>
    /// Must stay below BotProcess.WaitFresh (15 min), or wait flags expire during a long download.
    /// </summary>
    public const int WatchdogTouchMs = 60000;

    private readonly Updater _up = up;
    private readonly string _dir = installDir;
    private readonly string _cacheDir = Path.Combine(installDir, "versions-cache");
    /// <summary>
    /// Written by the install continuation and read through Installing from other threads.
    /// </summary>
    private volatile bool _installing;
    public bool Installing => _installing;

    /// <summary>Phiên bản máy chủ trả về thành <see cref="ReleaseInfo"/> để Updater.Install dùng.</summary>
    public static ReleaseInfo Release(BotVersionInfo v) => new("bot", v.Version, v.Size, v.Sha256 ?? "", v.Signature ?? "",
        "/api/updates/file/bot/" + Uri.EscapeDataString(v.Version), v.Notes);

    /// <remarks><c>installed</c> đọc trước khi cài để báo đúng bản cũ.
    /// Mọi chỗ đụng đĩa chạy qua <see cref="Task.Run(Action)"/> để không khóa UI thread.</remarks>
    public async Task InstallAsync(BotVersionInfo target, IProgress<(long Done, long Total)>? progress, Action installingStarted, CancellationToken ct)
    {
        var installed = _up.InstalledVersion(); // đọc trước khi cài, kẻo đọc ra bản vừa thay
        var rel = Release(target);

        // Giữ cờ chờ của tiến trình canh còn mới trong lúc tải, kẻo nó coi là đã hết hạn.
        var keep = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited. It stops when keep is cancelled in the finally below.
        _ = KeepWatchdogWaiting(keep.Token);
        try
        {
            // thử cache trước, không có mới tải
            FileStream? zip = null;
            string? temp = null; // file tạm, xóa sau khi cài
            try
            {
                // ct only stops the task from starting. FromCache itself cannot be cancelled.
                zip = await Task.Run(() => FromCache(rel), ct); // đĩa thôi, kẻo khóa UI thread
                if (zip == null)
                {
                    // Nhờ server phát phần chênh giữa máy này với bản mới thay vì kéo trọn
                    // — lỗi hoặc không có phần chênh → null ⇒ kéo trọn như cũ.
                    zip = await _up.DeltaAsync(rel, progress, ct);
                    if (zip != null)
                    {
                        // A delta package is always temporary and is never cached.
                        temp = zip.Name;
                    }
                }
                if (zip == null)
                {
                    zip = await _up.DownloadAsync(rel, "bot", installed, progress, ct, true);
                    // If moving into the cache fails, temp keeps the path and the finally deletes
                    // the file.
                    var tmp = zip.Name;
                    // Verify đã chắc bộ cài nên cache giữ đúng file đó — không phải tải lại lần nữa
                    temp = await Task.Run(() => ToCache(tmp, rel.Version), ct) ? null : tmp;
                }

                // Bot đang chạy thì không ghi đè file được — báo để người dùng đóng bot.
                if (Updater.BotRunning())
                {
                    // Checked after fetching, so a retry after closing the bot finds the package
                    // in the cache.
                    throw new LauncherException("Bot đang chạy — đóng bot rồi bấm lại ô để cài bản mới", needsAction: true, FixGuide.BotRunning);
                }

                installingStarted?.Invoke(); // → label "đang cài đặt…" trên UI thread
                // Installing covers only the Install call, not the download.
                _installing = true;
                try
                {
                    // No token is passed: an install that has started is not cancelled.
                    await Task.Run(() => _up.Install(zip));
                }
                catch (InstallBrokenException e)
                {
                    throw new LauncherException(e.Message, needsAction: false, FixGuide.FileLocked);
                }
                catch (IOException e)
                {
                    throw new LauncherException(LauncherStrings.InstallFailed(e.Message), needsAction: false, FixGuide.FileLocked);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new LauncherException(LauncherStrings.InstallFailed(e.Message), needsAction: false, FixGuide.FileLocked);
                }
                finally { _installing = false; }
            }
            finally
            {
                keep.Cancel(); // thành công, thất bại, lẫn hủy đều dừng canh
                // Close our handle before deleting temp so our own stream does not block the
                // delete.
                zip?.Dispose();
                if (temp != null)
                {
                    try { File.Delete(temp); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        finally { keep.Dispose(); }
    }

    /// <summary>
    /// The version string is used as given, so "1.8" and "1.8.0" get separate cache files.
    /// </summary>
    private string CachePath(string version) => Path.Combine(_cacheDir, "bot-" + version + ".zip");

    /// <summary>Bộ cài đã cache của đúng bản này, verify lại rồi mới nhận: máy bị
    /// virus sửa hoặc hỏng đĩa thì cache cũng là rác, không tin mãi.</summary>
    private FileStream? FromCache(ReleaseInfo rel)
    {
        var path = CachePath(rel.Version);
        if (!File.Exists(path))
        {
            return null;
        }
        FileStream? zip = null;
        try
        {
            // Touched on use, so trimming by write time keeps the most recently used packages, not
            // the most recently downloaded.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            // FileShare.Delete: bên khác vẫn xóa được file này trong lúc nó đang mở.
            zip = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete);
            if (_up.Verify("bot", rel, ReleaseSignature.Sha256Hex(zip)))
            {
                // Hashing read to the end, so rewind before the installer reads it.
                zip.Position = 0;
                return zip; // người gọi giữ và đóng stream
            }
            zip.Dispose();
            zip = null;
            // If this delete fails, the exception is swallowed and the caller downloads instead.
            File.Delete(path); // cache hỏng thì bỏ
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        zip?.Dispose();
        return null;
    }

    /// <summary>Chuyển bộ cài vừa tải vào cache rồi chỉ giữ <see cref="CacheKeep"/>
    /// bản dùng gần nhất.</summary>
    private bool ToCache(string tmp, string version)
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            var path = CachePath(version);
            // ghi đè bản cũ cùng tên
            File.Move(tmp, path, overwrite: true);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            // The file just moved was touched, so it is always among the CacheKeep newest.
            foreach (var stale in new DirectoryInfo(_cacheDir).GetFiles("bot-*.zip")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(CacheKeep))
            {
                try { stale.Delete(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Returns true even if some stale files could not be deleted.
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Cứ mỗi <see cref="WatchdogTouchMs"/> chạm giờ sửa các cờ chờ, để tiến trình canh
    /// biết vẫn còn người đang đợi.</summary>
    private async Task KeepWatchdogWaiting(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The first touch comes only after one full interval, so a download under 60 s never
            // touches the flags.
            try { await Task.Delay(WatchdogTouchMs, ct); }
            catch (OperationCanceledException) { break; }
            try
            {
                // mọi cờ chờ, chung lẫn theo từng server
                foreach (var f in Directory.GetFiles(_dir, BotProcess.UpdateWaitFile + "*"))
                {
                    // One failing file ends this pass. The next interval tries again.
                    File.SetLastWriteTimeUtc(f, DateTime.UtcNow);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
