using System.Security.Cryptography;
using System.Text;

namespace CyvoBex.Licensing;

/// <summary>
/// Ký / xác minh bản phát hành bằng SHA256 + ECDSA P-256.
/// </summary>
public static class ReleaseSignature
{
    /// <summary>SHA256 hex (64 ký tự) của một stream.</summary>
    public static string Sha256Hex(Stream s) => Convert.ToHexString(SHA256.HashData(s));

    /// <summary>Thông điệp ký — format cố định: KIND|VERSION|SHA256(UPPER).</summary>
    public static byte[] Payload(string kind, string version, string sha256Hex)
    {
        if (kind is not ("bot" or "launcher")) throw new ArgumentException("kind = bot | launcher", nameof(kind));
        // Hex is upper-cased so one hash signs identically whatever its case. ASCII keeps the
        // signed bytes fixed.
        return Encoding.ASCII.GetBytes(kind + "|" + version + "|" + sha256Hex.ToUpperInvariant());
    }

    /// <summary>Ký bằng khóa riêng → chữ ký Base64 IEEE-P1363.</summary>
    public static string Sign(string kind, string version, string sha256Hex, ECDsa key) =>
        Convert.ToBase64String(key.SignData(Payload(kind, version, sha256Hex),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>Xác minh bằng các public key tin cậy — đúng khi bất kỳ khóa nào khớp.</summary>
    public static bool Verify(string kind, string version, string sha256Hex, string signatureBase64,
        IEnumerable<ECDsa> keys)
    {
        byte[] sig;
        // Malformed Base64 counts as a failed check, not an exception. An unknown kind still
        // throws from Payload.
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); } catch (FormatException) { return false; }
        var payload = Payload(kind, version, sha256Hex);
        foreach (var k in keys)
            if (k.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return true;
        // No keys, or none matching, means the release is not verified.
        return false;
    }
}

/// <summary>
/// Public key tin cậy của bản phát hành — nhúng trong exe.
/// </summary>
public static class ReleaseKeys
{
    // Khóa ECC P-256 (prime256v1) — public.
    public static readonly string[] Embedded =
    {
        "-----BEGIN PUBLIC KEY-----" + "\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4cPO+44kaMSSux0KuiVOQBm+A1pQ" + "\n" +
        "XCA1EzNM+zE4TvKs07KPBV2HwKLk1JOQM6VAYqpKau6liPUxa02tl5wkEw==" + "\n" +
        "-----END PUBLIC KEY-----",
    };

    /// <summary>Nạp các key nhúng trong exe; <paramref name="exeDir"/> không được dùng.</summary>
    public static List<ECDsa> Load(string exeDir)
    {
        var keys = new List<ECDsa>();
        foreach (var pem in Embedded)
            keys.Add(SignedEnvelope.PublicKeyFromPem(pem));
        return keys;
    }
}

/// <summary>
/// Danh sách file release có ký: mỗi dòng <c>sha256 size path</c>, chữ ký
/// ECDSA trên toàn bộ danh sách.
/// </summary>
public static class ReleaseFiles
{
    public const string FileName = "bot.files";
    public const string SigName = FileName + ".sig";

    const string Header = "NVAFILES 1";

