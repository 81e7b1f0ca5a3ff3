using System.Security.Cryptography;
using System.Text;

namespace SpookyKeys;

/// <summary>
/// Platform-neutral tools for the recovery CODE: create, verify and derive
/// the device key (used by LinuxKey).  Same alphabet, same checks and same
/// derivation as ChipKey, so the same code gives the same key everywhere.
/// </summary>
public static class RecoveryCode
{
    /// <summary>
    /// Must stay identical to ChipKey's alphabet, order included. Each character's index is its
    /// 5-bit value in both the seed and the check.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>A new recovery code: 28 random characters in 7 groups of 4
    /// plus a 4-character check group, e.g. "K2M4-FD7Q-...-Z9XW".</summary>
    public static string New()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < 28; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(32)]);
        string data = sb.ToString();
        return Pretty(data + CheckGroup(data));
    }

    /// <summary>Normalize a typed/pasted code: uppercase, strip dashes and
    /// whitespace, map look-alikes (O->0, I and L->1).</summary>
    public static string Clean(string typed)
    {
        var sb = new StringBuilder();
        // Lowercase is uppercased before mapping, so o, i and l map too. U is left as typed and
        // rejected by Verify.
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
        string s = Clean(typed);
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
        // Tries 32 x 31 = 992 single-character changes, including the check group itself:
        // positions 28-31 are group 8.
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
    public static byte[] DeviceKey(string typed)
    {
        byte[] s = SeedBytes(Verify(typed));
        // Salt, round count, hash, lengths and label must match ChipKey.DeviceKeyFromCode exactly,
        // or one code gives two different device keys.
        byte[] k = Rfc2898DeriveBytes.Pbkdf2(s, Encoding.ASCII.GetBytes("SPookY-recovery-v1"),
                                             600_000, HashAlgorithmName.SHA256, 32);
        byte[] device = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, Array.Empty<byte>(),
                                       Encoding.ASCII.GetBytes("SPookY-device-v1"));
        CryptographicOperations.ZeroMemory(s);
        CryptographicOperations.ZeroMemory(k);
        return device;
    }

    /// <summary>The 4-character check group for a 28-character group:
    /// the first 20 bits of SHA-256("SPookY-code-v1:" + data), 5 bits per
    /// character.</summary>
    private static string CheckGroup(string data28)
    {
        byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes("SPookY-code-v1:" + data28));
        // Same 20-bit check as ChipKey.CheckGroup, so a code made on either side verifies on the
        // other.
        int bits = (h[0] << 12) | (h[1] << 4) | (h[2] >> 4);   // 20 bits
        var sb = new StringBuilder();
        for (int i = 3; i >= 0; i--)
            sb.Append(Alphabet[(bits >> (5 * i)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// The length must be a multiple of 4, or Append reads past the end.
    /// </summary>
    private static string Pretty(string s32)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s32.Length; i += 4)
        {
            if (i > 0) sb.Append('-');
            sb.Append(s32, i, 4);
        }
        return sb.ToString();
    }

    /// <summary>28 characters -> the 18-byte recovery seed (140 bits, 5 per
    /// character, most significant first; the last 4 bits stay zero).</summary>
    private static byte[] SeedBytes(string data28)
    {
        // 28 characters give 140 bits; the final 4 bits of the 18th byte stay zero.
        var bytes = new byte[18];
        int bit = 0;
        foreach (char c in data28)
        {
            int v = Alphabet.IndexOf(c);
            for (int i = 4; i >= 0; i--, bit++)
                if (((v >> i) & 1) != 0) bytes[bit / 8] |= (byte)(128 >> (bit % 8));
        }
        return bytes;
    }
}
