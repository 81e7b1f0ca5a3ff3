using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;

namespace SpookyDispatch;

// The SPookY stamps, which decide which boxes are accepted.
// A box issued through SPookY carries a signature the keeper's own public key checks;
// a box that never came from SPookY fails it.
// The key is written into the program itself, so nothing here needs a server.
public static class SpookyStamp
{
    // The keeper's public key, P-256, as a 65-byte uncompressed point.
    private static readonly byte[] SPOOKY_PUB = Convert.FromBase64String(
        "BLGrlNxB/8DwX+Hnk7M1jTsC5FLnM0J/Y3lNMbBxX8kwlbFXH7h5Q7xVstkIG8qxl7pTMNt7rPKvdl2tiC2lx3E=");

    private static readonly byte[] STAMP_TRAILER = Encoding.ASCII.GetBytes("SPKSTM");
    private static readonly byte[] SELF_TRAILER = Encoding.ASCII.GetBytes("SPKSLF");
    /// <summary>
    /// A stamp is 137 bytes: the first 73 are signed (a version byte, 8 bytes, the box's SHA-256 at
    /// 9, then 32 more) and the last 64 are the signature.
    /// </summary>
    private const int STAMP_LEN = 1 + 8 + 32 + 32 + 64;
    private const int SELF_LEN = 32;
    public const string NOT_SPOOKY = "this file wasn't issued through SPookY";

    private static readonly byte[] SELF_INFO = Encoding.ASCII.GetBytes("SPookY-selftag-v1");

    private static byte[] Sub(byte[] a, int off, int len)
    {
        byte[] b = new byte[len];
        Array.Copy(a, off, b, 0, len);
        return b;
    }

    private static bool IsBoxBytes(byte[] c)
    {
        return c.Length > 8 && c[0] == 0x53 && c[1] == 0x50 && c[2] == 0x4B && c[3] == 0x42 && c[4] == 0x4F && c[5] == 0x58;
    }

    private static bool EndsWith(byte[] c, byte[] t)
    {
        if (c.Length < t.Length) return false;
        for (int i = 0; i < t.Length; i++)
            if (c[c.Length - t.Length + i] != t[i]) return false;
        return true;
    }

    // This node's own tag key, derived from the key it holds, with nothing stored.
    private static byte[] SelfKey(string nodeKey)
    {
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), SELF_LEN, null, SELF_INFO);
    }

    // A box stamped by SPookY, or tagged with this node's own key, comes back without
    // its stamp or tag; any other box throws.
    public static byte[] CheckAndStrip(byte[] c, string nodeKey)
    {
        // Bytes that are not a box come back unchanged, with no check at all.
        if (!IsBoxBytes(c)) return c; // a file that is not a SPookY box at all: nothing to check
        // A stamped file is the box, the 137-byte stamp and the 6-byte trailer, marked by bit 0 of
        // byte 7; the length test leaves more than 8 bytes of box.
        if ((c[7] & 1) != 0 && c.Length > STAMP_LEN + 6 + 8 && EndsWith(c, STAMP_TRAILER))
        {
            int boxLen = c.Length - 6 - STAMP_LEN;
            byte[] stamp = Sub(c, boxLen, 1 + 8 + 32 + 32);
            byte[] sig = Sub(c, boxLen + 73, 64);
            if (stamp[0] != 1) throw new Exception("unknown SPookY stamp version");
            // The signature covers only the stamp; the hash compare below ties it to these box
            // bytes, byte 7 and its flag included.
            using (var pub = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Sub(SPOOKY_PUB, 1, 32), Y = Sub(SPOOKY_PUB, 33, 32) } }))
                if (!pub.VerifyData(stamp, sig, HashAlgorithmName.SHA256)) throw new Exception(NOT_SPOOKY);
            byte[] box = Sub(c, 0, boxLen);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(box), Sub(stamp, 9, 32)))
                throw new Exception("this file was changed after SPookY stamped it");
            return box;
        }
        // A self-tagged file is the box, a 32-byte HMAC and the 6-byte trailer, marked by bit 1.
        // With no nodeKey this path is skipped and the file is refused.
        if ((c[7] & 2) != 0 && nodeKey != null && c.Length > 6 + 8 + SELF_LEN && EndsWith(c, SELF_TRAILER))
        {
            int boxLen = c.Length - 6 - SELF_LEN;
            byte[] box = Sub(c, 0, boxLen);
            // The HMAC is recomputed over the box as it stands, flag bit set, the same bytes
            // AddSelfTag hashed.
            using (var h = new HMACSHA256(SelfKey(nodeKey)))
            {
                if (!CryptographicOperations.FixedTimeEquals(h.ComputeHash(box), Sub(c, boxLen, SELF_LEN)))
                    throw new Exception(NOT_SPOOKY); // another key sealed it: not ours
            }
            return box;
        }
        // A box with neither a valid stamp nor a valid self tag always throws.
        throw new Exception(NOT_SPOOKY);
    }

    // A package's stamp, signed over the package's hash only, for files too large to
    // read whole. 137 bytes, version 2.
    public static bool VerifyPackageStamp(byte[] stamp, byte[] pkgHash)
    {
        // Only version 2 is taken here, so a version-1 box stamp is refused; bad input returns
        // false rather than throwing.
        if (stamp == null || stamp.Length != STAMP_LEN || stamp[0] != 2) return false;
        using (var pub = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Sub(SPOOKY_PUB, 1, 32), Y = Sub(SPOOKY_PUB, 33, 32) } }))
            if (!pub.VerifyData(Sub(stamp, 0, 73), Sub(stamp, 73, 64), HashAlgorithmName.SHA256)) return false;
        // FixedTimeEquals also returns false when pkgHash is not 32 bytes.
        return CryptographicOperations.FixedTimeEquals(Sub(stamp, 9, 32), pkgHash);
    }

    public static byte[] AddSelfTag(byte[] box, string nodeKey)
    {
        // flag bit 1, then this node's HMAC over the flagged box, then the trailer
        byte[] stamped = (byte[])box.Clone();
        // The flag is set before the HMAC so the tag covers it; the clone leaves the caller's box
        // as it was.
        stamped[7] = (byte)(stamped[7] | 2);
        byte[] tag;
        using (var h = new HMACSHA256(SelfKey(nodeKey)))
            tag = h.ComputeHash(stamped);
        // The result is the box plus 38 bytes: 32 of tag and 6 of trailer.
        byte[] outp = new byte[stamped.Length + SELF_LEN + 6];
        Array.Copy(stamped, 0, outp, 0, stamped.Length);
        Array.Copy(tag, 0, outp, stamped.Length, SELF_LEN);
        Array.Copy(SELF_TRAILER, 0, outp, stamped.Length + SELF_LEN, 6);
        return outp;
    }
}
