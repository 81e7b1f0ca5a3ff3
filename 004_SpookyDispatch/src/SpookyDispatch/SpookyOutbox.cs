using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SpookyDispatch;

/// <summary>
/// Writing an outbox file: a self-tagged box sealed to this node holding "SPKMAN1" and a JSON
/// manifest, with each file locked in pieces (PieceLock) in a file of its own beside it.
/// </summary>
public static class SpookyOutbox
{
    public class Manifest
    {
        public string Name { get; set; } = "";
        public List<Entry> Entries { get; set; } = new List<Entry>();
    }

    public class Entry
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        // Lower-case hex SHA-256 of the plaintext.
        public string Sha256 { get; set; } = "";
        // Names the piece file beside the outbox file.
        public string Piece { get; set; } = "";
    }

    const string PieceExt = ".spk";

    /// <summary>The piece file of one entry: "&lt;outbox file&gt;.&lt;piece&gt;.spk" in the same folder.</summary>
    public static string EntryPath(string outPath, Entry e) => outPath + "." + Path.GetFileName(e.Piece) + PieceExt;

    /// <summary>
    /// Lock every item into a piece file and write the manifest box at outPath, over any
    /// placeholder already there.
    /// </summary>
    public static void Write(string outPath, string name, List<(string Name, Func<Stream> Open, long Size)> items, string nodeKey)
    {
        var m = new Manifest { Name = name };
        foreach (var (n, open, size) in items)
        {
            var e = new Entry { Name = n, Size = size, Piece = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() };
            using (var s = open())
                e.Sha256 = Convert.ToHexString(PieceLock.LockStreamTo(EntryPath(outPath, e), s, size, nodeKey, false)).ToLowerInvariant();
            m.Entries.Add(e);
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(m);
        var plain = new byte[7 + json.Length];
        Encoding.ASCII.GetBytes("SPKMAN1").CopyTo(plain, 0);
        json.CopyTo(plain, 7);
        var box = SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(plain, nodeKey), nodeKey);
        CryptographicOperations.ZeroMemory(plain);
        File.WriteAllBytes(outPath, box);
    }

    /// <summary>
    /// One top folder as a workspace stream: the magic, then the items framed under their paths in
    /// the package. Framed only when opened; the length is known before.
    /// </summary>
    public static (Func<Stream> Open, long Length) Workspace(byte[] magic, List<(string Path, string InPackage)> items)
    {
        long len = magic.Length + 2;
        foreach (var (p, n) in items) len += 2 + Encoding.UTF8.GetByteCount(n) + 8 + new FileInfo(p).Length;
        return (() =>
        {
            var framed = SpookyPackage.Frame(items);
            var b = new byte[magic.Length + framed.Length];
            magic.CopyTo(b, 0);
            framed.CopyTo(b, magic.Length);
            CryptographicOperations.ZeroMemory(framed);
            return new MemoryStream(b);
        }, len);
    }

    /// <summary>Overwrite and delete an outbox file and every piece file its manifest names.</summary>
    public static bool Shred(string outPath, string nodeKey)
    {
        bool ok = true;
        try
        {
            var plain = SpookyOpener.Open(SpookyStamp.CheckAndStrip(File.ReadAllBytes(outPath), nodeKey), nodeKey);
            if (plain.Length > 7 && Encoding.ASCII.GetString(plain, 0, 7) == "SPKMAN1")
                foreach (var e in JsonSerializer.Deserialize<Manifest>(plain.AsSpan(7))?.Entries ?? new List<Entry>())
                    ok &= ShredFile(EntryPath(outPath, e));
            CryptographicOperations.ZeroMemory(plain);
        }
        catch { }
        return ShredFile(outPath) && ok;
    }

    /// <summary>Remove piece files (and half-written ones) whose outbox file is gone.</summary>
    public static void Sweep(string dir)
    {
        foreach (var f in Directory.GetFiles(dir, "*" + PieceExt + "*"))
        {
            var owner = f.EndsWith(".part") ? f[..^5] : f;
            if (!owner.EndsWith(PieceExt)) continue;
            owner = Path.ChangeExtension(owner[..^PieceExt.Length], null);
            if (!File.Exists(owner) || f.EndsWith(".part")) ShredFile(f);
        }
    }

    static bool ShredFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return true;
            long len = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var junk = new byte[65536];
                for (long at = 0; at < len; at += junk.Length)
                {
                    RandomNumberGenerator.Fill(junk);
                    fs.Write(junk, 0, (int)Math.Min(junk.Length, len - at));
                }
                fs.Flush(true);
            }
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }
}
