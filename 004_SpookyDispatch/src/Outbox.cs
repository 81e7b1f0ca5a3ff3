using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SpookyDispatch;

/// <summary>
/// Reading an outbox file: a self-tagged sealed box addressed to this node. Opened,
/// it holds either "SPKMAN1" and a JSON manifest of pieces stored beside it, or
/// "SPKOUT1", the 2-byte filename length, the filename, then the content.
/// </summary>
internal static class Outbox
{
    public class Delivery
    {
        // Filled by TryLoad when one was found.
        public string Name = "";
        public byte[] Content = Array.Empty<byte>();
        public SpookyOutbox.Manifest Manifest;
        public string Path = "";

        /// Reads the manifest's pieces back for a receiver that takes one payload:
        /// a single file as it is, several files as one bundle. Returns a message
        /// when the total is too large, otherwise null.
        public string AssembleForOldReceiver(string nodeKey)
        {
            // Only manifest deliveries need assembling; one from a single file already holds its
            // content.
            if (Manifest == null) return null;
            long total = 0;
            foreach (var e in Manifest.Entries) total += e.Size;
            // The total is checked before any piece is read, so an oversized delivery reads
            // nothing.
            if (total > 1000000000L)
                return "Their SPookY needs updating to take this much at once (" +
                    Transfer.Size(total) + "). Nothing was sent; your copy was kept.";
            var parts = new List<(string Name, byte[] Bytes)>();
            foreach (var e in Manifest.Entries)
            {
                using var r = new PieceLock.Reader(SpookyOutbox.EntryPath(Path, e), nodeKey, checkTag: true);
                using var ms = new MemoryStream();
                byte[] p;
                while ((p = r.Next()) != null)
                {
                    ms.Write(p);
                    // Each chunk is cleared once it has been copied into the stream.
                    CryptographicOperations.ZeroMemory(p);
                }
                parts.Add((e.Name, ms.ToArray()));
            }
            // A single file goes as itself, under its entry name rather than the manifest name.
            if (parts.Count == 1)
            {
                Name = parts[0].Name;
                Content = parts[0].Bytes;
                return null;
            }
            // The receiver's own old form: "SPKBND1", count, then name and eight
            // bytes of length in front of each file's bytes.
            using var o = new MemoryStream();
            o.Write(Encoding.ASCII.GetBytes("SPKBND1"));
            // The count and each name length are 2 bytes big-endian, and each file length is 8
            // bytes. For example, "a.txt" of 3 bytes takes 2+5+8+3 = 18 bytes after the 9-byte
            // header.
            o.WriteByte((byte)(parts.Count >> 8));
            o.WriteByte((byte)parts.Count);
            foreach (var (n, b) in parts)
            {
                var nb = Encoding.UTF8.GetBytes(n);
                o.WriteByte((byte)(nb.Length >> 8));
                o.WriteByte((byte)nb.Length);
                o.Write(nb);
                for (int i = 7; i >= 0; i--)
                    o.WriteByte((byte)((long)b.Length >> (8 * i)));
                o.Write(b);
                // This part's copy is cleared once it has been written into the bundle.
                CryptographicOperations.ZeroMemory(b);
            }
            // A bundle is named after the manifest.
            Name = Manifest.Name;
            Content = o.ToArray();
            return null;
        }
    }

    /// <summary>Read one SPookY file addressed to this node, or null when it is not one.</summary>
    public static Delivery TryLoad(string path)
    {
        // Any failure, such as a wrong key or a damaged box, gives null rather than an exception.
        try
        {
            // With no device key, nothing here can be addressed to this node.
            var nodeKey = DeviceKey.FindNodeKey();
            if (nodeKey == null) return null;
            var c = File.ReadAllBytes(path);
            // Only a box carrying this node's self-tag is taken in.
            var stripped = SealBox.StripSelfTag(c, nodeKey);
            if (stripped == null) return null;
            var p = SealBox.Open(stripped, nodeKey);
            if (p.Length > 7 && Encoding.ASCII.GetString(p, 0, 7) == "SPKMAN1")
            {
                // The JSON starts right after the 7-byte marker.
                var m = JsonSerializer.Deserialize<SpookyOutbox.Manifest>(p.AsSpan(7));
                CryptographicOperations.ZeroMemory(p);
                // An empty manifest does not count as a delivery.
                if (m == null || m.Entries.Count == 0) return null;
                // Every piece must be here before anything is taken in.
                foreach (var e in m.Entries)
                    if (!File.Exists(SpookyOutbox.EntryPath(path, e))) return null;
                return new Delivery { Name = m.Name, Manifest = m, Path = path };
            }
            if (p.Length < 9 || Encoding.ASCII.GetString(p, 0, 7) != "SPKOUT1")
            {
                CryptographicOperations.ZeroMemory(p);
                return null;
            }
            // The name length is 2 bytes big-endian. A length running past the end throws, and the
            // catch returns null.
            int nl = (p[7] << 8) | p[8];
            // Only the last path component is kept, so any directory parts in the name are
            // dropped.
            var name = Path.GetFileName(Encoding.UTF8.GetString(p, 9, nl));
            var content = new byte[p.Length - 9 - nl];
            Array.Copy(p, 9 + nl, content, 0, content.Length);
            // The opened plaintext is cleared once the name and content have been copied out.
            CryptographicOperations.ZeroMemory(p);
            return new Delivery { Name = name, Content = content };
        }
        catch { return null; }
    }
}
