/*
 * Declares P/Invoke bindings to the native datachannel library's C API: a configuration struct for
 * creating peer connections, delegate types for the callbacks that native code calls, and the
 * entry points themselves. Peer connections and data channels are referred to by plain int
 * handles. The handle returned by a create call is the one that later set, get, send and delete
 * calls take. All entry points use the Cdecl convention, matching the C exports.
 */
using System.Runtime.InteropServices;

static class Rtc {
    const string Dll = "datachannel";

    /// <summary>
    /// Sequential layout keeps the fields in declaration order so the struct matches the native
    /// configuration struct byte for byte; reordering or retyping any field would shift every field
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration {
        public nint iceServers;
        public int iceServersCount;
        public nint proxyServer;
        public nint bindAddress;
        public int certificateType;
        public int iceTransportPolicy;
        /// <summary>
        /// These flags are bytes rather than bool because default struct marshalling turns bool
        /// into a four-byte value, which would break the layout.
        /// </summary>
        public byte enableIceTcp;
        public byte enableIceUdpMux;
        public byte disableAutoNegotiation;
        public byte forceMediaTransport;
        public ushort portRangeBegin;
        public ushort portRangeEnd;
        public int mtu;
        public int maxMessageSize;
    }

    /// <summary>
    /// Native code keeps these function pointers after the registering call returns, so each
    /// delegate instance must stay referenced while callbacks can fire, or the garbage collector
    /// may reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LogFunc(int level, nint message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void GatheringFunc(int pc, int state, nint ptr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void StateFunc(int pc, int state, nint ptr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ChannelFunc(int pc, int dc, nint ptr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void OpenFunc(int id, nint ptr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void MessageFunc(int id, nint message, int size, nint ptr);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void rtcInitLogger(int level, LogFunc cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcCreatePeerConnection(ref Configuration config);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcDeletePeerConnection(int pc);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetGatheringStateChangeCallback(int pc, GatheringFunc cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetStateChangeCallback(int pc, StateFunc cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetDataChannelCallback(int pc, ChannelFunc cb);
    /// <summary>
    /// The label is marshalled as a null-terminated UTF-8 copy for the duration of the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcCreateDataChannel(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcDeleteDataChannel(int dc);
    /// <summary>
    /// The byte array is passed as a pointer to its first element, and size tells native code how
    /// many bytes it may write there.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcGetLocalDescription(int pc, byte[] buffer, int size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcGetRemoteDescription(int pc, byte[] buffer, int size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetRemoteDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetOpenCallback(int id, OpenFunc cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSetMessageCallback(int id, MessageFunc cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcSendMessage(int id, byte[] data, int size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcGetBufferedAmount(int id);
    /// <summary>
    /// Uses the same buffer convention, with a separate capacity for the local and remote buffers.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcGetSelectedCandidatePair(int pc, byte[] local, int localSize, byte[] remote, int remoteSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void rtcCleanup();
}
