// STAND-IN for the Windows pipe-security types GarroliaVol's service uses (PipeSecurity, PipeAccessRule,
// SecurityIdentifier, NamedPipeServerStreamAcl), which .NET supports on Windows only. Compiled into
// GarroliaVol where Windows is absent: the access rules are accepted and not applied, and the pipe is an
// ordinary named pipe of this user (a socket only its owner can open), which the clients reach as written.
using System.Security.AccessControl;

namespace System.Security.Principal
{
    internal sealed class SecurityIdentifier
    {
        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) => SidType = sidType;
        public WellKnownSidType SidType { get; }
    }
}

namespace System.IO.Pipes
{
    using System.Security.Principal;

    internal sealed class PipeAccessRule
    {
        public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type) { }
    }

    internal sealed class PipeSecurity
    {
        public void AddAccessRule(PipeAccessRule rule) { }
    }

    internal static class NamedPipeServerStreamAcl
    {
        // Here a pipe is a listening socket that lives while any instance of it does. One instance that
        // never takes a connection keeps it listening between the service's one-at-a-time instances, so
        // a client that connects meanwhile waits for the next one, as on Windows, instead of being reset.
        static NamedPipeServerStream? _keepListening;

        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
        {
            NamedPipeServerStream Make() => new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
                options | PipeOptions.CurrentUserOnly, inBufferSize, outBufferSize);
            _keepListening ??= Make();
            return Make();
        }
    }
}
