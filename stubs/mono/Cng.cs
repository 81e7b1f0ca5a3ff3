// STAND-IN for the security chip (TPM) behind ChipKey, reached through CngKey, RSACng and ECDsaCng, which
// Mono (net48) leaves unimplemented and this machine has no chip for. Each named key of the "Microsoft
// Platform Crypto Provider" is kept in a file of its own under ~/.config/.sys_core/tpm/. A key made with a
// PIN ("SmartCardPin") refuses its private-key work unless the same PIN was set on the opened key, as the
// chip reports it ("The PIN is incorrect."); a key made non-exportable won't export its private half.
// RSA keys decrypt (OAEP), P-256 keys sign. BouncyCastle does the work. Compiled into net48 programs only.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        const string PinProperty = "SmartCardPin";
        readonly string _path;
        internal readonly AsymmetricKeyParameter Private;
        internal readonly bool Rsa, Exportable;
        readonly string _pinHash;     // hex SHA-256 of the PIN's bytes, "" for a key without one
        string? _typedPin;

        CngKey(string path)
        {
            _path = path;
            var lines = File.ReadAllLines(path);
            Rsa = lines[0] == "RSA";
            Exportable = lines[1] == "1";
            _pinHash = lines[2];
            Private = PrivateKeyFactory.CreateKey(Convert.FromBase64String(lines[3]));
        }

        static string PathOf(string name, CngProvider provider) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", "tpm",
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(provider.Provider + "\n" + name))).ToLowerInvariant() + ".key");

        static string Hash(byte[] pin) => Convert.ToHexString(SHA256.HashData(pin));

        public static bool Exists(string keyName, CngProvider provider) => File.Exists(PathOf(keyName, provider));

        public static CngKey Open(string keyName, CngProvider provider) => Open(keyName, provider, CngKeyOpenOptions.None);

        public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions openOptions)
        {
            var path = PathOf(keyName, provider);
            if (!File.Exists(path)) throw new CryptographicException("Keyset does not exist");
            return new CngKey(path);
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            var path = PathOf(keyName, creationParameters.Provider!);
            if (File.Exists(path)) throw new CryptographicException("Object already exists.");
            string pin = "";
            int bits = 2048;
            foreach (var p in creationParameters.Parameters)
            {
                if (p.Name == PinProperty) pin = Hash(p.GetValue()!);
                if (p.Name == "Length") bits = BitConverter.ToInt32(p.GetValue()!, 0);
            }
            bool rsa = algorithm == CngAlgorithm.Rsa;
            IAsymmetricCipherKeyPairGenerator g;
            if (rsa) { g = new RsaKeyPairGenerator(); g.Init(new RsaKeyGenerationParameters(new Org.BouncyCastle.Math.BigInteger("65537"), new SecureRandom(), bits, 80)); }
            else if (algorithm == CngAlgorithm.ECDsaP256) { g = new ECKeyPairGenerator(); g.Init(new ECKeyGenerationParameters(ECKeyStandIn.P256, new SecureRandom())); }
            else throw new CryptographicException("The chip doesn't make " + algorithm.Algorithm + " keys.");
            var pkcs8 = PrivateKeyInfoFactory.CreatePrivateKeyInfo(g.GenerateKeyPair().Private).GetDerEncoded();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            bool exportable = (creationParameters.ExportPolicy & (CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport)) != 0;
            File.WriteAllLines(path, new[] { rsa ? "RSA" : "ECDSA_P256", exportable ? "1" : "0", pin, Convert.ToBase64String(pkcs8) });
            return new CngKey(path);
        }

        public void SetProperty(CngProperty property)
        {
            if (property.Name == PinProperty) _typedPin = Hash(property.GetValue()!);
        }

        /// <summary>Called before any use of the private half.</summary>
        internal void CheckPin()
        {
            if (_pinHash != "" && !CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(_typedPin ?? ""), System.Text.Encoding.ASCII.GetBytes(_pinHash)))
                throw new CryptographicException("The PIN is incorrect.");
        }

        public void Delete() => File.Delete(_path);

        public void Dispose() { }
    }

    public sealed class RSACng : IDisposable
    {
        readonly CngKey _key;
        public RSACng(CngKey key) => _key = key;

        static OaepEncoding Oaep(RSAEncryptionPadding padding) => padding == RSAEncryptionPadding.OaepSHA256
            ? new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null)
            : throw new CryptographicException("Only OAEP with SHA-256 is used here.");

        public byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            var k = (RsaPrivateCrtKeyParameters)_key.Private;
            var e = Oaep(padding);
            e.Init(true, new ParametersWithRandom(new RsaKeyParameters(false, k.Modulus, k.PublicExponent), new SecureRandom()));
            return e.ProcessBlock(data, 0, data.Length);
        }

        public byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            _key.CheckPin();
            var d = Oaep(padding);
            d.Init(false, _key.Private);
            try { return d.ProcessBlock(data, 0, data.Length); }
            catch (InvalidCipherTextException) { throw new CryptographicException("The parameter is incorrect."); }
        }

        public void Dispose() { }
    }

    public sealed class ECDsaCng : ECDsa
    {
        readonly CngKey _key;

        public ECDsaCng(CngKey key)
        {
            _key = key;
            FromPrivate(((ECPrivateKeyParameters)key.Private).D);
        }

        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            _key.CheckPin();
            return base.SignData(data, hashAlgorithm);
        }

        public override byte[] ExportPkcs8PrivateKey() => _key.Exportable ? base.ExportPkcs8PrivateKey()
            : throw new CryptographicException("The requested operation is not supported.");

        public override ECParameters ExportParameters(bool includePrivateParameters) => !includePrivateParameters || _key.Exportable
            ? base.ExportParameters(includePrivateParameters) : throw new CryptographicException("The requested operation is not supported.");
    }
}
