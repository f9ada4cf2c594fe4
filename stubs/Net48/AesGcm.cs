// Thay cho System.Security.Cryptography.AesGcm (.NET Core 3+): net48 không có, Mono ném
// PlatformNotSupportedException. Làm bằng GCM của BouncyCastle, chỉ các member code gọi.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Runs AES-GCM through BouncyCastle on array copies of the spans. Unlike .NET's AesGcm, the
/// constructor checks neither key nor tag size, nonces other than 12 bytes are not rejected, and
/// Dispose leaves the key uncleared.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    public static KeySizes NonceByteSizes { get; } = new(12, 12, 1);
    public static KeySizes TagByteSizes { get; } = new(12, 16, 1);

    private readonly KeyParameter _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = new KeyParameter(key);
        _tagSize = tagSizeInBytes;
    }

    /// <summary>BouncyCastle ghi bản mã rồi tag liền sau — tách ra hai span của caller.</summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext,
                        Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var o = Run(true, nonce, plaintext.ToArray(), associatedData);
        o.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        o.AsSpan(plaintext.Length).CopyTo(tag);
    }

    /// <summary>Tag sai → CryptographicException, plaintext không bị ghi.</summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
                        Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try { Run(false, nonce, input, associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException e) { throw new CryptographicException("tag AES-GCM không khớp", e); }
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> aad)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(_key, _tagSize * 8, nonce.ToArray(), aad.ToArray()));
        var o = new byte[gcm.GetOutputSize(input.Length)];
        var n = gcm.ProcessBytes(input, 0, input.Length, o, 0);
        gcm.DoFinal(o, n);
        return o;
    }

    public void Dispose() { }
}
