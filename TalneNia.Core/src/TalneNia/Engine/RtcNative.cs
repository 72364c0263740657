using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace TalneNia.Engine;

/// <summary>
/// Declarations for libdatachannel, the native WebRTC library. The same declarations
/// serve every platform the client runs on.
/// </summary>
internal static class RtcNative
{
    private const string Lib = "datachannel";

    // Held in a field so the log delegate is not collected while the library keeps a
    // native function pointer to it.
    private static LogCb? _logCallback;

    // ---- log ----
    [DllImport(Lib)]
    public static extern void rtcInitLogger(int level, LogCb cb);

    // ---- lifetime ----
    [DllImport(Lib)]
    public static extern int rtcCreatePeerConnection(ref Configuration config);

    [DllImport(Lib)]
    public static extern int rtcClosePeerConnection(int pc);

    [DllImport(Lib)]
    public static extern int rtcDeletePeerConnection(int pc);

    // ---- callbacks ----
    [DllImport(Lib)]
    public static extern int rtcSetLocalDescriptionCallback(int pc, DescriptionCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetLocalCandidateCallback(int pc, CandidateCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetStateChangeCallback(int pc, StateCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetDataChannelCallback(int pc, DataChannelCb cb);

    // ---- signalling ----
    [DllImport(Lib)]
    public static extern int rtcSetLocalDescription(int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? type);             // null type = let the library choose

    [DllImport(Lib)]
    public static extern int rtcSetRemoteDescription(int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string type);              // null type = derived from the SDP

    [DllImport(Lib)]
    public static extern int rtcAddRemoteCandidate(int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cand,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? mid);

    // ---- data channels ----
    [DllImport(Lib)]
    public static extern int rtcCreateDataChannel(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(Lib)]
    public static extern int rtcSetOpenCallback(int id, OpenCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetClosedCallback(int id, ClosedCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetErrorCallback(int id, ErrorCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetMessageCallback(int id, MessageCb cb);

    [DllImport(Lib)]
    public static extern int rtcSendMessage(int id, byte[] data, int size);

    [DllImport(Lib)]
    public static extern int rtcClose(int id);

    [DllImport(Lib)]
    public static extern int rtcDelete(int id);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool rtcIsOpen(int id);

    [DllImport(Lib)]
    public static extern int rtcGetBufferedAmount(int id);

    [DllImport(Lib)]
    public static extern int rtcSetBufferedAmountLowThreshold(int id, int amount);

    [DllImport(Lib)]
    public static extern int rtcSetBufferedAmountLowCallback(int id, LowCb cb);

    // ---- structures ----
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        public nint IceServers;          // const char* const*
        public int IceServersCount;
        public nint ProxyServer;         // const char*
        public nint BindAddress;         // const char*
        public int CertificateType;      // rtcCertificateType, 0 = default
        public int IceTransportPolicy;   // rtcTransportPolicy, 0 = all
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceTcp;
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceUdpMux;
        [MarshalAs(UnmanagedType.U1)] public bool DisableAutoNegotiation;
        [MarshalAs(UnmanagedType.U1)] public bool ForceMediaTransport;
        public ushort PortRangeBegin;    // 0 = unrestricted
        public ushort PortRangeEnd;
        public int Mtu;
        public int MaxMessageSize;
    }

    // ---- callback signatures ----
    // Attributed explicitly: we hand these to the library as native function pointers, and
    // plain .NET delegates default to a different convention than the library's cdecl.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCb(int level, nint message);                 // lets us relay native diagnostics

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DescriptionCb(int pc, nint sdp, nint type, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CandidateCb(int pc, nint cand, nint mid, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StateCb(int pc, int state, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DataChannelCb(int pc, int dc, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OpenCb(int id, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ClosedCb(int id, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCb(int id, nint error, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MessageCb(int id, nint message, int size, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LowCb(int id, nint user);

    static RtcNative()
    {
        // Resolve "datachannel" to a datachannel.dll in the libDatachannel folder or beside
        // the client binary, before any DllImport is hit.
        NativeLibrary.SetDllImportResolver(typeof(RtcNative).Assembly, (name, assembly, path) =>
        {
            // Other library names return Zero, which leaves them to the default resolver.
            if (name != Lib) return IntPtr.Zero;
            // The libDatachannel folder is searched first, then the application folder.
            string[] dirs = [Path.Combine(AppContext.BaseDirectory, "libDatachannel"), AppContext.BaseDirectory];
            foreach (var d in dirs)
            {
                var p = Path.Combine(d, "datachannel.dll");
                // If a load fails, the search moves on to the next folder instead of failing.
                if (File.Exists(p) && NativeLibrary.TryLoad(p, out var h)) return h;
            }
            return IntPtr.Zero; // fall through to the default resolver
        });
    }

    /// <summary>Route every library log line to a C# delegate</summary>
    public static void EnableLog(int level, Action<string> sink)
    {
        // Kept in a field so the delegate is not collected; the library holds a raw pointer to it
        _logCallback = ((_, message) =>
        {
            // A null message pointer is passed to the sink as an empty line.
            sink(Marshal.PtrToStringUTF8(message) ?? "");
        });
        rtcInitLogger(level, _logCallback);
    }

    /// <summary>Decode one of the library's NUL-terminated UTF-8 strings</summary>
    public static string? Text(nint p) => p == 0 ? null : Marshal.PtrToStringUTF8(p);
}

/// <summary>
/// One data channel of a peer connection.
/// </summary>
public sealed class NativeChannel
{
    internal readonly int Id;
    private bool _deleted;

    public event Action? Opened;
    public event Action? Closed;
    public event Action<byte[]>? Message;

    internal NativeChannel(int id) => Id = id;

    /// <summary>
    /// This short-circuits, so a deleted id is never queried.
    /// </summary>
    public bool IsOpen => !_deleted && RtcNative.rtcIsOpen(Id);
    /// <summary>
    /// A negative return (an error code) is clamped to 0.
    /// </summary>
    public long BufferedAmount => _deleted ? 0 : Math.Max(0, RtcNative.rtcGetBufferedAmount(Id));

    /// <summary>Send one message. Returns false if the channel is gone or the send failed.</summary>
    public bool Send(byte[] data) => !_deleted && RtcNative.rtcSendMessage(Id, data, data.Length) >= 0;

    internal void RaiseOpened() => Opened?.Invoke();
    internal void RaiseClosed() => Closed?.Invoke();
    internal void RaiseMessage(byte[] data) => Message?.Invoke(data);

    internal void Delete()
    {
        // Delete can be called more than once. The flag is set before the native calls, so Send,
        // IsOpen and BufferedAmount stop touching the id at once.
        if (_deleted) return;
        _deleted = true;
        RtcNative.rtcClose(Id);
        RtcNative.rtcDelete(Id);
    }
}

/// <summary>
/// One side of a peer connection. Callbacks from the library are routed to the matching
/// instance by its id.
/// </summary>
public sealed class NativePeer : IDisposable
{
    // library-wide callbacks route by id so each instance stays isolated
    private static readonly ConcurrentDictionary<int, NativePeer> Peers = new();
    private static readonly ConcurrentDictionary<int, NativeChannel> Channels = new();

    private readonly int _id;
    private readonly List<NativeChannel> _channels = new();
    private bool _disposed;

    public event Action<string, string>? LocalDescription;   // sdp, type
    public event Action<string, string>? LocalCandidate;     // candidate, mid
    public event Action<NativeState>? StateChanged;
    public event Action<NativeChannel>? DataChannel;         // channels opened by the remote side

    /// <summary>Is this candidate line one the media path can actually use?</summary>
    public static bool UsefulCandidate(string line)
    {
        // UDP over IPv4 only; loopback, link-local and unspecified addresses are skipped.
        var c = line.Replace("a=", "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (c.Length < 8 || !c[2].Equals("udp", StringComparison.OrdinalIgnoreCase)) return false;
        var addr = c[4];
        // Any colon in the address rejects it, which drops every IPv6 address.
        return addr.IndexOf(':') < 0 && !addr.StartsWith("127.") &&
               !addr.StartsWith("169.254.") && addr != "0.0.0.0";
    }

    /// <summary>Route the library's diagnostics to our log</summary>
    public static void EnableLog(int level, Action<string> sink) => RtcNative.EnableLog(level, sink);

    // ---- callbacks from the native thread ----
    private static readonly RtcNative.DescriptionCb OnDescription = (pc, sdp, type, _) =>
        Guard(() =>
        {
            // Callbacks for an id not in Peers, for example after Dispose removed it, are ignored.
            if (Peers.TryGetValue(pc, out var p) && RtcNative.Text(sdp) is { } s)
                p.LocalDescription?.Invoke(s, RtcNative.Text(type) ?? "");
        });

    private static readonly RtcNative.CandidateCb OnCandidate = (pc, cand, mid, _) =>
        Guard(() =>
        {
            if (Peers.TryGetValue(pc, out var p) && RtcNative.Text(cand) is { } c)
                p.LocalCandidate?.Invoke(c, RtcNative.Text(mid) ?? "0");
        });

    private static readonly RtcNative.StateCb OnState = (pc, state, _) =>
        Guard(() =>
        {
            if (Peers.TryGetValue(pc, out var p)) p.StateChanged?.Invoke((NativeState)state);
        });

    private static readonly RtcNative.DataChannelCb OnChannel = (pc, dc, _) =>
        Guard(() =>
        {
            if (!Peers.TryGetValue(pc, out var p)) return;
            var ch = new NativeChannel(dc);
            // The channel goes into Channels before its callbacks are set, so an open or message
            // arriving right away finds it.
            Channels[dc] = ch;
            // The lock is needed because this runs on the native thread while Dispose may be
            // taking a snapshot of the list.
            lock (p._channels) p._channels.Add(ch);
            RtcNative.rtcSetOpenCallback(dc, OnOpen);
            RtcNative.rtcSetClosedCallback(dc, OnClosed);
            RtcNative.rtcSetErrorCallback(dc, OnError);
            RtcNative.rtcSetMessageCallback(dc, OnMessage);
            p.DataChannel?.Invoke(ch);
        });

    private static readonly RtcNative.OpenCb OnOpen = (id, _) =>
        Guard(() => { if (Channels.TryGetValue(id, out var c)) c.RaiseOpened(); });

    private static readonly RtcNative.ClosedCb OnClosed = (id, _) =>
        Guard(() => { if (Channels.TryGetValue(id, out var c)) c.RaiseClosed(); });

    private static readonly RtcNative.ErrorCb OnError = (id, error, _) =>
        Guard(() => { if (Channels.TryGetValue(id, out var c)) c.RaiseClosed(); });

    private static readonly RtcNative.MessageCb OnMessage = (id, message, size, _) =>
        Guard(() =>
        {
            // A negative size is dropped before allocating. A size of 0 still delivers an empty
            // array.
            if (size < 0 || !Channels.TryGetValue(id, out var c)) return;
            var data = new byte[size];
            Marshal.Copy(message, data, 0, size);
            c.RaiseMessage(data);
        });

    // A callback that throws must never cross back into native code - it would take the
    // whole process down with it.
    private static void Guard(Action action) { try { action(); } catch { } }

    public NativePeer(IEnumerable<string> iceServers, string? bindAddress = null)
    {
        // Lay the ICE server URLs out as the const char* const* the C API expects.
        // Freed right after creation.
        var urls = iceServers.ToList();
        // At least one slot is always allocated, so AllocHGlobal never gets a zero size. With no
        // servers, the count passed is still 0.
        var array = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, urls.Count));
        var strings = new List<nint>();
        nint bind = 0;
        try
        {
            for (var i = 0; i < urls.Count; i++)
            {
                var p = Marshal.StringToCoTaskMemUTF8(urls[i]);
                strings.Add(p);
                Marshal.WriteIntPtr(array, i * IntPtr.Size, p);
            }
            if (bindAddress is not null) bind = Marshal.StringToCoTaskMemUTF8(bindAddress);

            var config = new RtcNative.Configuration
            {
                IceServers = array,
                IceServersCount = urls.Count,
                BindAddress = bind,
            };
            _id = RtcNative.rtcCreatePeerConnection(ref config);
            // On failure this throws before the id is added to Peers, so no callback can route to
            // a half-built instance.
            if (_id < 0) throw new InvalidOperationException($"Could not start the WebRTC library (error {_id}).");
        }
        finally
        {
            // This runs on both success and failure, so the UTF-8 copies and the pointer array
            // never outlive construction.
            foreach (var p in strings) Marshal.FreeCoTaskMem(p);
            if (bind != 0) Marshal.FreeCoTaskMem(bind);
            Marshal.FreeHGlobal(array);
        }

        // The instance is registered before any callback is set, so the first description or
        // candidate callback can already find it by id. The handlers passed below live in static
        // fields, which keeps the delegates reachable while the library holds pointers to them.
        Peers[_id] = this;
        RtcNative.rtcSetLocalDescriptionCallback(_id, OnDescription);
        RtcNative.rtcSetLocalCandidateCallback(_id, OnCandidate);
        RtcNative.rtcSetStateChangeCallback(_id, OnState);
        RtcNative.rtcSetDataChannelCallback(_id, OnChannel);
    }

    /// <summary>Apply the remote end's session description.</summary>
    public void SetRemoteDescription(string sdp, string type)
    {
        // A negative return is an error code from the library and is surfaced as an exception.
        var result = RtcNative.rtcSetRemoteDescription(_id, sdp, type);
        if (result < 0) throw new InvalidOperationException($"The connection offer was not accepted (error {result}).");
    }

    public void AddRemoteCandidate(string candidate, string mid) =>
        RtcNative.rtcAddRemoteCandidate(_id, candidate, mid);

    public NativeChannel CreateChannel(string label)
    {
        var id = RtcNative.rtcCreateDataChannel(_id, label);
        if (id < 0) throw new InvalidOperationException("Could not create the data channel.");
        var ch = new NativeChannel(id);
        // The order is the same as for remote channels: register in Channels and in this peer's
        // list, then set callbacks.
        Channels[id] = ch;
        lock (_channels) _channels.Add(ch);
        RtcNative.rtcSetOpenCallback(id, OnOpen);
        RtcNative.rtcSetClosedCallback(id, OnClosed);
        RtcNative.rtcSetErrorCallback(id, OnError);
        RtcNative.rtcSetMessageCallback(id, OnMessage);
        return ch;
    }

    /// <summary>Set the local description, letting the library pick the type when none is given</summary>
    public void SetLocalDescription(string? type = null) => RtcNative.rtcSetLocalDescription(_id, type);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Close and delete on a worker thread.
        _ = Task.Run(() =>
        {
            // Dispose returns at once. Native teardown finishes later on the thread pool.
            try
            {
                List<NativeChannel> snapshot;
                // A copy is taken under the lock and the native calls run outside it, so the
                // native thread is not blocked while channels are deleted.
                lock (_channels) snapshot = _channels.ToList();
                foreach (var ch in snapshot)
                {
                    // Every channel is closed and deleted before the peer connection it belongs
                    // to.
                    ch.Delete();
                    Channels.TryRemove(ch.Id, out _);
                }
                RtcNative.rtcClosePeerConnection(_id);
                RtcNative.rtcDeletePeerConnection(_id);
            }
            catch { }
            // This is outside the try, so the id is removed from Peers even if a native call
            // throws.
            Peers.TryRemove(_id, out _);
        });
    }
}

/// <summary>A peer connection's state, in the order of libdatachannel's rtcState.</summary>
public enum NativeState
{
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed,
}
