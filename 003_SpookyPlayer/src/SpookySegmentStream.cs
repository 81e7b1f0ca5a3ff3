using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SpookyPlayer
{
    /// <summary>
    /// A seekable, read-only stream over a segmented container: only the segment being read is
    /// decrypted, held (RAM-locked where the system allows) and wiped as soon as reading moves on.
    /// </summary>
    public sealed class SpookySegmentStream : Stream
    {
        private readonly byte[] _container, _binding;
        private readonly (int Offset, int Length)[] _at;
        private readonly long _total;
        private readonly int _segSize;
        private long _pos;
        private int _cur = -1;
        private byte[] _plain;
        private GCHandle _pin;

        public Action<int, bool> OnDecrypt;
        public Action<int> OnWipe;

        public SpookySegmentStream(byte[] container, byte[] binding)
        {
            _container = container;
            _binding = binding;
            _at = SpookySeg.Offsets(container);
            _total = SpookySeg.Total(container);
            _segSize = SpookySeg.SegmentSize(container);
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _total;
        public override long Position { get => _pos; set => _pos = Math.Max(0, value); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_pos >= _total || count <= 0) return 0;
            int seg = (int)(_pos / _segSize);
            Load(seg);
            int within = (int)(_pos - (long)seg * _segSize);
            int n = Math.Min(count, _plain.Length - within);
            if (n <= 0) return 0;
            Array.Copy(_plain, within, buffer, offset, n);
            _pos += n;
            return n;
        }

        private void Load(int seg)
        {
            if (seg == _cur) return;
            Wipe();
            byte[] piece = new byte[_at[seg].Length];
            Array.Copy(_container, _at[seg].Offset, piece, 0, piece.Length);
            _plain = SpookyCrypto.Unseal(piece, _binding);
            _cur = seg;
            OnDecrypt?.Invoke(seg, NativeMem.TryLock(_plain, out _pin));
        }

        private void Wipe()
        {
            if (_plain == null) return;
            Array.Clear(_plain, 0, _plain.Length);
            NativeMem.Unlock(_plain, ref _pin);
            _plain = null;
            OnWipe?.Invoke(_cur);
            _cur = -1;
        }

        /// <summary>Wipes the decrypted segment; reading again decrypts afresh.</summary>
        public void WipeAll() => Wipe();

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _pos + offset : _total + offset;
            return _pos;
        }

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { Wipe(); base.Dispose(disposing); }
    }

    /// <summary>One reader at a time: libvlc reads from its own threads.</summary>
    public sealed class SyncStream : Stream
    {
        private readonly Stream _inner;
        private readonly object _gate = new object();
        public SyncStream(Stream inner) => _inner = inner;

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length { get { lock (_gate) return _inner.Length; } }
        public override long Position { get { lock (_gate) return _inner.Position; } set { lock (_gate) _inner.Position = value; } }
        public override int Read(byte[] buffer, int offset, int count) { lock (_gate) return _inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { lock (_gate) return _inner.Seek(offset, origin); }
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Windows memory and power calls: RAM-locking decrypted segments, keeping the machine awake.</summary>
    public static class NativeMem
    {
        [Flags]
        public enum EXEC : uint { SYSTEM_REQUIRED = 0x00000001, CONTINUOUS = 0x80000000 }

        [DllImport("kernel32.dll")] public static extern EXEC SetThreadExecutionState(EXEC flags);
        [DllImport("kernel32.dll")] private static extern bool VirtualLock(IntPtr address, UIntPtr size);
        [DllImport("kernel32.dll")] private static extern bool VirtualUnlock(IntPtr address, UIntPtr size);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr process, UIntPtr min, UIntPtr max);

        private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>Room in the working set for the few segments held locked at once.</summary>
        public static void RaiseLockQuota()
        {
            if (!Windows) return;
            try { SetProcessWorkingSetSize(GetCurrentProcess(), (UIntPtr)(64L << 20), (UIntPtr)(256L << 20)); } catch { }
        }

        internal static bool TryLock(byte[] buffer, out GCHandle pin)
        {
            pin = default;
            if (!Windows || buffer.Length == 0) return false;
            try
            {
                pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                if (VirtualLock(pin.AddrOfPinnedObject(), (UIntPtr)buffer.Length)) return true;
                pin.Free();
            }
            catch { if (pin.IsAllocated) pin.Free(); }
            pin = default;
            return false;
        }

        internal static void Unlock(byte[] buffer, ref GCHandle pin)
        {
            if (!pin.IsAllocated) return;
            try { VirtualUnlock(pin.AddrOfPinnedObject(), (UIntPtr)buffer.Length); } catch { }
            pin.Free();
            pin = default;
        }
    }
}
