using System.Security.Cryptography;
using System.Text;

#pragma warning disable CA1416

// == The Rolodex ==========================================================================
//
// Who this device has agreed, in person, holds which public key.
//
// The file is sealed with AES-GCM under a key derived from this machine's node key,
// so it is unreadable off a bare disk and on another device.

static class Rolodex
{
    const string Purpose = "SPookY-rolodex-wrap-v1";

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                           ".config", ".sys_core", "cache.lst");

    public static bool Load()
    {
        byte[]? wrapKey = DeviceKey.LocalKey(Purpose);
        if (wrapKey is null)
        {
            Problem = OperatingSystem.IsWindows()
                ? "this computer has no SPookY device key yet. Install the SPookY Helper first."
                : "this user has no SPookY device key yet. Run: ./GarroliaLink setup";
            return false;
        }

        try
        {
            // A missing file is a first run, an empty Rolodex rather than an error.
            if (!System.IO.File.Exists(FilePath))
            {
                Entries = new System.Collections.Generic.List<Entry>();
                return true;
            }

            byte[] file = System.IO.File.ReadAllBytes(FilePath);
            byte[] nonce = file[..12];
            byte[] tag = file[12..28];
            byte[] cipher = file[28..];
            byte[] plain = new byte[cipher.Length];

            using AesGcm aes = new AesGcm(wrapKey, 16);
            aes.Decrypt(nonce, cipher, tag, plain);

            // Entries is replaced only after decryption succeeds. On failure the previous list
            // stays.
            Entries = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Entry>>(plain)
                    ?? new System.Collections.Generic.List<Entry>();
            CryptographicOperations.ZeroMemory(plain);
            return true;
        }
        catch (Exception)
        {
            Problem = "the Rolodex file (" + FilePath + ") doesn't match this computer's device key, or has been altered.";
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    // Written to a temporary file first and moved over the old one, so a failed write
    // never leaves a half-written store behind.
    public static void Save()
    {
        // Precondition: a node key exists. Without one LocalKey returns null and the AesGcm
        // constructor throws.
        byte[] wrapKey = DeviceKey.LocalKey(Purpose)!;
        byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Entries);
        // The wrap key is the same on every save, so each save must draw a fresh nonce. Reusing
        // one under AES-GCM exposes the plaintext.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] cipher = new byte[plain.Length];
        using (AesGcm aes = new AesGcm(wrapKey, 16))
            aes.Encrypt(nonce, plain, cipher, tag);
        CryptographicOperations.ZeroMemory(plain);
        CryptographicOperations.ZeroMemory(wrapKey);

        byte[] sealed_ = new byte[12 + 16 + cipher.Length];
        nonce.CopyTo(sealed_, 0);
        tag.CopyTo(sealed_, 12);
        cipher.CopyTo(sealed_, 28);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string temp = FilePath + ".tmp";
        System.IO.File.WriteAllBytes(temp, sealed_);
        // Overwrites the old file in one step.
        System.IO.File.Move(temp, FilePath, true);
    }

    // Match on the key, not just the email: keys are the source of truth here, emails are just a
    // convenient way to look one up.
    public static Entry? ByKey(byte[] publicKey)
    {
        // Base64 of the same bytes is always the same string, so exact string equality matches
        // exact keys.
        string key = Convert.ToBase64String(publicKey);
        return Entries.Find(e => e.PublicKey == key);
    }

    public static Entry? ByEmail(string email)
    {
        // Returns only the first match. Someone with several devices needs DevicesOf.
        return Entries.Find(e => string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // Every device confirmed under `email` - a person can have more than one. Entries without a
    // key yet are skipped: there is nothing there to verify a link against.
    public static System.Collections.Generic.List<Entry> DevicesOf(string email)
    {
        return Entries.FindAll(e =>
            e.PublicKey != "" && string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Changes memory only; call Save to keep it.
    /// </summary>
    public static void Add(string name, string email, byte[] publicKey)
    {
        string key = Convert.ToBase64String(publicKey);

        // Keep the device name and type already recorded for this key.
        Entry? machine = Entries.Find(e => e.PublicKey == key && EmailMatches(e, email));

        string deviceName = machine?.DeviceName ?? "";
        // The device name is kept only for the same key under the same email. The type may come
        // from that key under any email.
        string deviceType = machine?.DeviceType
                         ?? Entries.Find(e => e.PublicKey == key)?.DeviceType ?? "";
        // Drops this email's placeholder with no key and any older entry for the same key. Other
        // devices under the email, and this key under other emails, are kept.
        Entries.RemoveAll(e => EmailMatches(e, email) && (e.PublicKey == key || e.PublicKey == ""));
        Entries.Add(new Entry
        {
            Name = name.Trim(),
            Email = email.Trim(),
            DeviceId = DeviceKey.IdOf(publicKey),
            PublicKey = key,
            Confirmed = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            DeviceName = deviceName,
            DeviceType = deviceType
        });
    }

    static bool EmailMatches(Entry e, string email)
    {
        return string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void Remove(string email)
    {
        // Removes every device and placeholder under the email.
        Entries.RemoveAll(e => string.Equals(e.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static void Show()
    {
        if (Entries.Count == 0)
        {
            Console.WriteLine("Your Rolodex is empty. People are added after you confirm a safety code with them.");
            return;
        }

        System.Console.WriteLine();
        System.Console.WriteLine($"  {"Name / organization",-24} {"Email",-30} {"Device ID",-16} {"Status",-10} Confirmed");
        System.Console.WriteLine($"  {new string('-', 24)} {new string('-', 30)} {new string('-', 16)} {new string('-', 10)} {new string('-', 16)}");
        foreach (Entry e in Entries)
        {
            System.Console.WriteLine($"  {Cut(e.Name, 24),-24} {Cut(e.Email, 30),-30} {(e.DeviceId == "" ? "-" : e.DeviceId),-16} {(e.PublicKey == "" ? "not yet" : "verified"),-10} {e.Confirmed}");
        }
        System.Console.WriteLine();
    }

    // Shorten to `n` characters, marking the cut with "~".
    static string Cut(string s, int n)
    {
        // n must be at least 1, e.g. Cut("abcdef", 4) gives "abc~".
        return s.Length > n ? s[..(n - 1)] + "~" : s;
    }


    // The property names are the stored JSON's field names; renaming one would
    // orphan every entry already saved.
    public class Entry
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string Confirmed { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string DeviceType { get; set; } = "";
    }

    public static System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();
    public static string Problem = "";
}