    /// <summary>Bỏ chính danh sách/chữ ký, mọi phần đường dẫn bắt đầu bằng '.'
    /// và thư mục "Logs".</summary>
    static bool Skipped(string rel)
    {
        // This only matches at the root; a nested file with the same name is still listed.
        if (rel is FileName or SigName) return true;
        foreach (var s in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
            if (s.StartsWith('.') || s.Equals("Logs", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Dựng danh sách theo thứ tự Ordinal trên đường dẫn dùng '/'.</summary>
    public static string Build(string dir, string version)
    {
        var sb = new StringBuilder(Header + "\n" + version + "\n");
        var rels = new List<string>();
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Forward slashes keep the list identical whichever separator the OS returns.
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            if (!Skipped(rel)) rels.Add(rel);
        }
        // Ordinal order makes the same tree produce the same bytes, so the signature stays valid.
        rels.Sort(StringComparer.Ordinal);
        foreach (var rel in rels)
        {
            using var fs = File.OpenRead(Path.Combine(dir, rel));
            // Each line is 64 upper-case hex chars, the byte count and the path, e.g. "<hex> 1024
            // data/a.bin".
            sb.Append(ReleaseSignature.Sha256Hex(fs)).Append(' ')
              .Append(fs.Length).Append(' ').Append(rel).Append('\n');
        }
        return sb.ToString();
    }

    public static string Sign(byte[] list, ECDsa key) =>
        Convert.ToBase64String(key.SignData(list, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>Xác thực chữ ký + version rồi parse dòng <c>sha256 size path</c>.
    /// Sai ⇒ null + why. Không kiểm tra file cục bộ (Missing).</summary>
    public static List<Entry> Parse(byte[] list, string signatureBase64,
        string expectVersion, IEnumerable<ECDsa> keys, out string why)
    {
        byte[] sig;
        // A null or malformed signature becomes empty and fails every key.
        try { sig = Convert.FromBase64String((signatureBase64 ?? "").Trim()); }
        catch (FormatException) { sig = []; }
        var ok = false;
        foreach (var k in keys)
            if (k.VerifyData(list, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { ok = true; break; }
        // The signature is checked on the raw bytes before parsing, so unsigned content is never
        // interpreted.
        if (!ok) { why = "chữ ký danh sách file sai"; return null; }

        var lines = Encoding.UTF8.GetString(list).Split('\n');
        if (lines.Length < 2 || lines[0] != Header)
        { why = "danh sách file sai định dạng"; return null; }
        // The version must match exactly; a signed list from another release is refused.
        if (lines[1] != expectVersion)
        { why = "danh sách file của bản " + lines[1] + " (cần " + expectVersion + ")"; return null; }

        var entries = new List<Entry>();
        for (var i = 2; i < lines.Length; i++)
        {
            var l = lines[i];
            // The trailing newline leaves an empty last element, which is skipped like any blank
            // line.
            if (l.Length == 0) continue;
            // A limit of 3 keeps spaces inside the path.
            var p = l.Split(' ', 3);
            if (p.Length != 3 || p[0].Length != 64 || !long.TryParse(p[1], out var sz) || sz < 0)
            { why = "danh sách file sai định dạng"; return null; }
            var rel = p[2];
            // Rooted paths, ".." segments and backslashes are refused so each path resolves below
            // dir.
            if (Path.IsPathRooted(rel) || rel.Split('/').Contains("..") || rel.Contains('\\'))
            { why = "danh sách file có đường dẫn lạ: " + rel; return null; }
            entries.Add(new Entry(p[0].ToUpperInvariant(), sz, rel));
        }
        why = null;
        return entries;
    }

    /// <summary>File thiếu hoặc lệch danh sách ở thư mục <paramref name="dir"/>.
    /// Size trước hash. Lỗi I/O ⇒ tính là lệch.</summary>
    public static List<Entry> Missing(string dir, IEnumerable<Entry> list)
    {
        var missing = new List<Entry>();
        foreach (var e in list)
        {
            var path = Path.Combine(dir, e.Path);
            // I/O and access errors mark the entry as missing; other exceptions propagate.
            try
            {
                var fi = new FileInfo(path);
                // Size is compared first, so a file of the wrong length is never hashed.
                if (!fi.Exists || fi.Length != e.Size) { missing.Add(e); continue; }
                // Wide sharing lets a file another process holds open, even for writing, still be
                // hashed.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (!string.Equals(ReleaseSignature.Sha256Hex(fs), e.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    missing.Add(e);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { missing.Add(e); }
        }
        return missing;
    }

    public sealed record Entry(string Sha256, long Size, string Path);
}
