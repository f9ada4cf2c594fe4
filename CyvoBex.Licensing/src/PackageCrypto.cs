using System.Security.Cryptography;

namespace CyvoBex.Licensing;

/// <summary>
/// Mã hoá package ở đĩa bằng AES-GCM.
/// Format .enc: "NVE1" | nonce[12] | tag[16] | ciphertext — key[32].
/// </summary>
public static class PackageCrypto
{
    public const string Suffix = ".enc";
    static readonly byte[] Magic = "NVE1"u8.ToArray();
    /// <summary>
    /// The header is 32 bytes: magic at 0–3, nonce at 4–15, tag at 16–31, ciphertext from 32. A
    /// 100-byte plaintext gives a 132-byte file.
    /// </summary>
    const int Head = 4 + 12 + 16;   // magic + nonce + tag

    /// <summary>Key ngẫu nhiên 32 byte.</summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Mã hoá: trả .enc byte[].</summary>
    public static byte[] Encrypt(byte[] plain, byte[] key)
    {
        var o = new byte[Head + plain.Length];
        Magic.CopyTo(o, 0);
        // Each call draws a fresh random nonce, so one key can encrypt many packages.
        RandomNumberGenerator.Fill(o.AsSpan(4, 12));
        using var g = new AesGcm(key, 16);
        g.Encrypt(o.AsSpan(4, 12), plain, o.AsSpan(Head), o.AsSpan(16, 16));
        return o;
    }

    /// <summary>Độ dài plaintext của .enc. Không phải .enc → -1.</summary>
    public static int PlainLength(ReadOnlySpan<byte> enc) =>
        enc.Length < Head || !enc[..4].SequenceEqual(Magic)
            ? -1 : enc.Length - Head;

    /// <summary>Giải ra buffer có sẵn — độ dài buffer phải đúng độ dài plaintext.</summary>
    public static void Decrypt(ReadOnlySpan<byte> enc, byte[] key, Span<byte> plain)
    {
        // Non-.enc input yields -1, which never equals a span length, so it throws here. A wrong
        // key or altered bytes fail the tag check instead.
        if (PlainLength(enc) != plain.Length)
            throw new CryptographicException("package .enc không hợp lệ");
        using var g = new AesGcm(key, 16);
        g.Decrypt(enc.Slice(4, 12), enc[Head..], enc.Slice(16, 16), plain);
    }

    public static readonly string[] EncryptedFiles = ["game.db"];
}
