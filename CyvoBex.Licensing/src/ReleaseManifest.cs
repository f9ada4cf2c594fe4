using System.Security.Cryptography;
using System.Text;

namespace CyvoBex.Licensing;

/// <summary>
/// Bản liệt kê SHA256 có ký cho dll/exe/deps.json/runtimeconfig.json của bot.
/// Thư mục bot phải qua <see cref="Verify"/> trước khi nạp: chữ ký đúng, mọi
/// file liệt kê đúng hash, không có dll lạ.
/// </summary>
public static class ReleaseManifest
{
    public const string FileName = "bot.manifest";
    public const string SigName = FileName + ".sig";

    const string Header = "NVAMANIFEST 1";

    /// <summary>Chỉ dll/exe/deps.json/runtimeconfig.json được liệt kê.</summary>
    public static bool Covered(string relPath) =>
        relPath.Replace('\\', '/').ToLowerInvariant() is var p &&
        (p.EndsWith(".dll") || p.EndsWith(".exe") || p.EndsWith(".deps.json") || p.EndsWith(".runtimeconfig.json"));

    /// <summary>Thư mục có phần bắt đầu bằng '.' hoặc tên "Logs" bị bỏ qua.</summary>
    static bool Skipped(string relDir)
    {
        foreach (var s in relDir.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            if (s.StartsWith('.') || s.Equals("Logs", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Dựng liệt kê theo thứ tự Ordinal để cùng cây file ra cùng byte.</summary>
    public static string Build(string dir, string version)
    {
        var sb = new StringBuilder(Header + "\n" + version + "\n");
        var rels = new List<string>();
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            if (!Covered(rel)) continue;
            // Only the directory part is tested, so a file whose own name starts with '.' is still
            // listed.
            if (Skipped(Path.GetDirectoryName(rel) ?? "")) continue;
            rels.Add(rel);
        }
        rels.Sort(StringComparer.Ordinal);
        foreach (var rel in rels)
        {
            using var fs = File.OpenRead(Path.Combine(dir, rel));
            // Manifest lines carry no size: 64 hex chars, a space, the path.
            sb.Append(ReleaseSignature.Sha256Hex(fs)).Append(' ').Append(rel).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Ký bản liệt kê → chữ ký Base64 IEEE-P1363.</summary>
    public static string Sign(byte[] manifest, ECDsa key) =>
        Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>Trạng thái xác thực tách riêng ⇒ caller biết rõ lỗi
    /// (thiếu / chữ ký sai / file đổi / file lạ).</summary>
    public enum Status { Ok, Missing, BadSignature, Tampered, Extra }

    /// <summary>Giữ handle các file đã hash cho tới khi Dispose.</summary>
    public sealed class Hold : IDisposable
    {
        /// <summary>
        /// Handles use FileShare.Read, so while held no process can open these files for writing
        /// between hashing and loading.
        /// </summary>
        internal readonly List<FileStream> Files = [];
        public void Dispose()
        {
            foreach (var fs in Files)
                try { fs.Dispose(); } catch (IOException) { }
            Files.Clear();
        }
    }

    /// <summary>Xác thực thư mục bot:
    /// <list type="number">
    ///   <item>Chữ ký bot.manifest</item>
    ///   <item>Mọi file liệt kê đúng dòng sha256 trong bot.manifest</item>
    ///   <item>Không có dll lạ ngoài manifest</item>
    /// </list>
    /// Thành công ⇒ <paramref name="hold"/> giữ handle các file đã hash;
    /// thất bại ⇒ hold đã được đóng.</summary>
    public static Status Verify(string dir, IEnumerable<ECDsa> keys, out Hold hold, out string reason)
    {
        // Created first so every failure path has a hold to dispose.
        hold = new Hold();
        try
        {
            var man = Path.Combine(dir, FileName);
            var sig = Path.Combine(dir, SigName);
            // Either file absent gives Missing rather than BadSignature.
            if (!File.Exists(man) || !File.Exists(sig)) { reason = "không có bot.manifest"; return Status.Missing; }
            // The manifest is read through a held handle, so the verified bytes cannot be
            // rewritten while the hold lives.
            var ms = Open(man, hold);
            var manifest = new byte[ms.Length];
            ms.ReadExactly(manifest);
            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(File.ReadAllText(sig).Trim()); }
            catch (FormatException) { sigBytes = []; }

            var sigOK = false;
            foreach (var k in keys)
                if (k.VerifyData(manifest, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                { sigOK = true; break; }
            if (!sigOK) return Fail(hold, out reason, "chữ ký bot.manifest sai", Status.BadSignature);

            var lines = Encoding.UTF8.GetString(manifest).Split('\n');
            // A bad header is reported as BadSignature, like every format error after the
            // signature check.
            if (lines.Length < 2 || lines[0] != Header) return Fail(hold, out reason, "bot.manifest sai định dạng", Status.BadSignature);

            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 2; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0) continue;
                var sp = line.IndexOf(' ');
                // The hash field must be exactly 64 characters before the first space; the path
                // may contain spaces.
                if (sp != 64) return Fail(hold, out reason, "bot.manifest sai định dạng", Status.BadSignature);
                var rel = line[(sp + 1)..];
                // Rooted paths and ".." segments are refused so every checked file lies under dir.
                if (Path.IsPathRooted(rel) || rel.Split('/').Contains("..")) return Fail(hold, out reason, "bot.manifest có đường dẫn lạ: " + rel, Status.BadSignature);

                var path = Path.Combine(dir, rel);
                if (!File.Exists(path)) return Fail(hold, out reason, "thiếu " + rel, Status.Tampered);
                // Each hashed file stays held, so it cannot be rewritten before it is loaded.
                var dfs = Open(path, hold);
                if (!string.Equals(ReleaseSignature.Sha256Hex(dfs), line[..sp], StringComparison.OrdinalIgnoreCase))
                    return Fail(hold, out reason, rel + " đã bị thay đổi", Status.Tampered);
                declared.Add(rel);
            }

            // Only .dll files count as foreign. Other unlisted files, and anything under
            // dot-prefixed or Logs folders, pass.
            foreach (var f in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                if (Skipped(Path.GetDirectoryName(rel) ?? "")) continue;
                if (!declared.Contains(rel))
                    return Fail(hold, out reason, "có dll lạ: " + rel, Status.Extra);
            }

            // On Ok the caller owns hold and must dispose it to release the files.
            reason = "ok";
            return Status.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An open blocked by another process's write access lands here as Tampered.
            return Fail(hold, out reason, "không đọc được file bot: " + ex.Message, Status.Tampered);
        }
    }

    /// <summary>Đóng hold rồi trả trạng thái lỗi.</summary>
    static Status Fail(Hold hold, out string reason, string why, Status s)
    {
        hold.Dispose();
        reason = why;
        return s;
    }

    /// <summary>Các dll không có trong bot.manifest (không kiểm chữ ký).</summary>
    public static List<string> Unlisted(string dir)
    {
        var extra = new List<string>();
        var man = Path.Combine(dir, FileName);
        // With no manifest there is nothing to compare, so the result is empty.
        if (!File.Exists(man)) return extra;
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in File.ReadAllLines(man))
            if (l.Length > 65 && l[64] == ' ') listed.Add(l[65..]);
        foreach (var f in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            if (!Skipped(Path.GetDirectoryName(rel) ?? "") && !listed.Contains(rel)) extra.Add(rel);
        }
        return extra;
    }

    static FileStream Open(string path, Hold hold)
    {
        // Share.Read: không cho ghi khi hold còn giữ handle.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        hold.Files.Add(fs);
        return fs;
    }
}
