// STAND-IN for System.IO.Pipes.PipeOptions, which on net48 lacks CurrentUserOnly. It carries Mono's own
// options through (they convert to the framework's type wherever a pipe takes them); CurrentUserOnly
// adds nothing to them, since Mono makes a pipe that only its owner can open. Compiled into net48 builds only.
extern alias core;

namespace System.IO.Pipes
{
    internal readonly struct PipeOptions
    {
        private readonly core::System.IO.Pipes.PipeOptions _v;
        private PipeOptions(core::System.IO.Pipes.PipeOptions v) => _v = v;

        public static readonly PipeOptions None = new(core::System.IO.Pipes.PipeOptions.None);
        public static readonly PipeOptions Asynchronous = new(core::System.IO.Pipes.PipeOptions.Asynchronous);
        public static readonly PipeOptions WriteThrough = new(core::System.IO.Pipes.PipeOptions.WriteThrough);
        public static readonly PipeOptions CurrentUserOnly = None;

        public static PipeOptions operator |(PipeOptions a, PipeOptions b) => new(a._v | b._v);
        public static implicit operator core::System.IO.Pipes.PipeOptions(PipeOptions o) => o._v;
    }
}
