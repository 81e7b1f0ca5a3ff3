// STAND-IN for framework members the SPookY code calls that net48 under Mono lacks and the Polyfill
// package does not give: array ranges (RuntimeHelpers.GetSubArray), BigInteger's byte-order constructor
// and ToByteArray, SocketsHttpHandler, FileStreamOptions, Array.Clear(array), HMACSHA256.HashData,
// IntPtr compared with a number, and Environment.ProcessPath naming what starts this program again
// (under Mono the launcher beside it, not the mono binary). Compiled into the net48 programs only.
using System.Globalization;

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        // Taking this type's name hides Mono's, so what the compiler needs of it for `fixed` on a string
        // is handed on to Mono's own.
        public static int OffsetToStringData { get; } = (int)typeof(string).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

        // What the compiler calls for array[a..b].
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var r = new T[length];
            Array.Copy(array, offset, r, 0, length);
            return r;
        }
    }
}

namespace System.Numerics
{
    /// <summary>The arithmetic the code does on the P-256 order, on BouncyCastle's numbers.</summary>
    public readonly struct BigInteger
    {
        readonly Org.BouncyCastle.Math.BigInteger _v;
        BigInteger(Org.BouncyCastle.Math.BigInteger v) => _v = v;

        public BigInteger(ReadOnlySpan<byte> value, bool isUnsigned = false, bool isBigEndian = false)
        {
            var b = value.ToArray();
            if (!isBigEndian) Array.Reverse(b);
            _v = isUnsigned ? new Org.BouncyCastle.Math.BigInteger(1, b) : new Org.BouncyCastle.Math.BigInteger(b);
        }

        public static BigInteger Parse(string value, NumberStyles style) =>
            new(new Org.BouncyCastle.Math.BigInteger(value, style.HasFlag(NumberStyles.AllowHexSpecifier) ? 16 : 10));

        public static implicit operator BigInteger(int v) => new(Org.BouncyCastle.Math.BigInteger.ValueOf(v));
        public static BigInteger operator %(BigInteger a, BigInteger b) => new(a._v.Remainder(b._v));
        public static BigInteger operator -(BigInteger a, BigInteger b) => new(a._v.Subtract(b._v));
        public static BigInteger operator +(BigInteger a, BigInteger b) => new(a._v.Add(b._v));

        public byte[] ToByteArray(bool isUnsigned = false, bool isBigEndian = false)
        {
            var b = isUnsigned ? _v.ToByteArrayUnsigned() : _v.ToByteArray();
            if (b.Length == 0) b = new byte[1];
            if (!isBigEndian) Array.Reverse(b);
            return b;
        }

        public override string ToString() => _v.ToString();
    }
}

namespace System.Net.Http
{
    /// <summary>Mono's handler under the newer name; the pooling settings are taken and left to Mono.</summary>
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan PooledConnectionIdleTimeout { get; set; }
        public TimeSpan PooledConnectionLifetime { get; set; }
        public TimeSpan ConnectTimeout { get; set; }
    }
}

namespace System.IO
{
    /// <summary>
    /// Only LinuxKey.Keep makes one (GarroliaLink's job, never the net48 programs'). net48 can't create a
    /// file with a Unix mode, so a stream asked for one is refused rather than made readable by others.
    /// </summary>
    internal sealed class FileStreamOptions
    {
        public FileMode Mode { get; set; }
        public FileAccess Access { get; set; }
        public UnixFileMode? UnixCreateMode { get; set; }

        public static implicit operator FileMode(FileStreamOptions o) => o.UnixCreateMode == null ? o.Mode
            : throw new PlatformNotSupportedException("this build can't create a file with a Unix mode; GarroliaLink setup keeps this key");
    }
}

namespace Polyfills
{
    using System.Reflection;
    using System.Security.Cryptography;

    static class MonoStandIns
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source) { using var h = new HMACSHA256(key); return h.ComputeHash(source); }
        }

        extension(IntPtr)
        {
            public static bool operator ==(IntPtr a, int b) => a.ToInt64() == b;
            public static bool operator !=(IntPtr a, int b) => a.ToInt64() != b;
        }

        extension(Environment)
        {
            public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;

            /// <summary>The program itself; under Mono, the launcher beside it named after it (Garrolia.exe: garrolia).</summary>
            public static string? ProcessPath
            {
                get
                {
                    var exe = Assembly.GetEntryAssembly()?.Location;
                    if (exe == null || Type.GetType("Mono.Runtime") == null) return exe;
                    var launcher = Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileNameWithoutExtension(exe).ToLowerInvariant());
                    return File.Exists(launcher) ? launcher : exe;
                }
            }
        }
    }
}
