using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Numerics;

namespace SpookyDispatch;

// The SPookY cryptography, kept in step with the website's crypto.mjs and the
// extension. A box can be opened with the matching key, sealed to a public key, or
// sealed to this device's own key.
public static class SpookyOpener
{
    /// <summary>
    /// The three info labels keep the AES key, the ChaCha key and the wrap key apart even where
    /// they come from the same secret; a label that differs on either side gives a different key,
    /// and every tag check fails.
    /// </summary>
    private static readonly byte[] INFO_AES = Encoding.ASCII.GetBytes("SPookY-AES-256-GCM-v2");
    private static readonly byte[] INFO_CC = Encoding.ASCII.GetBytes("SPookY-ChaCha20-Poly1305-v2");
    private static readonly byte[] WRAP_INFO = Encoding.ASCII.GetBytes("SPookY-wrap-v1");

    private static byte[] Slice(byte[] a, int off, int len)
    {
        byte[] b = new byte[len];
        Array.Copy(a, off, b, 0, len);
        return b;
    }

    private static byte[] Cat(byte[] a, byte[] b)
    {
        byte[] c = new byte[a.Length + b.Length];
        Array.Copy(a, 0, c, 0, a.Length);
        Array.Copy(b, 0, c, a.Length, b.Length);
        return c;
    }

