using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyvoBex.Licensing;

/// <summary>
/// Bao chữ ký ES256 (ECDSA P-256 + SHA-256) cho payload JSON, dạng compact:
/// <c>base64url(header).base64url(payload).base64url(sig)</c>.
/// Chữ ký là IEEE P1363 (r‖s, 64 byte) — đúng format JWS/WebCrypto, để client
/// browser/extension verify được bằng <c>crypto.subtle</c> không cần thêm lib.
/// Server giữ private key; bot + client giữ public key.
/// </summary>
public static class SignedEnvelope
{
    /// <summary>Options dùng chung — server, client và tool phải đọc/ghi giống hệt nhau.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="kid">Id key để client chọn public key đúng khi verify (key id).</param>
    public static string Sign<T>(T payload, string kid, ECDsa key)
    {
        // The Web options write camelCase names, so the header JSON reads "alg" and "kid".
        var h = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Header("ES256", kid), Json));
        var p = Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, Json));
        // The signature covers the base64url text of header and payload joined by a dot, not the
        // raw JSON.
        var sig = key.SignData(Encoding.ASCII.GetBytes(h + "." + p),
                               HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return h + "." + p + "." + Base64Url(sig);
    }

    /// <summary>Verify + deserialize. <c>false</c> nếu sai chữ ký, kid lạ, alg khác hoặc JSON hỏng.</summary>
    public static bool TryVerify<T>(string envelope, IReadOnlyDictionary<string, ECDsa> keys, out T? payload)
    {
        payload = default;
        var parts = envelope.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var header = JsonSerializer.Deserialize<Header>(UnBase64Url(parts[0]), Json);
            // Any alg other than ES256 is refused, even when the kid is known.
            if (header is null || header.Alg != "ES256" || header.Kid is null
                || !keys.TryGetValue(header.Kid, out var key)) return false;
            // Verification uses parts[0] and parts[1] exactly as received, never re-serialized
            // JSON.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                                UnBase64Url(parts[2]), HashAlgorithmName.SHA256,
                                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
            payload = JsonSerializer.Deserialize<T>(UnBase64Url(parts[1]), Json);
            // A payload that is the literal JSON null also counts as failure.
            return payload is not null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException) { return false; }
    }

    /// <summary>Lấy payload <b>không</b> verify — chỉ client dùng để biết kid/hạn trước khi có key. Không bao giờ tin.</summary>
    public static T? PeekPayload<T>(string envelope)
    {
        var parts = envelope.Split('.');
        // A wrong part count gives default. Bad base64 or JSON throws here, unlike in TryVerify.
        return parts.Length == 3 ? JsonSerializer.Deserialize<T>(UnBase64Url(parts[1]), Json) : default;
    }

    /// <summary>Public key ECDSA P-256 từ PEM <c>-----BEGIN PUBLIC KEY-----</c>.</summary>
    public static ECDsa PublicKeyFromPem(string pem)
    {
        var e = ECDsa.Create("ECDsa");
        e.ImportFromPem(pem);
        return e;
    }

    /// <summary>
    /// A 64-byte signature becomes 86 characters once the two padding signs are trimmed.
    /// </summary>
    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored, so a 22-character segment gets two '=' to reach 24.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

    private sealed record Header(string Alg, string Kid);
}
