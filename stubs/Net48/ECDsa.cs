// Thay cho ECDSA của .NET 5+: net48 thiếu DSASignatureFormat, SignData/VerifyData có format và
// ImportFromPem; Mono ném NotImplementedException ở ECDsa.Create(). ECDsaBouncyCastle (BouncyCastle)
// được đăng ký tên "ECDsa" nên ECDsa.Create("ECDsa") trả về nó. Chữ ký IEEE P1363 (r‖s).
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
}

/// <summary>ECDSA trên đường cong đặt tên (P-256) bằng BouncyCastle.</summary>
public sealed class ECDsaBouncyCastle : ECDsa
{
    [ModuleInitializer]
    internal static void Register() => CryptoConfig.AddAlgorithm(typeof(ECDsaBouncyCastle), "ECDsa");

    private ECPublicKeyParameters? _pub;
    private ECPrivateKeyParameters? _priv;

    public override void ImportParameters(ECParameters p)
    {
        var d = ECNamedDomainParameters.LookupOid(new DerObjectIdentifier(p.Curve.Oid.Value));
        _pub = new ECPublicKeyParameters(d.Curve.CreatePoint(new BigInteger(1, p.Q.X), new BigInteger(1, p.Q.Y)), d);
        _priv = p.D == null ? null : new ECPrivateKeyParameters(new BigInteger(1, p.D), d);
    }

    /// <summary>Sinh cặp khoá mới (khoá ký thử).</summary>
    public override void GenerateKey(ECCurve curve)
    {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(new DerObjectIdentifier(curve.Oid.Value), new SecureRandom()));
        var kp = g.GenerateKeyPair();
        _pub = (ECPublicKeyParameters)kp.Public;
        _priv = (ECPrivateKeyParameters)kp.Private;
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var h = HashAlgorithm.Create(hashAlgorithm.Name!)!;
        return h.ComputeHash(data, offset, count);
    }

    /// <summary>r‖s, mỗi nửa dài đúng cỡ trường (32 byte với P-256).</summary>
    public override byte[] SignHash(byte[] hash)
    {
        var s = new ECDsaSigner();
        s.Init(true, _priv);
        var rs = s.GenerateSignature(hash);
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(Half, rs[0]), BigIntegers.AsUnsignedByteArray(Half, rs[1]));
    }

    /// <summary>Chữ ký sai độ dài → false, không ném.</summary>
    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 2 * Half) return false;
        var s = new ECDsaSigner();
        s.Init(false, _pub);
        return s.VerifySignature(hash, new BigInteger(1, signature, 0, Half), new BigInteger(1, signature, Half, Half));
    }

    private int Half => (_pub!.Parameters.Curve.FieldSize + 7) / 8;
}

/// <summary>Các overload .NET 5+ mà code gọi trên ECDsa.</summary>
internal static class ECDsaNet5
{
    extension(ECDsa key)
    {
        // Chỉ có IEEE P1363 — đúng format SignHash/VerifyHash trả về.
        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            => key.SignData(data, hashAlgorithm);

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            => key.VerifyData(data, signature, hashAlgorithm);

        /// <summary>Nạp public key từ PEM <c>-----BEGIN PUBLIC KEY-----</c>.</summary>
        public void ImportFromPem(string pem)
        {
            var k = (ECPublicKeyParameters)new PemReader(new StringReader(pem)).ReadObject();
            var q = k.Q.Normalize();
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.CreateFromValue(k.PublicKeyParamSet.Id),
                Q = new ECPoint { X = q.AffineXCoord.GetEncoded(), Y = q.AffineYCoord.GetEncoded() },
            });
        }
    }
}
