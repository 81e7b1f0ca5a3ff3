// STAND-IN for System.Security.Principal.WindowsIdentity, whose GetCurrent().User Mono leaves throwing.
// The account's ID is made from the Unix user and its home folder (each pretend computer is a home of its
// own), in the SID form S-1-22-1-<uid>-<home>. Only the members the code calls. Compiled into net48 builds only.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Security.Principal
{
    public sealed class WindowsIdentity : IDisposable
    {
        [DllImport("libc")] private static extern uint getuid();

        public sealed class AccountId
        {
            internal AccountId(string value) => Value = value;
            public string Value { get; }
            public override string ToString() => Value;
        }

        public static WindowsIdentity GetCurrent() => new();

        public AccountId? User
        {
            get
            {
                var home = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                return new AccountId("S-1-22-1-" + getuid() + "-" + BitConverter.ToUInt32(home, 0));
            }
        }

        public void Dispose() { }
    }
}
