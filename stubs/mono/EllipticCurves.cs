// STAND-IN for ECDsa, ECDiffieHellman and ECDiffieHellmanPublicKey, whose Create Mono (net48) leaves
// unimplemented. NIST P-256 only, the one curve the SPookY code uses; the members it calls; keys in the
// same SubjectPublicKeyInfo and PKCS#8 forms .NET writes, signatures in IEEE P1363 form. BouncyCastle
// does the work. Compiled into the net48 programs only.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    /// <summary>A P-256 key pair, or only its public half, as both algorithms keep one.</summary>
    public abstract class ECKeyStandIn : AsymmetricAlgorithm
    {
        internal static readonly ECNamedDomainParameters P256 = ECNamedDomainParameters.LookupOid(SecObjectIdentifiers.SecP256r1);
        internal ECPrivateKeyParameters? Private;
        internal ECPublicKeyParameters? Public;

        public override int KeySize { get => Public?.Parameters.Curve.FieldSize ?? 256; set { } }

        internal void Generate()
        {
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var pair = g.GenerateKeyPair();
            Private = (ECPrivateKeyParameters)pair.Private;
            Public = (ECPublicKeyParameters)pair.Public;
        }

        internal void FromPrivate(BcBigInteger d)
        {
            Private = new ECPrivateKeyParameters(d, P256);
            Public = new ECPublicKeyParameters(P256.G.Multiply(d).Normalize(), P256);
        }

        public void ImportParameters(ECParameters p)
        {
            if (p.D != null) { FromPrivate(new BcBigInteger(1, p.D)); return; }
            Private = null;
            Public = new ECPublicKeyParameters(P256.Curve.CreatePoint(new BcBigInteger(1, p.Q.X), new BcBigInteger(1, p.Q.Y)), P256);
        }

        public virtual ECParameters ExportParameters(bool includePrivateParameters)
        {
            if (Public == null || (includePrivateParameters && Private == null)) throw new CryptographicException("no key to export");
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Fixed(Public.Q.AffineXCoord.ToBigInteger()), Y = Fixed(Public.Q.AffineYCoord.ToBigInteger()) },
                D = includePrivateParameters ? Fixed(Private!.D) : null,
            };
        }

        internal static byte[] Fixed(BcBigInteger v) => BcBigInteger.Zero.Equals(v) ? new byte[32] : v.ToByteArrayUnsigned().Length == 32
            ? v.ToByteArrayUnsigned() : Pad(v.ToByteArrayUnsigned());
        static byte[] Pad(byte[] b) { var r = new byte[32]; Array.Copy(b, 0, r, 32 - b.Length, b.Length); return r; }

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
            Public = new ECPublicKeyParameters(key.Q, P256);
            Private = null;
            bytesRead = source.Length;
        }

        public byte[] ExportSubjectPublicKeyInfo() => SpkiOf(Public ?? throw new CryptographicException("no key"));

        internal static byte[] SpkiOf(ECPublicKeyParameters pub) =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).GetDerEncoded();

        public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            FromPrivate(((ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(source.ToArray())).D);
            bytesRead = source.Length;
        }

        public virtual byte[] ExportPkcs8PrivateKey() =>
            PrivateKeyInfoFactory.CreatePrivateKeyInfo(Private ?? throw new CryptographicException("no private key")).GetDerEncoded();

        /// <summary>A SEC 1 ECPrivateKey, as the code builds one for its node key.</summary>
        public void ImportECPrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            FromPrivate(Org.BouncyCastle.Asn1.Sec.ECPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(source.ToArray())).GetKey());
            bytesRead = source.Length;
        }
    }

    public class ECDsa : ECKeyStandIn
    {
        public static new ECDsa Create() => new ECDsa();
        public static ECDsa Create(ECCurve curve) { var e = new ECDsa(); e.Generate(); return e; }
        public static ECDsa Create(ECParameters parameters) { var e = new ECDsa(); e.ImportParameters(parameters); return e; }

        public virtual byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            var s = new DsaDigestSigner(new ECDsaSigner(new HMacDsaKCalculator(HKDF.Digest(hashAlgorithm))), HKDF.Digest(hashAlgorithm), PlainDsaEncoding.Instance);
            s.Init(true, Private ?? throw new CryptographicException("no private key to sign with"));
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            var s = new DsaDigestSigner(new ECDsaSigner(), HKDF.Digest(hashAlgorithm), PlainDsaEncoding.Instance);
            s.Init(false, Public ?? throw new CryptographicException("no key"));
            s.BlockUpdate(data, 0, data.Length);
            try { return s.VerifySignature(signature); } catch (Exception) { return false; }
        }
    }

    public class ECDiffieHellman : ECKeyStandIn
    {
        public static new ECDiffieHellman Create() => new ECDiffieHellman();
        public static ECDiffieHellman Create(ECCurve curve) { var e = new ECDiffieHellman(); e.Generate(); return e; }
        public static ECDiffieHellman Create(ECParameters parameters) { var e = new ECDiffieHellman(); e.ImportParameters(parameters); return e; }

        public ECDiffieHellmanPublicKey PublicKey => new(Public ?? throw new CryptographicException("no key"));

        /// <summary>The x coordinate of the shared point, 32 bytes.</summary>
        public byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
        {
            var a = new ECDHBasicAgreement();
            a.Init(Private ?? throw new CryptographicException("no private key"));
            return Fixed(a.CalculateAgreement(otherPartyPublicKey.Key));
        }
    }

    public sealed class ECDiffieHellmanPublicKey : IDisposable
    {
        internal readonly ECPublicKeyParameters Key;
        internal ECDiffieHellmanPublicKey(ECPublicKeyParameters key) => Key = key;
        public byte[] ExportSubjectPublicKeyInfo() => ECKeyStandIn.SpkiOf(Key);
        public void Dispose() { }
    }
}
