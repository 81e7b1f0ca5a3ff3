// STAND-IN for AesGcm, ChaCha20Poly1305, HKDF and Rfc2898DeriveBytes.Pbkdf2, which Mono (net48) lacks.
// Compiled into the net48 programs only, with the members the SPookY code calls; BouncyCastle does the work.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    /// <summary>An AEAD cipher as .NET's AesGcm and ChaCha20Poly1305 present one: the tag kept apart.</summary>
    public abstract class AeadStandIn : IDisposable
    {
        readonly byte[] _key;
        protected AeadStandIn(byte[] key) => _key = (byte[])key.Clone();
        protected abstract IAeadCipher Cipher();

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            var c = Cipher();
            c.Init(true, new AeadParameters(new KeyParameter(_key), tag.Length * 8, nonce.ToArray(), associatedData.ToArray()));
            var output = new byte[c.GetOutputSize(plaintext.Length)];
            int n = c.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
            c.DoFinal(output, n);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, tag.Length).CopyTo(tag);
            CryptographicOperations.ZeroMemory(output);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            var c = Cipher();
            c.Init(false, new AeadParameters(new KeyParameter(_key), tag.Length * 8, nonce.ToArray(), associatedData.ToArray()));
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            var output = new byte[c.GetOutputSize(input.Length)];
            try
            {
                int n = c.ProcessBytes(input, 0, input.Length, output, 0);
                c.DoFinal(output, n);
            }
            catch (InvalidCipherTextException) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag."); }
            output.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
            CryptographicOperations.ZeroMemory(output);
        }

        public void Dispose() => CryptographicOperations.ZeroMemory(_key);
    }

    public sealed class AesGcm : AeadStandIn
    {
        public AesGcm(byte[] key, int tagSizeInBytes) : base(key) { }
        protected override IAeadCipher Cipher() => new GcmBlockCipher(new AesEngine());
    }

    public sealed class ChaCha20Poly1305 : AeadStandIn
    {
        public ChaCha20Poly1305(byte[] key) : base(key) { }
        protected override IAeadCipher Cipher() => new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
    }

    public static class HKDF
    {
        public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt = null, byte[]? info = null)
        {
            var g = new HkdfBytesGenerator(Digest(hashAlgorithmName));
            g.Init(new HkdfParameters(ikm, salt == null || salt.Length == 0 ? null : salt, info));
            var okm = new byte[outputLength];
            g.GenerateBytes(okm, 0, outputLength);
            return okm;
        }

        internal static IDigest Digest(HashAlgorithmName name) =>
            name == HashAlgorithmName.SHA256 ? new Sha256Digest()
            : name == HashAlgorithmName.SHA512 ? new Sha512Digest()
            : throw new CryptographicException("hash not supported here: " + name.Name);
    }

    public class Rfc2898DeriveBytes
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var g = new Pkcs5S2ParametersGenerator(HKDF.Digest(hashAlgorithm));
            g.Init(password, salt, iterations);
            return ((KeyParameter)g.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}
