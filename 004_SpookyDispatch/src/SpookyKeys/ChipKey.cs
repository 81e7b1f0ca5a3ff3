using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;


namespace SpookyKeys;

/// <summary>
/// The device key SPookY keeps sealed by YOUR computer's security chip -- and
/// the words (a RECOVERY CODE) that let anyone re-create it.
///
/// How the words work: 28 characters in 7 little groups, then a 4-character
/// check built from a hash of them.  The 28 characters are stretched (PBKDF2)
/// and then HKDF'd with a device label into the 32-byte DEVICE KEY; the code
/// itself is never stored anywhere.
///
/// The chip keeps the key RSA-WRAPPED -- encrypted with a second key that is
/// non-exportable, so anything that steals the key FILE still doesn't have
/// the key.
///
/// Windows only (this machine's security chip, via the CNG Platform Crypto
/// Provider).  On Linux the same key lives as a chmod-600 file (LinuxKey)
/// instead.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ChipKey
{
    private const string ProviderName = "Microsoft Platform Crypto Provider";
    private const string ChipKeyName = "GarroliaDeviceKey";   // the chip key's name
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    // Cache for the key FILE read: validated against the file's write stamp on
    // each Find(), cleared on the writes this process does, guarded by _gate.
    private static string? _cached;
    private static DateTime _cachedStamp;
    public static string? LastProblem { get; private set; } = "";  // why Find() came back empty
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", ".sys_core", "cache.dk");
    private static readonly byte[] FileTag = Encoding.ASCII.GetBytes("KDK1");  // KDK = garrolia device key

    private static CngProvider Tpm => new(ProviderName);

    /// <summary>True when the security chip answers on this machine.
    /// DETECTION, not reassurance: it answers "is there a chip here," NOT
    /// "is the chip being trusted."</summary>
    public static bool ChipAvailable()
    {
        // Exists returns false for a missing key but throws when the provider can't be opened. So
        // true means the chip answered, whether or not a key exists yet.
        try { CngKey.Exists(ChipKeyName, Tpm); return true; }
        catch { return false; }
    }

    /// <summary>The stored device key as lowercase hex, or null when this
    /// account has no SPookY key yet -- no key file, or the chip couldn't
    /// unwrap it (the reason is kept in <see cref="LastProblem"/>).</summary>
    public static string? Find()
    {
        lock (_gate)
        {
            try
            {
                string path = FilePath;
                // A missing file returns null without touching LastProblem, and drops the cache so
                // a restored file is read fresh.
                if (!File.Exists(path))
                { _cached = null; return null; }
                // The cache is reused only while the file's last-write stamp is unchanged. A
                // rewrite by another process sends the next call back to the chip.
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (_cached is not null && stamp == _cachedStamp)
                    return _cached;
                // Unwrap throws for a wrong tag, a bad length, a missing chip key or a ciphertext
                // the chip won't decrypt. All of these land in the catch below, which clears the
                // cache and records the message.
                byte[] key = Unwrap(File.ReadAllBytes(path));  // chip takes a beat
                _cached = Convert.ToHexString(key).ToLowerInvariant();
                _cachedStamp = stamp;
                // The hex string is what gets cached, so the raw bytes are zeroed as soon as they
                // are converted.
                CryptographicOperations.ZeroMemory(key);
                return _cached;
            }
            catch (Exception e)
            { _cached = null; LastProblem = e.Message; return null; }  // a key from another account/device fails HERE
        }
    }

    /// <summary>True when a SPookY key file is on disk.</summary>
    public static bool HasKeyFile()
    {
        try { if (File.Exists(FilePath)) return true; } catch { }
        return false;
    }

    /// <summary>Like Find(), but while a key file is on disk and no key could
    /// be read yet, retries once a second for up to <paramref name="seconds"/>
    /// seconds.  Cheap: returns the moment a key appears, and "no file" is one
    /// stat call.</summary>
    public static string? FindPatiently(int seconds)
    {
        string? node = Find();
        var stop = DateTime.UtcNow.AddSeconds(seconds);
        // Retries only while the file exists. With no file, or seconds at zero or below, only the
        // first Find runs. Each Find can itself take chip time, so the total can pass the limit.
        while (node is null && HasKeyFile() && DateTime.UtcNow < stop)
        {
            Thread.Sleep(1000);
            node = Find();
        }
        return node;
    }

    /// <summary>True when this Windows account already has a SPookY key in
    /// the security chip.</summary>
    public static bool SetUpBefore()
    {
        // Same probe as ChipAvailable, but here the answer is whether the named key exists; a
        // missing chip also reads as false.
        try { return CngKey.Exists(ChipKeyName, Tpm); }
        catch { return false; }
    }

    /// <summary>
    /// Create the chip key if needed (non-exportable: only this machine's chip
    /// can use it), wrap <paramref name="deviceKey"/> under it, and write the
    /// file.  Throws if this account's security chip isn't available.
    /// </summary>
    public static void Keep(byte[] deviceKey)
    {
        if (deviceKey is null || deviceKey.Length != 32)
            throw new ArgumentException("a device key is 32 bytes");

        // A 2048-bit key with OAEP-SHA256 gives a 256-byte ciphertext and takes at most 190 bytes
        // of plaintext, so the 32-byte key fits in one block.
        byte[] sealed_;
        using (CngKey key = ChipRsa(create: true))
        using (var rsa = new RSACng(key))
            sealed_ = rsa.Encrypt(deviceKey, RSAEncryptionPadding.OaepSHA256);

        // New file, then a rename -- a crash mid-write leaves the OLD key
        // file, not half one.
        string path = FilePath, tmp = path + ".new";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Layout: 4 tag bytes, the ciphertext length as a little-endian int32, then the
        // ciphertext. Unwrap reads the parts back in this order.
        using (var f = new BinaryWriter(File.Create(tmp)))
        { f.Write(FileTag); f.Write(sealed_.Length); f.Write(sealed_); }
        File.Move(tmp, path, overwrite: true);
        // Two writes inside the clock's stamp resolution can leave the same write stamp, so the
        // cache is dropped here rather than relying on the stamp check in Find.
        lock (_gate) { _cached = null; }  // next Find() re-reads rather than trusting its old stamp
    }

    /// <summary>Remove this device's keys: the key file and the chip key, the
    /// chip signing key, and the PIN file and PIN chip key.</summary>
    public static void Forget()
    {
        // The cache is dropped first, so no Find during or after the deletions returns the old
        // key.
        lock (_gate) { _cached = null; }

        // Each removal sits in its own try, so one failure doesn't stop the rest.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
        try
        {
            if (CngKey.Exists(ChipKeyName, Tpm))
            {
                using CngKey key = CngKey.Open(ChipKeyName, Tpm);
                key.Delete();
            }
        }
        catch { }
        try
        {
            if (CngKey.Exists(SignKeyName, Tpm))
            {
                using CngKey sign = CngKey.Open(SignKeyName, Tpm);
                sign.Delete();
            }
        }
        catch { }
        try { if (File.Exists(PinFilePath)) File.Delete(PinFilePath); } catch { }
        try
        {
            if (CngKey.Exists(PinKeyName, Tpm))
            {
                using CngKey pin = CngKey.Open(PinKeyName, Tpm);
                pin.Delete();
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------- internals

    /// <summary>Open the account's chip key, creating it when
    /// <paramref name="create"/> is set and none exists yet.</summary>
    private static CngKey ChipRsa(bool create)
    {
        // An existing key is always reused, never replaced. A new key could not decrypt files
        // already sealed under the old one.
        if (CngKey.Exists(ChipKeyName, Tpm))
            return CngKey.Open(ChipKeyName, Tpm);
        if (!create)
            throw new InvalidOperationException(
                "this Windows account has no SPookY key in the security chip.");
        // Non-exportable: the private half can't be copied out of this chip.
        var p = new CngKeyCreationParameters
        {
            Provider = Tpm,
            KeyUsage = CngKeyUsages.Decryption,
            ExportPolicy = CngExportPolicies.None,
        };
        // The key size goes to the provider as a 4-byte integer; 2048 bits is what makes the
        // stored ciphertext 256 bytes.
        p.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048),
                                         CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, ChipKeyName, p);
    }

    private static byte[] Unwrap(byte[] file)
    {
        using var r = new BinaryReader(new MemoryStream(file));
        byte[] tag = r.ReadBytes(4);
        if (tag.Length != 4 || tag[0] != FileTag[0] || tag[1] != FileTag[1] ||
            tag[2] != FileTag[2] || tag[3] != FileTag[3])
            throw new InvalidDataException("not a SPookY key file");
        // A negative length makes ReadBytes throw. A short file yields fewer bytes and decryption
        // fails. Both surface through Find's catch.
        byte[] sealed_ = r.ReadBytes(r.ReadInt32());
        // create: false, so reading a file never makes a fresh chip key, which couldn't open the
        // file anyway.
        using var key = ChipRsa(create: false);   // the chip does the private step
        using var rsa = new RSACng(key);
        return rsa.Decrypt(sealed_, RSAEncryptionPadding.OaepSHA256);
    }

    // ------------------------------------------------------------- signing key
    // An EC P-256 key that lives in the chip.  The key NEVER leaves the chip --
    // only signatures do.

    private const string SignKeyName = "GarroliaSignKey";           // the signing key's name in the chip
    private static string OldSignFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", ".sys_core", "cache.idx");

    /// <summary>The chip-resident signing key, opened (or created --
    /// non-exportable, signing-only).  Cross-process serialization is a named
    /// mutex, so concurrent callers don't collide inside the chip.
    /// created is true when THIS call made the key; the older signing-key
    /// file is deleted then.  Returns null when the chip key can't be used
    /// (no chip, or it answered garbage).</summary>
    public static ECDsa? SigningKey(out bool created)
    {
        created = false;
        // Local\ scopes the mutex to this logon session. It serializes open-or-create so two
        // processes don't both try to create the key.
        using var mtx = new Mutex(false, "Local\\GarroliaSignKey");
        // After 20 seconds without the mutex the call goes ahead anyway. Releasing a mutex that
        // isn't held throws, and the finally swallows that.
        try { mtx.WaitOne(TimeSpan.FromSeconds(20)); }
        catch (AbandonedMutexException) { }  // previous holder died -- fine, we own it now
        try
        {
            CngKey key;
            if (CngKey.Exists(SignKeyName, Tpm))
                key = CngKey.Open(SignKeyName, Tpm);
            else
            {
                // Non-exportable, signing-only: the private half can't be
                // copied out of this chip.
                var cp = new CngKeyCreationParameters
                {
                    Provider = Tpm,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None,
                };
                key = CngKey.Create(CngAlgorithm.ECDsaP256, SignKeyName, cp);
                // Set only on the create path; opening an existing key leaves it false.
                created = true;
                // The older signing-key file is retired once the chip key exists.
                try { if (File.Exists(OldSignFile)) File.Delete(OldSignFile); }
                catch { }
            }
            using (key)
                return new ECDsaCng(key);
        }
        catch { return null; }  // no chip answering -- the caller decides what's next
        finally { try { mtx.ReleaseMutex(); } catch { } }
    }

    /// <summary>True when this account has a chip signing key.</summary>
    public static bool HasChipSigningKey()
    {
        try { return CngKey.Exists(SignKeyName, Tpm); }
        catch { return false; }
    }

    // ------------------------------------------------------------------- PIN KEY
    // An OPTIONAL PIN on this machine: a second Platform Crypto Provider RSA
    // key created with the PIN, and a 32-byte PIN secret sealed under it.
    // File format: "KPK1" <int32 length> <bytes>.

    private const string PinKeyName = "GarroliaPinKey";      // chip PIN key (wrapping key); the file beside it is cache.pk
    private static string PinFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", ".sys_core", "cache.pk");
    private static readonly byte[] PinTag = Encoding.ASCII.GetBytes("KPK1");

    public enum PinResult { Ok, Wrong, LockedOut, NotSetUp, Broken }

    /// <summary>
    /// The PIN property is passed as a NUL-terminated UTF-16 string, hence the appended NUL.
    /// </summary>
    private static byte[] PinBytes(string pin) =>
        Encoding.Unicode.GetBytes(pin + "\0");

    public static bool HasPin()
    {
        try { return File.Exists(PinFilePath) && CngKey.Exists(PinKeyName, Tpm); }
        catch { return false; }
    }

    /// <summary>Client-side rules for a chip PIN.  null means fine; otherwise
    /// a plain-language reason.</summary>
    public static string? PinProblem(string pin)
    {
        // Lengths count UTF-16 characters. char.IsLetterOrDigit also accepts non-ASCII letters and
        // digits.
        if (pin is null || pin.Length < 6)
            return "A SPookY PIN needs at least 6 characters.";
        if (pin.Length > 32)
            return "A SPookY PIN can be at most 32 characters.";
        foreach (char c in pin)
            if (!char.IsLetterOrDigit(c))
                return "A SPookY PIN uses letters and numbers only.";
        return null;
    }

    // The PIN secret is HKDF from the same stretched code as the device key,
    // under a PIN-domain label.  It is only handed out when the code's device
    // key matches the key this machine holds.
    private static byte[] PinSecretFromCode(string typed)
    {
        // Verify runs first, so a mistyped code fails with a readable message before the
        // 600,000-round PBKDF2 is spent.
        byte[] seed = SeedBytes(Verify(typed));
        // Salt, 600,000 rounds, SHA-256, 32 bytes and the device label must match
        // DeviceKeyFromCode exactly. Otherwise the device key computed here never equals the kept
        // one, and every code is refused.
        byte[] k = Rfc2898DeriveBytes.Pbkdf2(seed, Encoding.ASCII.GetBytes("SPookY-recovery-v1"),
                                             600_000, HashAlgorithmName.SHA256, 32);
        byte[] device = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, Array.Empty<byte>(),
                                       Encoding.ASCII.GetBytes("SPookY-device-v1"));
        // Same stretched k as the device key but a different HKDF label, so one paper yields two
        // independent 32-byte values.
        byte[] pin = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, Array.Empty<byte>(),
                                    Encoding.ASCII.GetBytes("SPookY-pin-secret-v1"));
        string? here = Find();  // the device key as THIS machine holds it
        // Convert.ToHexString gives uppercase while Find returns lowercase, hence the
        // case-insensitive compare. When this machine holds no key, here is null and every code is
        // refused.
        bool mine = here is not null &&
                    string.Equals(Convert.ToHexString(device), here, StringComparison.OrdinalIgnoreCase);
        CryptographicOperations.ZeroMemory(seed);
        CryptographicOperations.ZeroMemory(k);
        CryptographicOperations.ZeroMemory(device);
        if (!mine)
        {
            CryptographicOperations.ZeroMemory(pin);
            throw new InvalidOperationException(
                "That recovery code is for a different SPookY key, not this " +
                "Windows account's. Check you have the right paper.");
        }
        return pin;
    }

    /// <summary>Set a PIN on THIS machine, using the recovery CODE (the same
    /// paper that unlocks the key; its characters are normalized like every
    /// code box).</summary>
    public static void SetPinWithCode(string pin, string recoveryCode)
    {
        string? why = PinProblem(pin);
        if (why is not null) throw new InvalidOperationException(why);
        byte[] secret = PinSecretFromCode(recoveryCode);
        try { KeepPinSecret(secret, pin); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>Change the chip PIN from the CURRENT PIN: the PIN secret is
    /// unlocked with the old PIN and sealed again under a new PIN key.  The
    /// SAME PIN set again is permitted.</summary>
    public static PinResult ChangePin(string oldPin, string newPin)
    {
        // The new PIN is checked before the old one is tried, so a rejected new PIN spends no
        // attempt in the chip.
        if (PinProblem(newPin) is not null) return PinResult.Broken;
        var r = UnlockPin(oldPin, out byte[]? secret);
        if (r != PinResult.Ok) return r;
        try { KeepPinSecret(secret!, newPin); }
        finally { CryptographicOperations.ZeroMemory(secret!); }
        return PinResult.Ok;
    }

    private static void KeepPinSecret(byte[] secret, string pin)
    {
        lock (_gate)
        {
            try
            {
                // CngKey.Create fails when the name is already taken, so the old PIN key is
                // removed first; its sealed file is rewritten below.
                if (CngKey.Exists(PinKeyName, Tpm))
                {
                    using CngKey old = CngKey.Open(PinKeyName, Tpm);
                    old.Delete();
                }
            }
            catch { }
            var p = new CngKeyCreationParameters
            {
                Provider = Tpm,
                KeyUsage = CngKeyUsages.Decryption,
                ExportPolicy = CngExportPolicies.None,
            };
            p.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048),
                                             CngPropertyOptions.None));
            p.Parameters.Add(new CngProperty("SmartCardPin", PinBytes(pin),
                                             CngPropertyOptions.None));
            // The handle is closed at once; the key is reopened below just to encrypt.
            using (CngKey.Create(CngAlgorithm.Rsa, PinKeyName, p)) { }
            byte[] sealed_;
            // Encrypting uses only the public half, so a silent open with no PIN prompt is enough
            // here.
            using (CngKey key = CngKey.Open(PinKeyName, Tpm, CngKeyOpenOptions.Silent))
            using (var rsa = new RSACng(key))
                sealed_ = rsa.Encrypt(secret, RSAEncryptionPadding.OaepSHA256);
            string path = PinFilePath, tmp = path + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var f = new BinaryWriter(File.Create(tmp)))
            { f.Write(PinTag); f.Write(sealed_.Length); f.Write(sealed_); }
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>Unlock the PIN secret with the PIN.  The returned secret
    /// belongs to the caller, who should zero it after use.</summary>
    public static PinResult UnlockPin(string pin, out byte[]? secret)
    {
        secret = null;
        // Needs both the file and the chip key; either one missing reads as NotSetUp.
        if (!HasPin()) return PinResult.NotSetUp;
        byte[] sealed_;
        try
        {
            using var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(PinFilePath)));
            byte[] tag = r.ReadBytes(4);
            if (tag.Length != 4 || tag[0] != PinTag[0] || tag[1] != PinTag[1] ||
                tag[2] != PinTag[2] || tag[3] != PinTag[3])
                return PinResult.Broken;
            // A damaged file is Broken, not Wrong, and no PIN attempt is spent on it.
            sealed_ = r.ReadBytes(r.ReadInt32());
        }
        catch { return PinResult.Broken; }
        try
        {
            using CngKey pin_key = CngKey.Open(PinKeyName, Tpm, CngKeyOpenOptions.Silent);
            // The provider takes the PIN from this property on the next use of
            // this handle.
            pin_key.SetProperty(new CngProperty("SmartCardPin", PinBytes(pin ?? ""),
                                                CngPropertyOptions.None));
            using var rsa = new RSACng(pin_key);
            secret = rsa.Decrypt(sealed_, RSAEncryptionPadding.OaepSHA256);
            // A decrypt that succeeds but isn't 32 bytes counts as Broken, not Ok.
            return secret.Length == 32 ? PinResult.Ok : PinResult.Broken;
        }
        catch (Exception e)
        {
            string m = e.Message ?? "";
            // Lockout is told apart from a wrong PIN only by keywords in the exception text; any
            // other failure is reported as Wrong.
            if (m.IndexOf("dictionary", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.IndexOf("time-out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return PinResult.LockedOut;
            return PinResult.Wrong;
        }
    }

    /// <summary>The key NODE behind a PIN: device key and unlocked PIN secret
    /// are joined and HKDF'd under a PIN domain label; returned as lowercase
    /// hex.</summary>
    public static string PinNode(string deviceKeyHex, byte[] pinSecret)
    {
        // Accepts either case; throws on an odd length or non-hex characters.
        byte[] dev = Convert.FromHexString(deviceKeyHex);
        // The 32-byte device key followed by the PIN secret, 64 bytes for a 32-byte secret. The
        // label keeps this node apart from the other HKDF outputs.
        byte[] joined = new byte[dev.Length + pinSecret.Length];
        dev.CopyTo(joined, 0);
        pinSecret.CopyTo(joined, dev.Length);
        byte[] node = HKDF.DeriveKey(HashAlgorithmName.SHA256, joined, 32,
                                     Array.Empty<byte>(), Encoding.ASCII.GetBytes("SPookY-pin-node-v1"));
        string hex = Convert.ToHexString(node).ToLowerInvariant();
        CryptographicOperations.ZeroMemory(dev);
        CryptographicOperations.ZeroMemory(joined);
        CryptographicOperations.ZeroMemory(node);
        return hex;
    }

    /// <summary>
    /// Open the explanation page in the browser with the given reason.</summary>
    public static void ShowWhyPage(string reason)
    {
        try { Process.Start(new ProcessStartInfo(
                  "https://keys-help.example/why?r=" + Uri.EscapeDataString(reason))
              { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>A new recovery code: 28 random characters in 7 groups of 4
    /// plus a 4-character check group, e.g. "K2M4-FD7Q-...-Z9XW".</summary>
    public static string NewCode()
    {
        var sb = new StringBuilder();
        // 32 symbols make GetInt32(32) exactly 5 bits each, so 28 characters carry 140 random
        // bits.
        for (int i = 0; i < 28; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(32)]);
        string data = sb.ToString();
        return Pretty(data + CheckGroup(data));
    }

    /// <summary>Normalize a typed/pasted code: uppercase, strip dashes and
    /// whitespace, map look-alikes (O->0, I and L->1).</summary>
    public static string CleanGroup(string typed)
    {
        var sb = new StringBuilder();
        // Uppercasing comes first so lowercase o, i and l are mapped too. U has no mapping and is
        // rejected later by Verify.
        foreach (char raw in (typed ?? "").ToUpperInvariant())
        {
            char c = raw switch { 'O' => '0', 'I' or 'L' => '1', _ => raw };
            if (c != '-' && !char.IsWhiteSpace(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Check a code's shape and check group.  Returns the 28-character
    /// data part; throws InvalidOperationException with a plain-language
    /// reason when something is off.  When single-character changes would make
    /// the check pass, the error NAMES the group(s) they fall in.</summary>
    public static string Verify(string typed)
    {
        string s = CleanGroup(typed);
        // Characters are checked before length, so a stray symbol is reported even when the count
        // is also off.
        foreach (char c in s)
            if (Alphabet.IndexOf(c) < 0)
                throw new InvalidOperationException(
                    $"'{c}' isn't used in recovery codes. Check your paper.");
        if (s.Length != 32)
            throw new InvalidOperationException(
                $"A recovery code has 32 characters (8 groups of 4); this has {s.Length}.");
        string data = s[..28], check = s[28..];
        if (CheckGroup(data) == check) return data;
        // The check failed: is it one mistyped character?  Try replacing each
        // position with every other alphabet character and collect the groups
        // where a replacement makes the check pass.
        var positions = new SortedSet<int>();
        char[] trial = s.ToCharArray();
        // This tries 32 x 31 = 992 single-character changes. Position i falls in group i/4+1: 0-3
        // is group 1, and 28-31 is the check group, 8. With only a 20-bit check, changes in
        // several groups can match by chance.
        for (int i = 0; i < 32; i++)
        {
            char orig = trial[i];
            foreach (char c in Alphabet)
            {
                if (c == orig) continue;
                trial[i] = c;
                string t = new string(trial);
                if (CheckGroup(t[..28]) == t[28..]) positions.Add(i / 4 + 1);
            }
            trial[i] = orig;
        }
        if (positions.Count == 1)
            throw new InvalidOperationException(
                $"Group {positions.Min} looks wrong. Check that group against your paper.");
        if (positions.Count > 1)
            throw new InvalidOperationException(
                "One of groups " + string.Join(", ", positions) + " looks wrong. " +
                "Check them against your paper.");
        throw new InvalidOperationException(
            "This code doesn't check out (more than one character looks wrong). " +
            "Check every group against your paper.");
    }

    /// <summary>SPookY's device key: 32 bytes from the code via PBKDF2 with
    /// the SPookY recovery salt, then HKDF with the SPookY device label.  THIS
    /// is what gets kept; the code itself is never stored anywhere.
    /// </summary>
    public static byte[] DeviceKeyFromCode(string typed)
    {
        // The salt is a fixed label, not random, so the same code yields the same key on every
        // machine. RecoveryCode.DeviceKey must keep these same steps.
        byte[] s = SeedBytes(Verify(typed));
        byte[] k = Rfc2898DeriveBytes.Pbkdf2(s, Encoding.ASCII.GetBytes("SPookY-recovery-v1"),
                                             600_000, HashAlgorithmName.SHA256, 32);
        byte[] device = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, Array.Empty<byte>(),
                                       Encoding.ASCII.GetBytes("SPookY-device-v1"));
        CryptographicOperations.ZeroMemory(s);
        CryptographicOperations.ZeroMemory(k);
        return device;
    }

    /// <summary>Derive the device key from the typed code and keep it on this
    /// machine (see Keep).</summary>
    public static void KeepFromCode(string typed)
    {
        byte[] k = DeviceKeyFromCode(typed);
        try { Keep(k); }
        finally { CryptographicOperations.ZeroMemory(k); }
    }

    /// <summary>The 4-character check group for a 28-character group:
    /// the first 20 bits of SHA-256("SPookY-code-v1:" + data), 5 bits per
    /// character.</summary>
    private static string CheckGroup(string data28)
    {
        byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes("SPookY-code-v1:" + data28));
        // These are the top 20 bits of the hash. Example: a hash starting AB CD EF gives 0xABCDE,
        // split into the 5-bit values 21, 15, 6, 30, which is "NF6Y".
        int bits = (h[0] << 12) | (h[1] << 4) | (h[2] >> 4);   // 20 bits
        var sb = new StringBuilder();
        for (int i = 3; i >= 0; i--)
            sb.Append(Alphabet[(bits >> (5 * i)) & 31]);
        return sb.ToString();
    }

    private static string Pretty(string s32)
    {
        var sb = new StringBuilder();
        // Expects a multiple of 4: 32 characters become 8 groups joined by 7 dashes, 39 characters
        // in all.
        for (int i = 0; i < s32.Length; i += 4)
        {
            if (i > 0) sb.Append('-');
            sb.Append(s32, i, 4);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Guards the Find cache and the PIN key rewrite.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>28 characters -> the 18-byte recovery seed (140 bits, 5 per
    /// character, most significant first; the last 4 bits stay zero).</summary>
    private static byte[] SeedBytes(string data28)
    {
        var bytes = new byte[18];
        int bit = 0;
        foreach (char c in data28)
        {
            int v = Alphabet.IndexOf(c);
            // Example: a first character Z (31 = 11111) sets bytes[0] to 0xF8. 28 x 5 = 140 bits
            // fill 17.5 of the 18 bytes.
            for (int i = 4; i >= 0; i--, bit++)
                if (((v >> i) & 1) != 0) bytes[bit / 8] |= (byte)(128 >> (bit % 8));
        }
        return bytes;
    }
}
