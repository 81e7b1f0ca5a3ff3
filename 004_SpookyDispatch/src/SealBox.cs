using System.Security.Cryptography;
using System.Text;
using System.Numerics;

/// Reads and writes Garrolia's sealed boxes ("SPKBOX"). A random 32-byte content key
/// is wrapped with AES-GCM under an ECDH P-256 shared secret. The payload is sealed
/// with AES-GCM and then ChaCha20-Poly1305, under keys derived from the content key
/// by HKDF. Every step uses .NET's own primitives (HKDF, ECDiffieHellman, AesGcm,
/// ChaCha20Poly1305).
///
/// The node key is a string, but .NET imports keys as PKCS#8/SEC1, so the private
/// scalar is written out as a minimal DER SEC1 structure that the runtime imports
/// natively, with no ASN.1 library needed. The scalar is 48 bytes of
/// HKDF-SHA256(node key, no salt, "SPookY-keypair-v1") reduced to [1, n).
internal static class SealBox
{
    /// <summary>
    /// Each info string separates one key HKDF draws from a shared input. Changing a byte here
    /// makes existing boxes unreadable.
    /// </summary>
    static readonly byte[] INFO_AES = Encoding.ASCII.GetBytes("SPookY-AES-256-GCM-v2");
    static readonly byte[] INFO_CC = Encoding.ASCII.GetBytes("SPookY-ChaCha20-Poly1305-v2");
    static readonly byte[] WRAP_INFO = Encoding.ASCII.GetBytes("SPookY-wrap-v1");
    static readonly byte[] SELF_INFO = Encoding.ASCII.GetBytes("SPookY-selftag-v1");
    static readonly byte[] SELF_TRAILER = Encoding.ASCII.GetBytes("SPKSLF");

    /// <summary>
    /// Slice throws when off+len runs past the array, so a truncated box fails here instead of
    /// being read short.
    /// </summary>
    static byte[] Slice(byte[] a, int off, int len)
    {
        var b = new byte[len];
        Array.Copy(a, off, b, 0, len);
        return b;
    }
    static byte[] Cat(byte[] a, byte[] b) { var c = new byte[a.Length + b.Length]; a.CopyTo(c, 0); b.CopyTo(c, a.Length); return c; }

