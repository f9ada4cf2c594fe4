using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Niêm phong gói trong license.dat (AES-GCM, khoá = CacheKey phiên nằm trong
/// cùng file). Envelope = nonce 12 byte + tag 16 byte + bản mã. Khoá thiếu/sai
/// độ dài → không niêm phong / không mở. Gói mở không được → bỏ qua, ghi log,
/// caller tải lại.
/// </summary>
internal static class PackageSeal
{
    static byte[] KeyOf(StoredLicense s)
    {
        // The key must decode to exactly 32 bytes (AES-256). Bad base64 or any other length gives
        // null, and Seal and Open then do nothing.
        try { var b = Convert.FromBase64String(s.CacheKey ?? ""); return b.Length == 32 ? b : null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// AAD = server_id + phiên bản gói: chặn hoán đổi envelope giữa các gói và các
    /// đời của gói.
    /// </summary>
    static byte[] Aad(string serverId, PackageSlot p)
        => Encoding.UTF8.GetBytes("nva-pkg|" + serverId.ToLowerInvariant() + "|" + p.Version);

    /// <summary>Niêm phong 1 slot vào Sealed (nonce ngẫu nhiên mỗi lần gọi).</summary>
    public static void Seal(StoredLicense s, string serverId, PackageSlot p)
    {
        var key = KeyOf(s); if (key == null) return;
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Body { Json = p.Json, Key = p.Key });
        // Every call makes a fresh 12-byte nonce. GCM must never reuse a nonce under the same key,
        // and this key stays the same for the whole session.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var ct = new byte[plain.Length];
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, plain, ct, tag, Aad(serverId, p));
        // The plaintext holds the package key, so it is wiped once the encryption is done.
        CryptographicOperations.ZeroMemory(plain);
        // The envelope layout is nonce, then tag, then ciphertext. For example, a 100-byte body
        // gives 12 + 16 + 100 = 128 bytes. Open reads these parts at the fixed offsets 0, 12 and
        // 28.
        var env = new byte[nonce.Length + tag.Length + ct.Length];
        nonce.CopyTo(env, 0); tag.CopyTo(env, nonce.Length); ct.CopyTo(env, nonce.Length + tag.Length);
        p.Sealed = Convert.ToBase64String(env);
    }

    /// <summary>Mở mọi slot có Sealed mà chưa mở.</summary>
    public static void Open(StoredLicense s)
    {
        var key = KeyOf(s); if (key == null) return;
        foreach (var kv in s.Packages)
        {
            var p = kv.Value;
            if (p.Sealed == null || p.Json.Count > 0) continue;//chưa seal / đã mở rồi
            try
            {
                var env = Convert.FromBase64String(p.Sealed);
                // Anything shorter than nonce plus tag (28 bytes) cannot be an envelope, so it is
                // skipped without a log entry.
                if (env.Length < 28) continue;
                var plain = new byte[env.Length - 28];
                using (var aes = new AesGcm(key, 16))
                    aes.Decrypt(env.AsSpan(0, 12), env.AsSpan(28), env.AsSpan(12, 16), plain, Aad(kv.Key, p));
                var body = JsonSerializer.Deserialize<Body>(plain);
                CryptographicOperations.ZeroMemory(plain);
                if (body?.Json == null) continue;
                // This merges into the existing Json rather than replacing it.
                foreach (var kv2 in body.Json) p.Json[kv2.Key] = kv2.Value;
                p.Key = body.Key;
            }
            catch (Exception e) when (e is CryptographicException or FormatException or JsonException)
            {
                LicenseLog.Write("license", "Gói đã lưu " + kv.Key + " " + p.Version + " không mở được (khoá khác / hỏng) → tải lại");
            }
        }
    }

    /// <summary>
    /// Snapshot để ghi đĩa: gói đã niêm phong thành slot MỚI chỉ chứa
    /// {Version,Bot,Manifest,Sealed} — slot gốc GIỮ nguyên. <c>slim</c>: bỏ hẳn mọi gói
    /// và PackageJson.
    /// </summary>
    public static byte[] ForDisk(StoredLicense s, JsonSerializerOptions o, bool slim = false)
    {
        var snap = s.ShallowCopy();
        // The snapshot gets its own dictionary, so the slimmed slots never replace entries in
        // s.Packages.
        snap.Packages = new(StringComparer.OrdinalIgnoreCase);
        if (slim) snap.PackageJson = new(StringComparer.OrdinalIgnoreCase);
        else foreach (var kv in s.Packages)
        {
            var p = kv.Value;
            // Sealing again on each save sets a new Sealed on the live slot with a new nonce, so
            // the envelope changes on every write.
            if (s.CacheKey != null && p.Json.Count > 0) Seal(s, kv.Key, p);
            // The written slot leaves out Json and Key. Slots with no Sealed value are written as
            // they are.
            snap.Packages[kv.Key] = p.Sealed != null ? new PackageSlot { Version = p.Version, Bot = p.Bot, Manifest = p.Manifest, Sealed = p.Sealed } : p;
        }
        return JsonSerializer.SerializeToUtf8Bytes(snap, o);
    }

    private sealed class Body { public Dictionary<string, string> Json { get; set; } public string Key { get; set; } }
}
