using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Snapshot phiên trong license.dat, bọc DPAPI (user scope = Windows account;
/// Entropy gồm HWID nên phiên chỉ giải mã được trên đúng máy đó).
/// </summary>
internal sealed class SessionStore
{
    private readonly string _path;
    // Entropy gồm HWID: phiên chỉ giải mã được trên ĐÚNG máy đó.
    private readonly byte[] Entropy;

    internal const int SaveTries = 4;
    internal const int SaveRetryMs = 150;
    internal const int OfflineRetryMs = 60000;

    public SessionStore(string path, string hwid = "")
    {
        _path = path;
        // A file written under a different hwid fails Unprotect, and Load then returns null.
        Entropy = Encoding.UTF8.GetBytes("CyvoBex.License.v2|" + hwid);
    }

    public StoredLicense Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<StoredLicense>(plain, Json);
            // Open runs after deserialising so sealed packages get their Json back. A package that
            // fails to open is only logged and does not fail Load.
            if (s != null) PackageSeal.Open(s);
            return s;
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            // File hỏng / không giải mã được: coi như chưa có phiên.
            LicenseLog.Write("license", "Bỏ qua license.dat hỏng / của user khác: " + e.Message);
            return null;
        }
    }

    internal static int NextBackoff(bool wasOffline, bool offline, int backoff, int maxMs)
        => wasOffline && offline ? Math.Min(backoff * 2, maxMs) : OfflineRetryMs;

    // Trần chờ license.lock trước khi ném TimeoutException.
    internal static int LockTimeoutMs = 10000;

    // Lỗi IO / quyền truy cập: thử lại tối đa SaveTries lần, chờ tăng dần giữa các lần.
    public void Save(StoredLicense s)
    {
        // The waits are 150, 300 and 450 ms. On the fourth failure the filter no longer matches,
        // so the exception propagates.
        for (int attempts = 1; ; attempts++)
        {
            try { WriteOrSlim(s); }
            catch (Exception e) when (attempts < SaveTries && (e is IOException or UnauthorizedAccessException))
            {
                Thread.Sleep(SaveRetryMs * attempts);
                continue;
            }
            return;
        }
    }

    public async Task SaveAsync(StoredLicense s)
    {
        for (int attempts = 1; ; attempts++)
        {
            // Exceptions other than IO or access errors propagate on the first attempt.
            try { WriteOrSlim(s); break; }
            catch (Exception e) when (attempts < SaveTries && (e is IOException or UnauthorizedAccessException))
            { await Task.Delay(SaveRetryMs * attempts); }
        }
    }

    // Thiếu bộ nhớ khi ghi: ghi lại bản slim (bỏ gói đã lưu).
    private void WriteOrSlim(StoredLicense s)
    {
        try { Write(s, slim: false); }
        catch (OutOfMemoryException)
        {
            LicenseLog.Write("license", "ghi license.dat thiếu bộ nhớ → ghi bản chỉ phiên (bỏ gói đã lưu, lần mở sau tải lại) · " + LicenseLog.Memory());
            // The slim copy drops every package and PackageJson. If this also runs out of memory,
            // the exception reaches Save, which does not retry it.
            Write(s, slim: true);
        }
    }

    private void Write(StoredLicense s, bool slim)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        var enc = ProtectedData.Protect(Serialize(s, slim), Entropy, DataProtectionScope.CurrentUser);
        var tmp = _path + ".tmp";
        // Only the .tmp file is written directly, so a failed write leaves the existing
        // license.dat as it was.
        File.WriteAllBytes(tmp, enc);
        // Ghi file tạm rồi thay thế file chính.
        File.Move(tmp, _path, overwrite: true);
    }

    public void Clear()
    {
        // File.Delete does not throw on a missing file. Access errors still propagate.
        try { File.Delete(_path); } catch (IOException) { }
    }

    public async Task<T> Exclusive<T>(Func<StoredLicense, Task<T>> op, CancellationToken ct = default)
    {
        // The lock covers both Load and op, and it is released only after op completes.
        using var _ = await AcquireLock(ct);
        return await op(Load());
    }

    // Giữ license.lock độc quyền; quá LockTimeoutMs thì ném TimeoutException.
    private async Task<FileStream> AcquireLock(CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_path);
        Directory.CreateDirectory(dir);
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None makes any other open, even from this process, throw IOException
                // until the stream is disposed.
                return new FileStream(Path.Combine(dir, "license.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (sw.ElapsedMilliseconds < LockTimeoutMs) { }
            catch (IOException e)
            { throw new TimeoutException("license.lock bị giữ quá " + LockTimeoutMs + "ms", e); }
            // This polls every 100 ms. Cancelling throws from Task.Delay, not a TimeoutException.
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// IncludeFields lets public fields of StoredLicense round-trip. Relaxed escaping keeps
    /// non-ASCII text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        IncludeFields = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// This is settable and static, so replacing it changes what every Write protects and stores.
    /// </summary>
    internal static Func<StoredLicense, bool, byte[]> Serialize = (s, slim) => PackageSeal.ForDisk(s, Json, slim);
}
