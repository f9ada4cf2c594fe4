using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// The launcher's own record of the password, kept so a refused session can be
/// activated afresh without asking again. In its own file rather than license.dat,
/// which is rewritten on every refresh.
/// </summary>
internal sealed class SavedCredential
{
    private readonly string _path;
    private readonly byte[] _entropy;

    public SavedCredential(string path, string hwid)
    {
        _path = path;
        // The entropy ties the blob to this hwid. On another hwid Unprotect throws and Load
        // returns null.
        _entropy = Encoding.UTF8.GetBytes("CyvoBex.Launcher.Cred.v1|" + hwid);
    }

    public Data? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // CurrentUser scope means only the same Windows user can decrypt the file.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), _entropy, DataProtectionScope.CurrentUser);
            var d = JsonSerializer.Deserialize<Data>(plain);
            // A record with an empty login or password counts as no record.
            return d is { Login.Length: > 0, Password.Length: > 0 } ? d : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or CryptographicException or JsonException) { return null; }
    }

    public void Save(string login, string password) =>
        Write(new Data { Login = login, Password = password });

    /// <summary>Marks the saved record as signed out so the launcher does not sign
    /// the device back in by itself on the next run.</summary>
    public void MarkSignedOut()
    {
        // Nothing to write when there is no record or it is already marked.
        var cur = Load();
        if (cur == null || cur.SignedOut) return;
        cur.SignedOut = true;
        try { Write(cur); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // When the mark cannot be written, the record is removed instead.
            Clear();
        }
    }

    private void Write(Data d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Written to a temp file and moved, so it lands whole or not at all.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(d), _entropy, DataProtectionScope.CurrentUser));
        // Overwrite is on, so an existing file is replaced.
        File.Move(tmp, _path, true);
    }

    /// Deletes the credential file. Failures are ignored.
    public void Clear()
    {
        // A missing file is not an error for File.Delete, so clearing twice is harmless.
        try { File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public sealed class Data
    {
        public string? Login { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Set by MarkSignedOut. The record is kept, but the launcher must not sign in with it
        /// unprompted.
        /// </summary>
        public bool SignedOut { get; set; }
    }
}
