// Stand-in for the ECDsa calls PaymentStore makes (Mono's ECDsa.Create throws NotImplementedException and
// net48 lacks the PKCS#8, SPKI and DER-signature members); hands on to BouncyCastle. P-256 only.
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

/// <summary>
/// Signs and verifies ECDSA with keys that BouncyCastle generates or imports, and the
/// DSASignatureFormat chooses between DER and fixed-width plain signatures.
/// </summary>
internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

internal sealed class ECDsa : IDisposable
{
    private AsymmetricCipherKeyPair pair;

    private ECDsa(AsymmetricCipherKeyPair pair) => this.pair = pair;

    public static ECDsa Create(ECCurve curve)
    {
        if (curve.Oid.FriendlyName is not ("nistP256" or "ECDSA_P256"))
            throw new PlatformNotSupportedException(curve.Oid.FriendlyName);
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return new ECDsa(generator.GenerateKeyPair());
    }

    public void ImportPkcs8PrivateKey(byte[] source, out int bytesRead)
    {
        var key = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(source);
        pair = new AsymmetricCipherKeyPair(new ECPublicKeyParameters(key.AlgorithmName,
            key.Parameters.G.Multiply(key.D).Normalize(), key.PublicKeyParamSet), key);
        // Unlike .NET, which reports the bytes the PKCS#8 structure used, this always reports the
        // whole input as read.
        bytesRead = source.Length;
    }

    public byte[] ExportPkcs8PrivateKey() => PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded();

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();

    public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
    {
        var signer = Signer(hash, format, true);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
    {
        var signer = Signer(hash, format, false);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    private ISigner Signer(HashAlgorithmName hash, DSASignatureFormat format, bool sign)
    {
        var signer = SignerUtilities.GetSigner(hash.Name + (format == DSASignatureFormat.Rfc3279DerSequence
            ? "withECDSA" : "withPLAIN-ECDSA"));
        signer.Init(sign, sign ? pair.Private : pair.Public);
        return signer;
    }

    public void Dispose()
    {
    }
}