    // The key pair is made deterministically from the key the node holds (P-256, 48
    // bytes reduced under the group order), so the same node key always gives the
    // same key pair, and the private half is never written anywhere.
    private static ECDiffieHellman LoadPriv(string nodeKey)
    {
        // 48 bytes are drawn for a 256-bit scalar, so the reduction below leaves little bias.
        byte[] okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 48, null, Encoding.UTF8.GetBytes("SPookY-keypair-v1"));
        BigInteger raw = new BigInteger(okm, isUnsigned: true, isBigEndian: true);
        BigInteger n = BigInteger.Parse("0ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551", System.Globalization.NumberStyles.HexNumber);
        // raw mod (n - 1) + 1 always lies in 1..n-1, so the scalar is never zero and never reaches
        // n.
        BigInteger m = raw % (n - 1) + 1;
        byte[] scal = m.ToByteArray(isUnsigned: true, isBigEndian: true);
        byte[] scal32 = new byte[32];
        // The scalar array drops leading zero bytes, so it is right-aligned into 32; a scalar
        // below 2^248 gives 31 bytes and one leading zero here.
        Array.Copy(scal, 0, scal32, 32 - scal.Length, scal.Length);
        // SEC1 ECPrivateKey: SEQUENCE { version 1, OCTET STRING key, parameters }
        byte[] sec1 = new byte[51];
        // 51 bytes in all: 2 for the SEQUENCE header, 3 for the version, 2 + 32 for the key and 12
        // for the parameters, so the SEQUENCE holds 49.
        int oi = 0;
        sec1[oi++] = 0x30; sec1[oi++] = 0x31; // SEQUENCE, 49
        sec1[oi++] = 0x02; sec1[oi++] = 0x01; sec1[oi++] = 0x01; // version 1
        sec1[oi++] = 0x04; sec1[oi++] = 0x20; // OCTET STRING, 32
        Array.Copy(scal32, 0, sec1, oi, 32);
        oi += 32;
        byte[] oidP256 = { 0xa0, 0x0a, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07 };
        Array.Copy(oidP256, 0, sec1, oi, oidP256.Length);
        var key = ECDiffieHellman.Create();
        key.ImportECPrivateKey(sec1, out _);
        return key;
    }

    // AES-256-GCM inside ChaCha20-Poly1305, ChaCha on the outside.
    internal static byte[] Unseal(byte[] c, byte[] binding)
    {
        // Layout of c: 8 header bytes, not checked here, the AES nonce at 8, the ChaCha nonce at
        // 20, then the ChaCha ciphertext and its 16-byte tag from 32. Even empty content needs 64
        // bytes: 32 of header and nonces, 16 for the inner tag, 16 for the outer.
        byte[] kAes = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_AES);
        byte[] kCc = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_CC);
        byte[] nAes = Slice(c, 8, 12);
        byte[] nCc = Slice(c, 20, 12);
        byte[] body = Slice(c, 32, c.Length - 32);
        int ctLen = body.Length - 16;
        byte[] ctCc = Slice(body, 0, ctLen);
        byte[] tagCc = Slice(body, ctLen, 16);
        byte[] plainCc = new byte[ctLen];
        // The outer ChaCha layer is opened first. Either Decrypt throws a CryptographicException
        // on a tag mismatch, so a wrong binding or any altered byte never returns content.
        using (var cc = new ChaCha20Poly1305(kCc)) cc.Decrypt(nCc, ctCc, tagCc, plainCc);
        int aesLen = plainCc.Length - 16;
        byte[] aesCt = Slice(plainCc, 0, aesLen);
        byte[] aesTag = Slice(plainCc, aesLen, 16);
        byte[] content = new byte[aesLen];
        using (var aes = new AesGcm(kAes, 16)) aes.Decrypt(nAes, aesCt, aesTag, content);
        return content;
    }

    // Open a box sealed to the key pair made from the key the node holds.
    public static byte[] Open(byte[] box, string nodeKey)
    {
        // Only a box that starts with the six bytes SealToKey writes gets in; bytes 6 and 7 are
        // not checked.
        if (box.Length < 8 || box[0] != 0x53 || box[1] != 0x50 || box[2] != 0x4B || box[3] != 0x42 || box[4] != 0x4F || box[5] != 0x58)
            throw new Exception("not a SPookY sealed box");
        using var priv = LoadPriv(nodeKey);
        int off = 8;
        // Box layout: 8-byte header, 65-byte sender point, 2-byte big-endian wrap length, the
        // wrap, then the body to the end.
        byte[] pub = Slice(box, off, 65); off += 65;
        int wlen = (box[off] << 8) | box[off + 1]; off += 2;
        byte[] wrap = Slice(box, off, wlen); off += wlen;
        byte[] body = Slice(box, off, box.Length - off);

        // The sender's public key comes in as a 65-byte uncompressed point.
        var ecX = Slice(pub, 1, 32);
        var ecY = Slice(pub, 33, 32);
        using var remote = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = ecX, Y = ecY } });
        // The sender agreed its ephemeral private half with this node's public half; this side
        // agrees the other two halves and reaches the same secret, so both derive the same wk.
        byte[] shared = priv.DeriveRawSecretAgreement(remote.PublicKey);
        byte[] wk = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);

        // The wrap is a 12-byte nonce, the wrapped key and a 16-byte tag; for the 32-byte key
        // SealToKey wraps, that is 60 bytes. The content key comes out as long as what was
        // wrapped.
        byte[] wn = Slice(wrap, 0, 12);
        byte[] wct = Slice(wrap, 12, wrap.Length - 12 - 16);
        byte[] wtag = Slice(wrap, wrap.Length - 16, 16);
        byte[] content = new byte[wct.Length];
        using (var aes = new AesGcm(wk, 16)) aes.Decrypt(wn, wct, wtag, content);

        // A big envelope is stored as chunks, each sealed on its own with the same
        // content key.
        bool segmented = body.Length >= 20 && body[0] == 0x53 && body[1] == 0x50 && body[2] == 0x4B && body[3] == 0x53 && body[4] == 0x45 && body[5] == 0x47;
        // The body's first six bytes decide the form; any other body goes to Unseal as a single
        // box.
        return segmented ? Unsegment(body, content) : Unseal(body, content);
    }

    // bodyAt is where the sealed body of the box begins.
    // The same unwrapping as Open, but stops at the content key and leaves the box
    // alone: a split package opens one piece at a time, each from its own viewgrant.
    public static byte[] ContentKey(byte[] box, string nodeKey, out int bodyAt)
    {
        if (box.Length < 8 || box[0] != 0x53 || box[1] != 0x50 || box[2] != 0x4B || box[3] != 0x42 || box[4] != 0x4F || box[5] != 0x58)
            throw new Exception("not a SPookY sealed box");
        using var priv = LoadPriv(nodeKey);
        int off = 8;
        byte[] pub = Slice(box, off, 65); off += 65;
        int wlen = (box[off] << 8) | box[off + 1]; off += 2;
        byte[] wrap = Slice(box, off, wlen); off += wlen;
        // bodyAt is 8 + 65 + 2 + wlen; with a 60-byte wrap the body starts at 135.
        bodyAt = off;
        var ecX = Slice(pub, 1, 32);
        var ecY = Slice(pub, 33, 32);
        using var remote = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = ecX, Y = ecY } });
        byte[] shared = priv.DeriveRawSecretAgreement(remote.PublicKey);
        byte[] wk = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);

        byte[] wn = Slice(wrap, 0, 12);
        byte[] wct = Slice(wrap, 12, wrap.Length - 12 - 16);
        byte[] wtag = Slice(wrap, wrap.Length - 16, 16);
        byte[] content = new byte[wct.Length];
        using (var aes = new AesGcm(wk, 16)) aes.Decrypt(wn, wct, wtag, content);
        // shared and wk are zeroed once the key is out; the content key goes to the caller, who
        // owns it.
        CryptographicOperations.ZeroMemory(shared);
        CryptographicOperations.ZeroMemory(wk);
        return content;
    }

    /// <summary>
    /// A piece is one single box under ck, opened the same way Unseal opens a box body.
    /// </summary>
    public static byte[] OpenPiece(byte[] sealedPiece, byte[] ck)
    {
        return Unseal(sealedPiece, ck);
    }

    // A chunked envelope: each chunk is a small sealed box on its own, and together
    // they carry the whole, which must fit in one array.
    internal static byte[] Unsegment(byte[] c, byte[] ck)
    {
        // The total is the 8-byte big-endian value at 12; the 4 bytes before it hold the chunk
        // size Segmented wrote and are not read. Chunks begin at 20.
        long total = 0;
        for (int i = 0; i < 8; i++) total = (total << 8) | c[12 + i];
        // A total with its top bit set shifts into a negative long, which total < 0 catches.
        if (total < 0 || total > int.MaxValue) throw new Exception("too big to unlock in one go");
        byte[] outp = new byte[total];
        int at = 0;
        int p = 20;
        // Each chunk is a 4-byte big-endian length followed by a single box; the loop ends when
        // fewer than 4 bytes remain.
        while (p + 4 <= c.Length)
        {
            int sz = (c[p] << 24) | (c[p + 1] << 16) | (c[p + 2] << 8) | c[p + 3];
            p += 4;
            byte[] chunk = Unseal(Slice(c, p, sz), ck); p += sz;
            // Checked before copying, so chunks that add up to more than the header said throw
            // rather than run past outp; the check after the loop throws when they add up to less.
            if (at + chunk.Length > outp.Length) throw new Exception("pieces don't add up");
            chunk.CopyTo(outp, at);
            at += chunk.Length;
            Array.Clear(chunk, 0, chunk.Length);
        }
        if (at != outp.Length) throw new Exception("pieces don't add up");
        return outp;
    }

    // A single box: AES-256-GCM inside ChaCha20-Poly1305, under keys derived from
    // binding.
    internal static byte[] Seal(byte[] pt, byte[] binding)
    {
        byte[] kAes = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_AES);
        byte[] kCc = HKDF.DeriveKey(HashAlgorithmName.SHA256, binding, 32, null, INFO_CC);
        // Both nonces are fresh random 12-byte values on every call, which lets Segmented seal
        // many chunks under one ck.
        byte[] nAes = RandomNumberGenerator.GetBytes(12);
        byte[] nCc = RandomNumberGenerator.GetBytes(12);
        byte[] aesCt = new byte[pt.Length];
        byte[] aesTag = new byte[16];
        using (var aes = new AesGcm(kAes, 16)) aes.Encrypt(nAes, pt, aesCt, aesTag);
        // The AES tag is sealed inside the ChaCha layer along with the ciphertext, so the whole
        // box is 64 bytes longer than pt: 32 of header and nonces and 32 of tags.
        byte[] inner = Cat(aesCt, aesTag);
        byte[] ccCt = new byte[inner.Length];
        byte[] ccTag = new byte[16];
        using (var cc = new ChaCha20Poly1305(kCc)) cc.Encrypt(nCc, inner, ccCt, ccTag);
        byte[] body = Cat(ccCt, ccTag);
        byte[] box = new byte[32 + body.Length];
        box[0] = 0x53; box[1] = 0x50; box[2] = 0x4F; box[3] = 0x4F; box[4] = 0x4B; box[5] = 0x59; box[6] = 0x02; box[7] = 0x00;
        Array.Copy(nAes, 0, box, 8, 12);
        Array.Copy(nCc, 0, box, 20, 12);
        Array.Copy(body, 0, box, 32, body.Length);
        return box;
    }

    // Sealed a piece at a time, each chunk a small box of up to segSize bytes.
    internal static byte[] Segmented(byte[] data, byte[] ck, int segSize)
    {
        // Only a starting capacity: each chunk adds 64 bytes from Seal and 4 for its length, and
        // the stream grows past this as needed. segSize must be above zero, or this divides by
        // zero.
        using var outp = new MemoryStream(data.Length + data.Length / segSize * 64 + 64);
        outp.Write(Encoding.ASCII.GetBytes("SPKSEG"));
        outp.WriteByte(0x03); outp.WriteByte(0);
        // 20 bytes of header in all: six tag bytes, two more, the 4-byte segSize and the 8-byte
        // total, which puts the total at 12 where Unsegment reads it.
        for (int i = 3; i >= 0; i--) outp.WriteByte((byte)(segSize >> (8 * i)));
        for (int i = 7; i >= 0; i--) outp.WriteByte((byte)((long)data.Length >> (8 * i)));
        // With segSize 256 KiB, 600 KiB of data gives chunks of 262144, 262144 and 90112 bytes;
        // empty data writes the header and no chunks.
        for (int at = 0; at < data.Length; at += segSize)
        {
            int n = Math.Min(segSize, data.Length - at);
            byte[] chunk = Seal(data.AsSpan(at, n).ToArray(), ck);
            for (int i = 3; i >= 0; i--) outp.WriteByte((byte)(chunk.Length >> (8 * i)));
            outp.Write(chunk);
        }
        return outp.ToArray();
    }

    public static byte[] SealToSelf(byte[] data, string nodeKey)
    {
        return SealToSelf(data, nodeKey, false);
    }

    // Sealed to this device's own key: wrapping a key for yourself is a point
    // multiply on your own public key, and the node holds no other half.
    public static byte[] SealToSelf(byte[] data, string nodeKey, bool pieces)
    {
        // The recipient is the key made from nodeKey itself; SealToKey uses only its public half,
        // and Open with the same nodeKey opens the result.
        using var priv = LoadPriv(nodeKey);
        return SealToKey(data, priv, pieces);
    }

    // The public half of this device's key, SubjectPublicKeyInfo ASN.1.
    public static byte[] PublicOf(string nodeKey)
    {
        using var priv = LoadPriv(nodeKey);
        // This SubjectPublicKeyInfo form is what SealToPublic imports.
        return priv.PublicKey.ExportSubjectPublicKeyInfo();
    }

    // Sealed to another device's public half: one point multiply each way.
    public static byte[] SealToPublic(byte[] data, byte[] publicKey, bool pieces)
    {
        using var me = ECDiffieHellman.Create();
        // The imported key must be on P-256, the curve of the ephemeral key it is agreed with.
        me.ImportSubjectPublicKeyInfo(publicKey, out _);
        return SealToKey(data, me, pieces);
    }

    // The shared form: one 32-byte content key, wrapped for the recipient, and the body
    // sealed to that key either whole or a piece at a time, matching app.js.
    private static byte[] SealToKey(byte[] data, ECDiffieHellman me, bool pieces)
    {
        // A fresh random content key per box: the data is sealed under it, and only this key goes
        // through the wrap.
        byte[] ck = RandomNumberGenerator.GetBytes(32);
        byte[] plain = pieces ? Segmented(data, ck, 256 * 1024) : Seal(data, ck);
        // An ephemeral key for this sealing. A fresh ephemeral pair per box gives a fresh wrap key;
        // the box carries its public point, so the recipient's private half reaches the same shared secret.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] shared = eph.DeriveRawSecretAgreement(me.PublicKey);
        byte[] wk = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);
        byte[] wn = RandomNumberGenerator.GetBytes(12);
        byte[] wct = new byte[ck.Length];
        byte[] wtag = new byte[16];
        // The wrap is nonce, wrapped key and tag: 12 + 32 + 16 = 60 bytes, well inside the 2-byte
        // length written below.
        using (var aes = new AesGcm(wk, 16)) aes.Encrypt(wn, ck, wct, wtag);
        byte[] wrap = Cat(wn, Cat(wct, wtag));
        var ecParams = eph.ExportParameters(false);
        byte[] ephPub = new byte[65];
        ephPub[0] = 0x04;
        // Each coordinate is right-aligned into its 32 bytes, so the point is always 65 bytes, the
        // size Open slices.
        Array.Copy(ecParams.Q.X!, 0, ephPub, 1 + (32 - ecParams.Q.X!.Length), ecParams.Q.X.Length);
        Array.Copy(ecParams.Q.Y!, 0, ephPub, 33 + (32 - ecParams.Q.Y!.Length), ecParams.Q.Y.Length);
        byte[] outp = new byte[8 + 65 + 2 + wrap.Length + plain.Length];
        int p = 0;
        // "SPKBOX" + version 1 + flags 0.
        outp[p++] = 0x53; outp[p++] = 0x50; outp[p++] = 0x4B; outp[p++] = 0x42; outp[p++] = 0x4F; outp[p++] = 0x58; outp[p++] = 1; outp[p++] = 0;
        Array.Copy(ephPub, 0, outp, p, 65); p += 65;
        outp[p++] = (byte)((wrap.Length >> 8) & 0xFF); outp[p++] = (byte)(wrap.Length & 0xFF);
        Array.Copy(wrap, 0, outp, p, wrap.Length); p += wrap.Length;
        Array.Copy(plain, 0, outp, p, plain.Length);
        return outp;
    }
}
