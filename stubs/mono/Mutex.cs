// STAND-IN for System.Threading.Mutex: Mono keeps a named mutex inside its own process, while the programs
// use one to find each other (a running agent, a running player, one gather per selection). Here a named
// mutex is an exclusive lock (flock) on a file named after it in a folder of this user's session, which the system
// lets go when its holder ends; a mutex without a name stays within the process. Only the members the code
// calls. Compiled into the net48 builds only.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Threading
{
    public sealed class Mutex : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int operation);
        private const int LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;

        private readonly FileStream _file;
        private bool _owned;

        private static string PathOf(string name)
        {
            // A "Local\" name belongs to one login session: here one user and home folder (each pretend
            // computer is a home of its own).
            var home = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))).Substring(0, 8);
            var dir = Path.Combine(Path.GetTempPath(), "spooky-locks-" + Environment.UserName + "-" + home);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).Substring(0, 32) + ".lock");
        }

        private Mutex(string name) =>
            _file = new FileStream(PathOf(name ?? Guid.NewGuid().ToString()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);

        public Mutex(bool initiallyOwned, string name) : this(initiallyOwned, name, out _) { }

        /// <summary>createdNew: nobody held it, and (when initiallyOwned) this one now does.</summary>
        public Mutex(bool initiallyOwned, string name, out bool createdNew) : this(name)
        {
            createdNew = TryLock();
            if (!initiallyOwned && createdNew) Unlock();
        }

        /// <summary>True while some process holds the named mutex.</summary>
        public static bool TryOpenExisting(string name, out Mutex result)
        {
            var m = new Mutex(name);
            if (m.TryLock()) { m.Unlock(); m.Dispose(); result = null!; return false; }
            result = m;
            return true;
        }

        // As on Windows, the thread that holds a named mutex takes it again at once, through any handle.
        private static readonly Dictionary<string, (int Thread, int Count, Mutex Holder)> Held = new();

        private int Fd => (int)_file.SafeFileHandle.DangerousGetHandle();

        private bool TryLock()
        {
            if (_owned) return true;
            lock (Held)
            {
                int me = Thread.CurrentThread.ManagedThreadId;
                if (Held.TryGetValue(_file.Name, out var h))
                {
                    if (h.Thread != me) return false;
                    Held[_file.Name] = (me, h.Count + 1, h.Holder);
                    return _owned = true;
                }
                if (flock(Fd, LOCK_EX | LOCK_NB) != 0) return false;
                Held[_file.Name] = (me, 1, this);
                return _owned = true;
            }
        }

        private void Unlock()
        {
            lock (Held)
            {
                _owned = false;
                if (!Held.TryGetValue(_file.Name, out var h)) return;
                if (h.Count > 1) { Held[_file.Name] = (h.Thread, h.Count - 1, h.Holder); return; }
                Held.Remove(_file.Name);
                flock(h.Holder.Fd, LOCK_UN);
            }
        }

        public bool WaitOne() => WaitOne(Timeout.Infinite);
        public bool WaitOne(TimeSpan timeout) => WaitOne((int)timeout.TotalMilliseconds);

        public bool WaitOne(int millisecondsTimeout)
        {
            var end = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            while (!TryLock())
            {
                if (millisecondsTimeout != Timeout.Infinite && DateTime.UtcNow >= end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void ReleaseMutex()
        {
            if (!_owned) throw new ApplicationException("Object synchronization method was called from an unsynchronized block of code.");
            Unlock();
        }

        public void Dispose()
        {
            if (_owned) Unlock();
            // A handle another one still holds the lock through stays open until that one lets go.
            lock (Held) if (!Held.Values.Any(h => h.Holder == this)) _file.Dispose();
        }
    }
}