    static ECDiffieHellman LoadPriv(string nodeKey)
    {
        var scalar = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey),
            48, null, Encoding.UTF8.GetBytes("SPookY-keypair-v1"));
        // The 48 bytes are read unsigned and big-endian, so they are never taken as a negative
        // number.
        var p = new System.Numerics.BigInteger(scalar, isUnsigned: true, isBigEndian: true);
        // The leading 0 stops the hex parse from reading a value with its top bit set as negative.
        var n = System.Numerics.BigInteger.Parse("0ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551",
            System.Globalization.NumberStyles.HexNumber);
        // This reduces the scalar to 1..n-1, so it is never zero. The 16 bytes beyond 32 keep the
        // bias of the modulo small.
        p = p % (n - 1) + 1;
        var raw = p.ToByteArray(isUnsigned: true, isBigEndian: true);
        // The 32-byte scalar. The right-aligned copy restores the leading zero bytes of a small value.
        var key32 = new byte[32];
        Array.Copy(raw, 0, key32, 32 - raw.Length, raw.Length);
        // SEC1 ECPrivateKey DER: SEQ { INT 1, OCTETSTRING key32, [0] OID p256 }.
        var sec1 = new byte[51];
        int s = 0;
        // 0x31 is 49 content bytes: version INT (3), OCTET STRING header (2), 32 key bytes and the
        // 12-byte curve tag. That makes 51 bytes in all.
        sec1[s++] = 0x30; sec1[s++] = 0x31; sec1[s++] = 0x02; sec1[s++] = 0x01; sec1[s++] = 0x01;
        sec1[s++] = 0x04; sec1[s++] = 0x20;
        Array.Copy(key32, 0, sec1, s, 32); s += 32;
        var oid = new byte[] { 0xa0, 0x0a, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07 };
        Array.Copy(oid, 0, sec1, s, oid.Length);
        var e = ECDiffieHellman.Create();
        e.ImportECPrivateKey(sec1, out _);
        return e;
    }

    static byte[] Unseal(byte[] c, byte[] binding)
    {
        var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_AES);
        var ccKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_CC);
        // The layout is 8 header bytes, the AES-GCM nonce at 8, the ChaCha nonce at 20, and the
        // sealed bytes from 32.
        var n1 = Slice(c, 8, 12);
        var n2 = Slice(c, 20, 12);
        var ct3 = Slice(c, 32, c.Length - 32);
        int ctl = ct3.Length - 16;
        var ct = Slice(ct3, 0, ctl);
        var tag = Slice(ct3, ctl, 16);
        // ChaCha20Poly1305's .NET constructor takes the key.
        var opened = new byte[ctl];
        // The outer ChaCha20-Poly1305 layer is opened first. A failed tag throws a
        // CryptographicException and nothing is returned.
        using (var cc = new ChaCha20Poly1305(ccKey))
            cc.Decrypt(n2, ct, tag, opened);
        int ctl2 = opened.Length - 16;
        var inner = Slice(opened, 0, ctl2);
        var tag2 = Slice(opened, ctl2, 16);
        var pt = new byte[ctl2];
        // The opened bytes still end in the inner AES-GCM tag.
        using (var g = new AesGcm(aesKey, 16))
            g.Decrypt(n1, inner, tag2, pt);
        return pt;
    }

    /// <summary>
    /// The output is 32 header bytes, the plaintext and two 16-byte tags, so 100 plaintext bytes
    /// give 164.
    /// </summary>
    static byte[] Seal(byte[] pt, byte[] binding)
    {
        var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_AES);
        var ccKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_CC);
        // Both nonces are fresh on every call because the same content key seals every segment.
        var n1 = RandomNumberGenerator.GetBytes(12);
        var n2 = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[pt.Length];
        var tag = new byte[16];
        using (var g = new AesGcm(aesKey, 16))
            g.Encrypt(n1, pt, ct, tag);
        var inner = Cat(ct, tag);
        var outCt = new byte[inner.Length];
        var outTag = new byte[16];
        using (var cc = new ChaCha20Poly1305(ccKey))
            cc.Encrypt(n2, inner, outCt, outTag);
        var c3 = Cat(outCt, outTag);
        var o = new byte[32 + c3.Length];
        // Byte 6 is the format version (2) and byte 7 is zero.
        o[0] = 0x53; o[1] = 0x50; o[2] = 0x4F; o[3] = 0x4F; o[4] = 0x4B; o[5] = 0x59;
        o[6] = 0x02; o[7] = 0x00;
        Array.Copy(n1, 0, o, 8, 12);
        Array.Copy(n2, 0, o, 20, 12);
        Array.Copy(c3, 0, o, 32, c3.Length);
        return o;
    }

    /// <summary>
    /// Opens a sealed box addressed to this node's key: the sender's public point,
    /// the wrapped content key, then the sealed payload.
    /// </summary>
    public static byte[] Open(byte[] box, string nodeKey)
    {
        // Bytes 6 and 7 are skipped, so the self-tag flag is not checked here.
        if (box.Length < 8 || Encoding.ASCII.GetString(box, 0, 6) != "SPKBOX")
            throw new Exception("not a SPookY sealed box");
        using var priv = LoadPriv(nodeKey);
        int off = 8;
        // This is the 65-byte uncompressed sender point, with X at 1 and Y at 33.
        var sender = Slice(box, off, 65); off += 65;
        // The length of the wrapped key is stored as two bytes, big-endian.
        int slen = (box[off] << 8) | box[off + 1]; off += 2;
        var wrapped = Slice(box, off, slen); off += slen;
        var c = Slice(box, off, box.Length - off);
        using var senderKey = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Slice(sender, 1, 32), Y = Slice(sender, 33, 32) },
        });
        var senderPub = senderKey.PublicKey;
        // The secret is taken raw, so HKDF is the only derivation step and matches the sealing
        // side.
        var shared = priv.DeriveRawSecretAgreement(senderPub);
        var wkey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);
        // The wrap is AES-GCM laid out nonce|ct|tag.
        var wn = Slice(wrapped, 0, 12);
        // 28 is the 12-byte nonce plus the 16-byte tag, so a 60-byte wrap leaves the 32-byte
        // content key.
        var wct = Slice(wrapped, 12, wrapped.Length - 28);
        var wt = Slice(wrapped, wrapped.Length - 16, 16);
        var catra = new byte[wct.Length];
        using (var g = new AesGcm(wkey, 16))
            g.Decrypt(wn, wct, wt, catra);
        // A body sealed in pieces ("SPKSEG", the streamable form) opens piece by piece.
        return c.Length >= 20 && Encoding.ASCII.GetString(c, 0, 6) == "SPKSEG" ? SpookyDispatch.SpookyOpener.Unsegment(c, catra) : Unseal(c, catra);
    }

    static byte[] Segmented(byte[] data, byte[] ck, int segSize)
    {
        // Each piece adds 64 bytes. The capacity is only an estimate, and the stream grows past it
        // if needed.
        using var ms = new MemoryStream(data.Length + data.Length / segSize * 64 + 64);
        ms.Write(Encoding.ASCII.GetBytes("SPKSEG"));
        ms.WriteByte(3); ms.WriteByte(0);
        // The header is "SPKSEG", version 3, a zero byte, the segment size in 4 bytes big-endian,
        // then the total length in 8 bytes big-endian.
        for (int i = 3; i >= 0; i--) ms.WriteByte((byte)(segSize >> (8 * i)));
        for (int i = 7; i >= 0; i--) ms.WriteByte((byte)((long)data.Length >> (8 * i)));
        // 600 KiB of data in 256 KiB segments gives pieces of 256, 256 and 88 KiB. Empty data
        // writes the header only.
        for (int off = 0; off < data.Length; off += segSize)
        {
            int n = Math.Min(segSize, data.Length - off);
            // Every piece is sealed under the same content key, each with its own nonces.
            var piece = Seal(data.AsSpan(off, n).ToArray(), ck);
            for (int i = 3; i >= 0; i--) ms.WriteByte((byte)(piece.Length >> (8 * i)));
            ms.Write(piece);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A box sealed to this node's own public key, with a fresh ephemeral sender
    /// key. With pieces set the payload is sealed in 256 KiB segments ("SPKSEG").
    /// </summary>
    static byte[] SealToSelf(byte[] data, string nodeKey) => SealToSelf(data, nodeKey, false);

    static byte[] SealToSelf(byte[] data, string nodeKey, bool pieces)
    {
        using var priv = LoadPriv(nodeKey);
        var ck = RandomNumberGenerator.GetBytes(32);
        var ct = pieces ? Segmented(data, ck, 256 * 1024) : Seal(data, ck);
        // A new ephemeral key is made for every box, so wrap keys are not reused across boxes.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var shared = eph.DeriveRawSecretAgreement(priv.PublicKey);
        var wkey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);
        var wn = RandomNumberGenerator.GetBytes(12);
        var wct = new byte[ck.Length];
        var wt = new byte[16];
        using (var g = new AesGcm(wkey, 16))
            g.Encrypt(wn, ck, wct, wt);
        // The content key is cleared only after both the payload seal and the wrap have used it.
        CryptographicOperations.ZeroMemory(ck);
        var wrapped = Cat(wn, Cat(wct, wt));
        var q = eph.ExportParameters(false).Q;
        // Uncompressed point: 0x04, then X and Y, each left-padded to 32 bytes.
        var sender = new byte[1 + 64];
        sender[0] = 0x04;
        Array.Copy(q.X!, 0, sender, 1 + (32 - q.X!.Length), q.X.Length);
        Array.Copy(q.Y!, 0, sender, 33 + (32 - q.Y!.Length), q.Y.Length);
        // The wrap is 12+32+16 = 60 bytes, so its 2-byte length always fits.
        var o = new byte[6 + 1 + 1 + 65 + 2 + wrapped.Length + ct.Length];
        int i = 0;
        // These are the six bytes that Open and StripSelfTag check for, followed by version 1 and
        // a zero flags byte.
        o[i++] = 0x53; o[i++] = 0x50; o[i++] = 0x4B; o[i++] = 0x42; o[i++] = 0x4F; o[i++] = 0x58;
        o[i++] = 0x01; o[i++] = 0x00;
        Array.Copy(sender, 0, o, i, 65); i += 65;
        o[i++] = (byte)((wrapped.Length >> 8) & 0xFF); o[i++] = (byte)(wrapped.Length & 0xFF);
        Array.Copy(wrapped, 0, o, i, wrapped.Length); i += wrapped.Length;
        Array.Copy(ct, 0, o, i, ct.Length);
        return o;
    }

    static byte[] SelfKey(string nodeKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 32, null, SELF_INFO);

    /// <summary>
    /// The self-sealed box in segmented form, with its self-tag flag set and
    /// followed by an HMAC-SHA256 over the box and the "SPKSLF" trailer.
    /// </summary>
    public static byte[] SealToSelfTaggedStreamable(byte[] data, bool received = true) =>
        SealToSelfTagged(data, true, received);

    /// The same, sealed in one piece.
    public static byte[] SealToSelfTagged(byte[] data, bool received = true) => SealToSelfTagged(data, false, received);

    static byte[] SealToSelfTagged(byte[] data, bool pieces, bool received)
    {
        var nodeKey = DeviceKey.FindNodeKey() ?? throw new Exception("no SPookY device key on this computer");
        var box = SealToSelf(data, nodeKey, pieces);
        // The flags are set before the HMAC is computed, so the tag covers them. 0x02 marks a
        // self-tagged box and 0x08 a received one.
        box[7] |= (byte)(0x02 | (received ? 0x08 : 0));
        byte[] tag;
        using (var hm = new HMACSHA256(SelfKey(nodeKey)))
            tag = hm.ComputeHash(box);
        // The output is the box, then 32 bytes of HMAC, then the 6-byte trailer.
        var o = new byte[box.Length + 32 + 6];
        box.CopyTo(o, 0);
        tag.CopyTo(o, box.Length);
        SELF_TRAILER.CopyTo(o, box.Length + 32);
        return o;
    }

    /// <summary>
    /// The inner sealed box if this data carries HMAC_SHA256(self key, box) + "SPKSLF";
    /// null when it is not one of our own.
    /// </summary>
    public static byte[] StripSelfTag(byte[] c, string nodeKey)
    {
        // 46 bytes is the smallest tagged form: 8 header bytes, 32 MAC bytes and 6 trailer bytes.
        if (c.Length < 46 || Encoding.ASCII.GetString(c, 0, 6) != "SPKBOX" || (c[7] & 0x02) == 0) return null;
        if (Encoding.ASCII.GetString(c, c.Length - 6, 6) != "SPKSLF") return null;
        int bl = c.Length - 6 - 32;
        var inner = Slice(c, 0, bl);
        byte[] mac;
        using (var hm = new HMACSHA256(SelfKey(nodeKey)))
            mac = hm.ComputeHash(inner);
        // A fixed-time compare means timing does not show how many leading bytes matched.
        return CryptographicOperations.FixedTimeEquals(mac, Slice(c, bl, 32)) ? inner : null;
    }
}
