using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CyvoBex.Licensing;

/// <summary>
/// Nhân dịch .ntr — log đã seal. Mã hoá lai:
/// <code>
///   "NTR1" | keyLen(uint16 LE) | wrappedKey(RSA-OAEP) | frame*
///   frame = len(uint32 LE) | nonce(12) | ciphertext | tag(16)     // AES-256-GCM, nonce ngẫu nhiên
/// </code>
/// Một khoá AES ngẫu nhiên seal mỗi phiên (ghi từng dòng, chỉ giữ khoá AES trong bộ nhớ
/// giữa chừng). Phiên crash giữa chừng thì frame cuối cụt, lúc đọc bỏ qua.
/// </summary>
public static class SealedLog
{
    /// <summary>
    /// The four magic bytes plus the uint16 key length form the fixed 6-byte head that Read checks
    /// first.
    /// </summary>
    internal static readonly byte[] Magic = "NTR1"u8.ToArray();
    internal const int NonceSize = 12;
    internal const int TagSize = 16;

    /// <summary>Seal toàn bộ log một phát.</summary>
    public static void WriteAll(string path, RSA publicKey, IEnumerable<string> lines)
    {
        using var w = new SealedLogWriter(path, publicKey);
        foreach (var l in lines) w.WriteLine(l);
    }

    /// <summary>Mở file .ntr bằng private key của prod, trả các dòng log cứu lại được.</summary>
    public static IEnumerable<string> Read(Stream s, RSA privateKey)
    {
        // Fewer than 6 bytes or a wrong magic rejects the file before any key work.
        var head = new byte[6];
        if (s.ReadAtLeast(head, 6, throwOnEndOfStream: false) < 6
            || !head.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Không phải file .ntr");
        // The wrapped key length fits in uint16. With a 2048-bit RSA key, the OAEP output is 256
        // bytes.
        var wk = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(4))];
        if (s.ReadAtLeast(wk, wk.Length, throwOnEndOfStream: false) < wk.Length)
            throw new InvalidDataException("File .ntr cụt phần đầu");
        var key = privateKey.Decrypt(wk, RSAEncryptionPadding.OaepSHA256);

        using var aes = new AesGcm(key, TagSize);
        var lenBuf = new byte[4];
        // A clean end between frames ends the loop. A partial 1–3 byte length also ends it without
        // error.
        while (s.ReadAtLeast(lenBuf, 4, throwOnEndOfStream: false) == 4)
        {
            var n = (int)BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
            // A 5-byte line gives 12 + 5 + 16 = 33 bytes after the length field.
            var frame = new byte[NonceSize + n + TagSize];
            if (s.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length)
                yield break;                     // frame cuối cụt (crash giữa chừng) → bỏ
            var plain = new byte[n];
            // A wrong key or altered frame makes Decrypt throw and stops enumeration. Only a short
            // final frame is skipped quietly.
            aes.Decrypt(frame.AsSpan(0, NonceSize), frame.AsSpan(NonceSize, n),
                        frame.AsSpan(NonceSize + n), plain);
            yield return Encoding.UTF8.GetString(plain);
        }
    }
}

/// <summary>Ghi .ntr — seal từng dòng thành một frame.</summary>
public sealed class SealedLogWriter : IDisposable
{
    private readonly FileStream _fs;
    private readonly AesGcm _aes;

    public SealedLogWriter(string path, RSA publicKey)
    {
        // Each writer gets a fresh 32-byte AES-256 key. Only its RSA-wrapped form reaches the
        // disk.
        var key = RandomNumberGenerator.GetBytes(32);
        var wrapped = publicKey.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        _aes = new AesGcm(key, SealedLog.TagSize);
        _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        var head = new byte[6 + wrapped.Length];
        SealedLog.Magic.CopyTo(head, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(4), (ushort)wrapped.Length);
        wrapped.CopyTo(head, 6);
        _fs.Write(head);
        // The head is flushed at once, so a file cut short later still has a readable key.
        _fs.Flush();
    }

    /// <summary>Seal một dòng thành một frame. Đồng bộ nội bộ — gọi từ nhiều luồng vẫn đúng.</summary>
    public void WriteLine(string line)
    {
        var plain = Encoding.UTF8.GetBytes(line);
        // The layout is length(4), nonce(12), ciphertext, tag(16). Ciphertext starts at offset 16
        // = 4 + 12.
        var frame = new byte[4 + SealedLog.NonceSize + plain.Length + SealedLog.TagSize];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)plain.Length);
        var nonce = frame.AsSpan(4, SealedLog.NonceSize);
        // The nonce is random for every frame because one key seals every line in the file.
        RandomNumberGenerator.Fill(nonce);
        // The shared AesGcm is not safe across threads, so encryption runs inside the lock with the
        // write and flush; frames never interleave.
        lock (_fs)
        {
            _aes.Encrypt(nonce, plain, frame.AsSpan(16, plain.Length), frame.AsSpan(16 + plain.Length));
            _fs.Write(frame); _fs.Flush();
        }
    }

    public void Dispose()
    {
        _fs.Dispose();
        _aes.Dispose();
    }
}
