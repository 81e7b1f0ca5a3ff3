using System.Security.Cryptography;
using System.Text;

#pragma warning disable CA1416

// == The device's signing key ======================================================
//
// Every GarroliaLink is signed with the key that lets this device act for this user to
// the mailbox.
//
// On Windows the SPookY Helper supplies it when it has one. Otherwise the key is a
// local file, sealed with AES-GCM under a key derived from this machine's node key.

static class DeviceKey
{
    static ECDsa _key = null!;

    public static byte[] PublicKey = System.Array.Empty<byte>(); // SubjectPublicKeyInfo
    public static string Id = "";                   // short fingerprint, the one people read
    public static bool Created;
    public static string Problem = "";

    public static bool Load()
    {
        string? nodeKey = FindNodeKey();
        if (nodeKey is null)
        {
            Problem = OperatingSystem.IsWindows()
                ? "this computer has no SPookY device key yet. Install the SPookY Helper first."
                : "this user has no SPookY device key yet. Run: ./GarroliaLink setup";
            return false;
        }

        // On Windows prefer the helper's key; without one, fall back to the sealed local file.
        if (OperatingSystem.IsWindows() && SpookyKeys.ChipKey.SigningKey(out bool newKey) is { } chipKey)
        {
            _key = chipKey;
            Created = newKey;
            PublicKey = _key.ExportSubjectPublicKeyInfo();
            Id = IdOf(PublicKey);
            return true;
        }

        byte[] material = System.Text.Encoding.UTF8.GetBytes(nodeKey);
        // The info string is part of the derivation. Changing it makes every existing cache.idx
        // fail to decrypt, which replaces the signing key.
        byte[] wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, material, 32, System.Array.Empty<byte>(),
                                        System.Text.Encoding.ASCII.GetBytes("SPookY-signkey-wrap-v1"));

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                  ".config", ".sys_core");
        string path = Path.Combine(dir, "cache.idx");

        try
        {
            if (File.Exists(path))
            {
                byte[] file = File.ReadAllBytes(path);
                // A file shorter than 28 bytes fails in these slices with an
                // ArgumentOutOfRangeException rather than a CryptographicException. It skips the
                // delete above, so Load reports Problem and returns false with the file left in
                // place.
                byte[] nonce = file[..12];
                byte[] tag = file[12..28];
                byte[] cipher = file[28..];
                byte[] plain = new byte[cipher.Length];
                try
                {
                    using AesGcm aes = new AesGcm(wrapKey, 16);
                    aes.Decrypt(nonce, cipher, tag, plain);

                    _key = ECDsa.Create();
                    _key.ImportPkcs8PrivateKey(plain, out _);
                }
                catch (CryptographicException)
                {
                    // Not sealed under this machine's key: drop it and make a fresh one.
                    _key?.Dispose();
                    _key = null!;
                    // Deleting here and falling through to a fresh key gives this device a new
                    // public key and Id. Contacts who confirmed the old key will no longer find it
                    // in their Rolodex.
                    File.Delete(path);
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }

            if (_key is null)
            {
                _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                byte[] pkcs8 = _key.ExportPkcs8PrivateKey();

                byte[] nonce = RandomNumberGenerator.GetBytes(12);
                byte[] tag = new byte[16];
                byte[] cipher = new byte[pkcs8.Length];
                using (AesGcm aes = new AesGcm(wrapKey, 16))
                    aes.Encrypt(nonce, pkcs8, cipher, tag);
                CryptographicOperations.ZeroMemory(pkcs8);

                Directory.CreateDirectory(dir);
                // Layout is a 12-byte nonce, a 16-byte tag, then the ciphertext, e.g. a 138-byte
                // PKCS#8 blob becomes a 166-byte file. Load slices at the same 12 and 28 offsets.
                byte[] sealed_ = new byte[12 + 16 + cipher.Length];
                nonce.CopyTo(sealed_, 0);
                tag.CopyTo(sealed_, 12);
                cipher.CopyTo(sealed_, 28);
                File.WriteAllBytes(path, sealed_);
                Created = true;
            }
        }
        catch (Exception)
        {
            Problem = "the signing key file (" + path + ") doesn't match this computer's device key, or is damaged.";
            return false;
        }
        finally
        {
            // Runs on every path, so the derived wrap key never outlives Load.
            CryptographicOperations.ZeroMemory(wrapKey);
        }

        PublicKey = _key.ExportSubjectPublicKeyInfo();
        Id = IdOf(PublicKey);
        return true;
    }

    public static byte[] Sign(byte[] data)
    {
        // Precondition: Load returned true. Before that _key is null.
        return _key.SignData(data, HashAlgorithmName.SHA256);
    }

    // A deterministic HKDF descendant of the node key for `purpose`, for data sealed on
    // this machine. Null when there is no node key.
    public static byte[]? LocalKey(string purpose)
    {
        string? nodeKey = FindNodeKey();
        if (nodeKey is null) return null;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 32,
                              System.Array.Empty<byte>(), Encoding.ASCII.GetBytes(purpose));
    }

    public static string IdOf(byte[] publicKey)
    {
        // The first 6 bytes of the hash give 12 upper-case hex digits, grouped 4-4-4 like
        // "1A2B-3C4D-5E6F".
        string hex = Convert.ToHexString(SHA256.HashData(publicKey), 0, 6);
        return hex[..4] + "-" + hex[4..8] + "-" + hex[8..12];
    }

    // The media player's key: found as Garrolia finds it (the chip), and, for a PIN-locked box, the
    // key behind the PIN that Garrolia hands over.
    public static string? PinKey;

    public static string? ReadNodeKey() => SpookyKeys.ChipKey.FindPatiently(10);

    // What a bare segmented file (spookify) is sealed under: this machine's node key.
    public static byte[] Binding() =>
        Encoding.UTF8.GetBytes(ReadNodeKey() ?? throw new InvalidOperationException("this machine has no SPookY key"));

    // Windows asks the SPookY Helper (SpookyKeys.ChipKey); other systems read
    // SpookyKeys.LinuxKey.
    internal static string? FindNodeKey()
    {
        return OperatingSystem.IsWindows()
            ? SpookyKeys.ChipKey.Find()
            : SpookyKeys.LinuxKey.Find();
    }
}
