using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SpookyDispatch;

/// <summary>
/// Lock a file in 256 KiB pieces as it passes through, instead of buffering the whole file and
/// encrypting it in one allocation.
/// </summary>
public static class PieceLock
{
    public const int PieceSize = 256 * 1024;

    static readonly byte[] SELF_INFO = Encoding.ASCII.GetBytes("SPookY-selftag-v1");
    static readonly byte[] WRAP_INFO = Encoding.ASCII.GetBytes("SPookY-wrap-v1");
    // The key of the whole-file tag, derived from this installation's node key.
    static byte[] SelfKey(string nodeKey) => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 32, null, SELF_INFO);

    /// <summary>
    /// Stream a file through the Writer into `path` (a .part, renamed on success). Returns the SHA-256
    /// of the plaintext, which is free here because every byte passes through this loop once.
    /// </summary>
    public static byte[] LockStreamTo(string path, Stream source, long size, string nodeKey, bool received)
    {
        string tmp = path + ".part";
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var w = new Writer(output, nodeKey, size, received))
            {
                var buf = new byte[65536];
                int r;
                while ((r = source.Read(buf, 0, buf.Length)) > 0) { sha.AppendData(buf, 0, r); w.Write(buf, 0, r); }
                CryptographicOperations.ZeroMemory(buf);
                w.Finish();
            }
            File.Move(tmp, path, overwrite: true);
            return sha.GetHashAndReset();
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>True if this is a SPookY file in pieces.</summary>
    public static bool IsInPieces(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[587];
            int n = fs.Read(h, 0, h.Length);
            if (n < 75) return false;
            if (Encoding.ASCII.GetString(h, 0, 6) != "SPKBOX") return false;
            int headerLen = (h[73] << 8) | h[74];        // uint16 at offset 73
            int seg = 75 + headerLen;                      // SPKSEG header follows the wrapped key
            return n >= seg + 6 && Encoding.ASCII.GetString(h, seg, 6) == "SPKSEG";
        }
        catch { return false; }
    }

    /// <summary>
    /// The first piece's plaintext, read without checking the whole-file tag. Null when there is no
    /// such piece or the file can't be read.
    /// </summary>
    public static byte[] FirstPiece(string path, string nodeKey)
    {
        try { using var r = new Reader(path, nodeKey, checkTag: false); return r.Next(); }
        catch { return null; }
    }

    /// <summary>
    /// What kind of file is inside, from its first piece: an issued document (with its name),
    /// a workspace, or media.
    /// </summary>
    public static (string Kind, string Name) KindOf(byte[] first)
    {
        if (first is null) return ("media", null);
        if (first.Length >= 9 && Encoding.ASCII.GetString(first, 0, 7) == "SPKNAM1")
        {
            int len = (first[7] << 8) | first[8];
            string name = first.Length >= 9 + len ? Path.GetFileName(Encoding.UTF8.GetString(first, 9, len)) : null;
            return ("doc", name);
        }
        if (first.Length >= 6 && Encoding.ASCII.GetString(first, 0, 6) == "SPKWS1")
            return ("workspace", null);
        return ("media", null);
    }

    /// <summary>
    /// Writes an .spk piece by piece, each 256 KiB piece sealed with a random content key, then one HMAC
    /// over everything written before the footer. The content key is wrapped to this installation's own
    /// public key in the header and zeroed on dispose.
    /// </summary>
    public sealed class Writer : IDisposable
    {
        readonly Stream _out;
        readonly IncrementalHash _tag;
        readonly byte[] _ck;
        readonly byte[] _buf;
        readonly long _total;
        int _fill;
        long _written;
        bool _done;
        int _pieces;

        /// <param name="total">Exact plaintext length, stored in the header.</param>
        /// <param name="received">Sets the received flag in the header.</param>
        public Writer(Stream output, string nodeKey, long total, bool received)
        {
            _out = output;
            _total = total;
            _ck = RandomNumberGenerator.GetBytes(32);
            _buf = new byte[PieceSize];

            byte[] sk = SelfKey(nodeKey);
            _tag = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, sk);
            CryptographicOperations.ZeroMemory(sk);

            // The content key is wrapped to this installation's own public key through an ephemeral key.
            byte[] pub = SpookyOpener.PublicOf(nodeKey);
            using var ephC = ECDiffieHellman.Create();
            ephC.ImportSubjectPublicKeyInfo(pub, out _);
            using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            byte[] shared = eph.DeriveRawSecretAgreement(ephC.PublicKey);
            byte[] ck = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, WRAP_INFO);
            byte[] wn = RandomNumberGenerator.GetBytes(12), wg = new byte[32], wt = new byte[16];
            using (var aes = new AesGcm(ck, 16)) aes.Encrypt(wn, _ck, wg, wt);
            CryptographicOperations.ZeroMemory(shared);
            CryptographicOperations.ZeroMemory(ck);

            var ephPub = eph.ExportParameters(false);
            var h = new MemoryStream();
            h.Write(Encoding.ASCII.GetBytes("SPKBOX"));
            h.WriteByte(1);
            h.WriteByte((byte)(2 | (received ? 8 : 0)));
            var pubRaw = new byte[65];
            pubRaw[0] = 0x04;
            Array.Copy(ephPub.Q.X, 0, pubRaw, 1 + (32 - ephPub.Q.X.Length), ephPub.Q.X.Length);
            Array.Copy(ephPub.Q.Y, 0, pubRaw, 33 + (32 - ephPub.Q.Y.Length), ephPub.Q.Y.Length);
            h.Write(pubRaw);
            int wrapedLen = wn.Length + wg.Length + wt.Length;
            h.WriteByte((byte)(wrapedLen >> 8));          // uint16 big-endian
            h.WriteByte((byte)wrapedLen);
            h.Write(wn); h.Write(wg); h.Write(wt);
            h.Write(Encoding.ASCII.GetBytes("SPKSEG"));
            h.WriteByte(3); h.WriteByte(0);
            int plen = PieceSize;
            for (int s = 3; s >= 0; s--) h.WriteByte((byte)(plen >> (8 * s)));
            for (int s = 7; s >= 0; s--) h.WriteByte((byte)(total >> (8 * s)));
            Put(h.ToArray());
        }

        void Put(byte[] b) { _out.Write(b, 0, b.Length); _tag.AppendData(b); }

        void Flush(bool evenIfEmpty = false)
        {
            if (_fill == 0 && (!evenIfEmpty || _pieces != 0)) return;   // a 0-byte file is still exactly one piece
            _pieces++;
            var pt = new byte[_fill];
            Array.Copy(_buf, pt, _fill);
            byte[] inner = SpookyOpener.Seal(pt, _ck);
            CryptographicOperations.ZeroMemory(pt);
            Put(new[] { (byte)(inner.Length >> 24), (byte)(inner.Length >> 16), (byte)(inner.Length >> 8), (byte)inner.Length });
            Put(inner);
            _fill = 0;
        }

        public void Write(byte[] data, int offset, int count)
        {
            if (_done) throw new InvalidOperationException("already finished");
            if (_written + count > _total) throw new InvalidOperationException("more bytes than the header says");
            while (count > 0)
            {
                int room = PieceSize - _fill, chunk = Math.Min(count, room);
                Array.Copy(data, offset, _buf, _fill, chunk);
                _fill += chunk; offset += chunk; count -= chunk; _written += chunk;
                if (_fill == PieceSize) Flush();
            }
        }

        public void Write(byte[] data) => Write(data, 0, data.Length);

        /// <summary>Feed in everything left in a stream.</summary>
        public void WriteFrom(Stream s)
        {
            var buf = new byte[65536];
            int r;
            while ((r = s.Read(buf, 0, buf.Length)) > 0) Write(buf, 0, r);
            CryptographicOperations.ZeroMemory(buf);
        }

        /// <summary>Write the footer. Call once every piece has been fed in.</summary>
        public void Finish()
        {
            if (_done) return;
            if (_written != _total) throw new InvalidOperationException($"the file is {_written} bytes, not {_total}");
            Flush(evenIfEmpty: true);
            byte[] tag = _tag.GetHashAndReset();
            _out.Write(tag, 0, tag.Length);
            _out.Write(Encoding.ASCII.GetBytes("SPKSLF"));
            _out.Flush();
            _done = true;
        }

        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(_ck);
            CryptographicOperations.ZeroMemory(_buf);
            _tag.Dispose();
        }
    }

    /// <summary>
    /// Reads a SPookY file piece by piece. Checks the whole-file tag before anything is decrypted.
    /// </summary>
    public sealed class Reader : IDisposable
    {
        readonly FileStream _fs;
        readonly byte[] _ck;
        readonly long _end;              // inner pieces end here, where the footer begins
        public long Total { get; }       // plaintext bytes, from the header
        public bool Received { get; }

        public Reader(string path, string nodeKey, bool checkTag = true)
        {
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                long len = _fs.Length;
                if (len < 75 + 20 + 32 + 6) throw new Exception("not a SPookY file in pieces");
                byte[] head = ReadExact(75);
                if (Encoding.ASCII.GetString(head, 0, 6) != "SPKBOX") throw new Exception("not a SPookY file");
                Received = (head[7] & 8) != 0;
                int headerLen = (head[73] << 8) | head[74];
                byte[] rest = ReadExact(headerLen);
                // The SPKSEG header after it: magic, two version bytes, the piece size and the
                // plaintext length.
                byte[] seg = ReadExact(6 + 2 + 4 + 8);
                if (Encoding.ASCII.GetString(seg, 0, 6) != "SPKSEG") throw new Exception("not a SPookY file in pieces");
                long total = 0;
                for (int i = 0; i < 8; i++) total = (total << 8) | seg[12 + i];
                Total = total;
                // The whole-body tag, checked before anything is decrypted.
                _fs.Seek(len - 6, SeekOrigin.Begin);
                if (Encoding.ASCII.GetString(ReadExact(6)) != "SPKSLF" || (head[7] & 2) == 0)
                    throw new Exception("this file wasn't issued through SPookY");
                _end = len - 32 - 6;
                if (checkTag)
                {
                    byte[] sk = SelfKey(nodeKey);
                    using (var th = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, sk))
                    {
                        CryptographicOperations.ZeroMemory(sk);
                        _fs.Seek(0, SeekOrigin.Begin);
                        var buf = new byte[PieceSize];
                        long left = _end;
                        while (left > 0)
                        {
                            int r = _fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            if (r <= 0) break;
                            th.AppendData(buf, 0, r); left -= r;
                        }
                        _fs.Seek(_end, SeekOrigin.Begin);
                        if (!CryptographicOperations.FixedTimeEquals(th.GetHashAndReset(), ReadExact(32)))
                            throw new Exception("this file wasn't issued through SPookY");
                    }
                }
                byte[] header = new byte[head.Length + rest.Length];
                head.CopyTo(header, 0);
                rest.CopyTo(header, head.Length);
                int peer;
                _ck = SpookyOpener.ContentKey(header, nodeKey, out peer);
                _fs.Seek(head.Length + rest.Length + seg.Length, SeekOrigin.Begin);
            }
            catch { _fs.Dispose(); throw; }
        }

        byte[] ReadExact(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = _fs.Read(b, got, n - got);
                if (r <= 0) throw new Exception("this SPookY file is cut short");
                got += r;
            }
            return b;
        }

        /// <summary>The next piece's plaintext, or null after the last one.</summary>
        public byte[] Next()
        {
            if (_fs.Position >= _end) return null;
            byte[] lenb = ReadExact(4);
            int len = (lenb[0] << 24) | (lenb[1] << 16) | (lenb[2] << 8) | lenb[3];
            if (len <= 0 || _fs.Position + len > _end) throw new Exception("this SPookY file is damaged");
            return SpookyOpener.OpenPiece(ReadExact(len), _ck);
        }

        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(_ck ?? Array.Empty<byte>());
            _fs.Dispose();
        }
    }
}
