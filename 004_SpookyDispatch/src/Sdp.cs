/*
 * Reads a peer connection's local and remote session descriptions through Rtc, takes the first
 * fingerprint line from each, and hashes the ordered pair into a twelve-digit code grouped in
 * fours. It can also print the selected candidate pair for each end.
 */
using System;
using System.Security.Cryptography;
using System.Text;

static class Sdp
{
    // A card you hold up to the video call. Both ends derive it from the two
    // DTLS fingerprints in the session descriptions, ordered so that both
    // machines compute the same value.
    public static string SafetyCode(int pc)
    {
        var local = FingerprintOf(Local(pc));
        var remote = FingerprintOf(Remote(pc));
        if (local == "" || remote == "") return "(unavailable)";
        // Ordinal ordering gives both machines the same pair string, because each sees the other's
        // local fingerprint as its remote one.
        var pair = String.CompareOrdinal(local, remote) < 0
            ? local + "|" + remote : remote + "|" + local;
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes("SPookY-safety-v1|" + pair));
        ulong n = 0;
        // Folds the first eight hash bytes big-endian into 64 bits. The modulo keeps the last
        // twelve decimal digits, zero-padded, so 42 shows as 0000-0000-0000.
        for (int i = 0; i < 8; i++) n = (n << 8) | hash[i];
        var digits = (n % 1_000_000_000_000UL).ToString("D12");
        return digits[..4] + "-" + digits[4..8] + "-" + digits[8..12];
    }

    // a=fingerprint:sha-256 48:3E:...  ->  the 48:3E:...
    static string FingerprintOf(string sdp)
    {
        foreach (var line in sdp.Split('\n'))
        {
            var l = line.Trim();
            if (l.StartsWith("a=fingerprint:", StringComparison.OrdinalIgnoreCase))
                return l[14..].Trim().ToUpperInvariant();
        }
        return "";
    }

    public static string Remote(int pc)
    {
        var buf = new byte[16384];
        int w = Rtc.rtcGetRemoteDescription(pc, buf, buf.Length);
        // A non-positive length from Rtc means no description.
        if (w <= 0) return "";
        return Encoding.UTF8.GetString(buf, 0, w).TrimEnd('\0');
    }

    public static string Local(int pc)
    {
        var buf = new byte[16384];
        int w = Rtc.rtcGetLocalDescription(pc, buf, buf.Length);
        if (w <= 0) return "";
        return Encoding.UTF8.GetString(buf, 0, w).TrimEnd('\0');
    }

    public static void ShowPath(int pc)
    {
        var local = new byte[256];
        var remote = new byte[256];
        // Nothing is printed when the call returns negative.
        if (Rtc.rtcGetSelectedCandidatePair(pc, local, local.Length, remote, remote.Length) >= 0)
        {
            Console.WriteLine("  Path this end:  " + Str(local));
            Console.WriteLine("  Path other end: " + Str(remote));
        }
    }

    static string Str(byte[] b) => Encoding.UTF8.GetString(b).TrimEnd('\0');
}
