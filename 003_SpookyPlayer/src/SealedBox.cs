using System;
using System.IO;
using System.Text;
using SpookyDispatch;

namespace SpookyPlayer
{
    /// <summary>A sealed SPookY box (SPKBOX), opened through SpookyOpener.</summary>
    public static class SealedBox
    {
        private const byte PinFlag = 0x04;

        public static bool IsBox(byte[] blob) =>
            blob != null && blob.Length > 8 && Encoding.ASCII.GetString(blob, 0, 6) == "SPKBOX";

        /// <summary>
        /// The box's content key (the binding its body is sealed under) and its body. A PIN-locked box
        /// opens with the key behind the PIN when the launcher handed one over.
        /// </summary>
        public static byte[] Unwrap(byte[] box, string node, out byte[] inner)
        {
            string key = (box[7] & PinFlag) != 0 && DeviceKey.PinKey != null ? DeviceKey.PinKey : node;
            byte[] ck = SpookyOpener.ContentKey(box, key, out int at);
            inner = new byte[box.Length - at];
            Array.Copy(box, at, inner, 0, inner.Length);
            return ck;
        }

        public static byte[] ToStreamable(byte[] box, out byte[] binding) => ToStreamable(box, out binding, out _);

        /// <summary>
        /// A segmented container to stream from, with the binding its segments open under. A body
        /// sealed whole is opened and sealed again in segments under a fresh binding, in memory; the
        /// file's real name, when sealed inside, comes out of it.
        /// </summary>
        public static byte[] ToStreamable(byte[] box, out byte[] binding, out string realName)
        {
            realName = null;
            byte[] ck = Unwrap(box, DeviceKey.ReadNodeKey() ?? throw new Exception("this machine has no SPookY key"), out byte[] inner);
            if (inner.Length > 6 && Encoding.ASCII.GetString(inner, 0, 6) == "SPKSEG") { binding = ck; return inner; }
            byte[] body = SpookyCrypto.Unseal(inner, ck);
            Array.Clear(ck, 0, ck.Length);
            int skip = 0;
            if (body.Length > 9 && Encoding.ASCII.GetString(body, 0, 7) == "SPKNAM1")
            {
                int nl = (body[7] << 8) | body[8];
                realName = Path.GetFileName(Encoding.UTF8.GetString(body, 9, nl));
                skip = 9 + nl;
            }
            byte[] media = new byte[body.Length - skip];
            Array.Copy(body, skip, media, 0, media.Length);
            Array.Clear(body, 0, body.Length);
            binding = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            byte[] container = SpookySeg.SealSegmented(media, 256 * 1024, binding);
            Array.Clear(media, 0, media.Length);
            return container;
        }
    }

    /// <summary>A segmented container (SPKSEG): a 20-byte header, then each segment as a 4-byte length and a sealed box.</summary>
    public static class SpookySeg
    {
        /// <summary>A bare container, or a box whose body is one.</summary>
        public static bool IsSegmented(string path)
        {
            try
            {
                byte[] head = new byte[6];
                using (FileStream fs = File.OpenRead(path)) if (fs.Read(head, 0, 6) < 6) return false;
                return Encoding.ASCII.GetString(head) == "SPKSEG" || PieceLock.IsInPieces(path);
            }
            catch { return false; }
        }

        public static byte[] SealSegmented(byte[] raw, int segSize, byte[] binding) => SpookyOpener.Segmented(raw, binding, segSize);

        public static int Count(byte[] container) => Offsets(container).Length;

        public static byte[] OpenSegment(byte[] container, int index, byte[] binding)
        {
            var at = Offsets(container)[index];
            byte[] piece = new byte[at.Length];
            Array.Copy(container, at.Offset, piece, 0, at.Length);
            return SpookyOpener.OpenPiece(piece, binding);
        }

        internal static long Total(byte[] c) { long t = 0; for (int i = 0; i < 8; i++) t = (t << 8) | c[12 + i]; return t; }
        internal static int SegmentSize(byte[] c) => (c[8] << 24) | (c[9] << 16) | (c[10] << 8) | c[11];

        /// <summary>Where each sealed segment lies in the container.</summary>
        internal static (int Offset, int Length)[] Offsets(byte[] c)
        {
            if (c == null || c.Length < 20 || Encoding.ASCII.GetString(c, 0, 6) != "SPKSEG") throw new Exception("not a segmented SPookY file");
            var list = new System.Collections.Generic.List<(int, int)>();
            for (int p = 20; p + 4 <= c.Length;)
            {
                int n = (c[p] << 24) | (c[p + 1] << 16) | (c[p + 2] << 8) | c[p + 3];
                if (n <= 0 || p + 4 + n > c.Length) throw new Exception("this SPookY file is damaged");
                list.Add((p + 4, n));
                p += 4 + n;
            }
            return list.ToArray();
        }
    }

    public static class SpookyCrypto
    {
        /// <summary>A single sealed box under its binding.</summary>
        public static byte[] Unseal(byte[] sealedBox, byte[] binding) => SpookyOpener.Unseal(sealedBox, binding);
    }
}
