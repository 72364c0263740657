/*
 * Runs a UDP STUN/TURN server on one socket: a receive loop parses each datagram and either
 * answers a binding request, forwards client data to a peer, or checks long-term credentials
 * before handling Allocate, Refresh, CreatePermission and ChannelBind. Each allocation owns its
 * own relay UDP socket and a relay loop that wraps peer datagrams back to the client as
 * ChannelData or a data indication. Passwords are never stored: they are recomputed from the
 * random secret and the username whenever a request arrives. A sweep task drops expired
 * permissions and closes expired allocations every 20 seconds. Start must be called before
 * anything is received, and Dispose cancels every loop and socket.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace TalneNia.Host.Calls;

/// <summary>
/// Embedded STUN + TURN server on UDP. Public address
/// discovery and media relay, so calls work when two devices can't reach
/// each other directly. Credentials are derived from a random in-memory
/// secret with the time-limited username scheme, so anything issuing them
/// can forget about TURN afterwards.
///
/// Protocol coverage is what clients actually use against coturn-style
/// servers: STUN binding, Allocate (long-term auth via 401 challenge),
/// Refresh, CreatePermission, ChannelBind, and ChannelData both ways.
/// SHA-1 message integrity on every authenticated request; fingerprint
/// not implemented (clients don't need it).
/// </summary>
public sealed class TurnServer : IDisposable
{
    /// <summary>
    /// Magic cookie every STUN message must carry at bytes 4–7; it is also the XOR mask for encoded
    /// addresses.
    /// </summary>
    const uint Cookie = 0x2112A442;
    const string Realm = "talnenia";
    static readonly TimeSpan PermissionLife = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Lives only in memory, so every credential issued becomes invalid when the instance is
    /// replaced.
    /// </summary>
    readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Sent in every 401 challenge and stays the same for the whole lifetime of the instance.
    /// </summary>
    readonly string _nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    /// <summary>
    /// Keyed by the client's source endpoint, so one client address and port can hold only one
    /// allocation.
    /// </summary>
    readonly ConcurrentDictionary<IPEndPoint, Allocation> _allocations = new();
    Socket? _socket;
    CancellationTokenSource _stop = new();

    public int Port { get; private set; }
    /// <summary>
    /// A public field so Interlocked.Add can take it by ref; it counts payload bytes relayed in
    /// both directions.
    /// </summary>
    public long RelayedBytes;

    public int Allocations => _allocations.Count;

    public void Start(int port)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Makes ReceiveMessageFromAsync report which local address each datagram arrived on;
        // Allocate advertises that address as the relay address.
        _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        _socket.Bind(new IPEndPoint(IPAddress.Any, port));
        // Read back after binding, so passing port 0 lets the system choose and Port still reports
        // the real value.
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        _ = Task.Run(() => ReceiveLoop(_stop.Token));
        _ = Task.Run(() => Sweep(_stop.Token));
    }

    /// <summary>Credentials for a user: username = "expiry:userid" (unix
    /// seconds), password = base64(HMAC-SHA1(turn secret, username)).</summary>
    public (string Username, string Password) Credentials(long userId, TimeSpan ttl)
    {
        // With a one-hour ttl and user id 42 the username is "<now+3600>:42"; KeyedPassword later
        // parses the part before the colon as the expiry.
        var user = $"{DateTimeOffset.UtcNow.Add(ttl).ToUnixTimeSeconds()}:{userId}";
        return (user, PasswordFor(user));
    }

    string PasswordFor(string user) =>
        Convert.ToBase64String(HMACSHA1.HashData(_secret, Encoding.UTF8.GetBytes(user)));

    // ---- wire ------------------------------------------------------------

    async Task ReceiveLoop(CancellationToken ct)
    {
        // One buffer serves every receive, so each datagram is copied out before Handle runs.
        var buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                var recv = await _socket!.ReceiveMessageFromAsync(buffer, SocketFlags.None, remote, ct);
                var data = buffer.AsSpan(0, recv.ReceivedBytes).ToArray();
                // Handle runs inline on this loop, so a slow handler delays the next receive.
                Handle(data, (IPEndPoint)recv.RemoteEndPoint, recv.PacketInformation.Address);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { }
            catch (Exception) { }
        }
    }

    async Task Sweep(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
            catch (OperationCanceledException) { break; }
            var now = DateTime.UtcNow;
            // ConcurrentDictionary enumeration tolerates removals made during the loop, including
            // the ones Close makes here.
            foreach (var (client, a) in _allocations)
            {
                foreach (var (peer, expiry) in a.Permissions)
                    if (expiry < now) a.Permissions.TryRemove(peer, out _);
                if (a.Expires < now) Close(client);
            }
        }
    }

    void Close(IPEndPoint client)
    {
        // TryRemove ensures only one caller disposes a given allocation even when the sweep and a
        // Refresh race.
        if (!_allocations.TryRemove(client, out var a)) return;
        // Cancelling ends that allocation's RelayLoop before its socket is disposed.
        a.Stop.Cancel();
        try { a.Relay.Dispose(); } catch (Exception) { }
    }

    void Send(byte[] data, IPEndPoint to)
    {
        try { _socket!.SendTo(data, to); } catch (Exception) { }
    }

    // ---- STUN/TURN messages ----------------------------------------------

    void Handle(byte[] data, IPEndPoint from, IPAddress? local)
    {
        // A first byte with top bits 01 means a channel number in 0x4000–0x7FFF, which marks
        // ChannelData; STUN messages always start with bits 00.
        if (data.Length >= 4 && (data[0] & 0xC0) == 0x40) { OnChannelData(data, from); return; }
        if (data.Length < 20 || ReadU32(data, 4) != Cookie) return;

        var type = (ushort)((data[0] << 8) | data[1]);
        var length = (data[2] << 8) | data[3];
        // The declared attribute length must fit inside the datagram, so later parsing stays
        // within the bytes received.
        if (length + 20 > data.Length) return;
        var attrs = ParseAttributes(data, length);

        switch (type)
        {
            // A plain binding request is answered without credentials, reporting the client's
            // address as seen from here.
            case 0x0001: // Binding request — no auth; answer with XOR-MAPPED
                Send(Build(0x0101, data, new()
                {
                    (0x0020, XorAddress(from, data))
                }, key: null), from);
                return;

            case 0x0016: // Send indication
                // A send indication is forwarded only for an existing allocation, with both a peer
                // address and a data attribute, and only to a peer address that holds a live
                // permission.
                if (_allocations.TryGetValue(from, out var allocation) &&
                    attrs.TryGetValue(0x0012, out var pe) && attrs.TryGetValue(0x0013, out var pd))
                {
                    var peer = ReadXorAddress(pe, data);
                    if (peer != null && allocation.Permissions.ContainsKey(peer.Address))
                        ToPeer(allocation, peer, pd);
                }
                return;
        }

        // Everything below needs long-term-credential auth: first a 401
        // challenge (nonce + realm), then the client's retry carries USERNAME,
        // REALM, NONCE and MESSAGE-INTEGRITY computed over the attributes.
        if (!attrs.TryGetValue(0x0006, out var userBytes) || !attrs.ContainsKey(0x0008))
        {
            // OR-ing 0x0110 turns a request type into its error response, e.g. Allocate 0x0003
            // becomes 0x0113.
            Send(Build((ushort)(type | 0x0110), data, new()
            {
                (0x0009, ErrorCode(401, "Unauthorized")),
                (0x0014, Encoding.UTF8.GetBytes(Realm)),
                (0x0015, Encoding.UTF8.GetBytes(_nonce))
            }, key: null), from);
            return;
        }
        var user = Encoding.UTF8.GetString(userBytes);
        var key = KeyFor(user);
        // A malformed, expired or forged username gives a null key and the same 401 as a bad MAC,
        // so the client just retries with fresh credentials.
        if (key == null || !CheckIntegrity(data, key))
        {
            Send(Build((ushort)(type | 0x0110), data, new()
            {
                (0x0009, ErrorCode(401, "Unauthorized")),
                (0x0014, Encoding.UTF8.GetBytes(Realm)),
                (0x0015, Encoding.UTF8.GetBytes(_nonce))
            }, key: null), from);
            return;
        }

        switch (type)
        {
            case 0x0003: // Allocate
            {
                // A second Allocate from the same endpoint is refused rather than replacing the
                // existing relay.
                if (_allocations.ContainsKey(from))
                {
                    Send(Build(0x0113, data, new() { (0x0009, ErrorCode(437, "Allocation Mismatch")) }, key), from);
                    return;
                }
                // Port 0 gives each allocation its own system-chosen relay port.
                var relay = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                var a = new Allocation
                {
                    Client = from,
                    Relay = relay,
                    Advertised = local!,
                    Expires = DateTime.UtcNow.AddSeconds(600)
                };
                // The allocation is registered before its relay loop starts, so Close can find and
                // stop it at any time.
                _allocations[from] = a;
                _ = Task.Run(() => RelayLoop(a));
                var relayEp = new IPEndPoint(a.Advertised, ((IPEndPoint)relay.Client.LocalEndPoint!).Port);
                // A success response carries the relay address, a 600-second lifetime and the
                // client's mapped address, signed with the same key that verified the request.
                Send(Build(0x0103, data, new()
                {
                    (0x0016, XorAddress(relayEp, data)),
                    (0x000D, U32(600)),
                    (0x0020, XorAddress(from, data))
                }, key), from);
                return;
            }

            case 0x0004: // Refresh
            {
                if (!_allocations.TryGetValue(from, out var a))
                {
                    Send(Build(0x0114, data, new() { (0x0009, ErrorCode(437, "Allocation Mismatch")) }, key), from);
                    return;
                }
                // Without a LIFETIME attribute the default is 600; a request for 3600 is capped to
                // 600, and 0 deletes the allocation.
                var life = attrs.TryGetValue(0x000D, out var l) ? (int)ReadU32(l, 0) : 600;
                if (life == 0)
                {
                    Close(from);
                    Send(Build(0x0104, data, new() { (0x000D, U32(0)) }, key), from);
                    return;
                }
                a.Expires = DateTime.UtcNow.AddSeconds(Math.Min(life, 600));
                Send(Build(0x0104, data, new() { (0x000D, U32(Math.Min(life, 600))) }, key), from);
                return;
            }

            case 0x0008: // CreatePermission
            {
                if (!_allocations.TryGetValue(from, out var a) || !attrs.TryGetValue(0x0012, out var pe))
                {
                    Send(Build(0x0118, data, new() { (0x0009, ErrorCode(437, "Allocation Mismatch")) }, key), from);
                    return;
                }
                var peer = ReadXorAddress(pe, data);
                // Permissions are keyed by IP address only, so any port on that peer may then send
                // to the relay.
                if (peer != null) a.Permissions[peer.Address] = DateTime.UtcNow + PermissionLife;
                Send(Build(0x0108, data, new(), key), from);
                return;
            }

            case 0x0009: // ChannelBind
            {
                if (!_allocations.TryGetValue(from, out var a) ||
                    !attrs.TryGetValue(0x000C, out var ch) || !attrs.TryGetValue(0x0012, out var pe))
                {
                    Send(Build(0x0119, data, new() { (0x0009, ErrorCode(400, "Bad Request")) }, key), from);
                    return;
                }
                // The channel number sits in the first two bytes of the CHANNEL-NUMBER value; only
                // 0x4000–0x7FFE are accepted.
                var number = (ushort)((ch[0] << 8) | ch[1]);
                var peer = ReadXorAddress(pe, data);
                if (peer == null || number < 0x4000 || number > 0x7FFE)
                {
                    Send(Build(0x0119, data, new() { (0x0009, ErrorCode(400, "Bad Request")) }, key), from);
                    return;
                }
                // Channels and ChannelOf are the two directions of the same binding and are always
                // written together here.
                a.Channels[number] = peer;
                a.ChannelOf[peer] = number;
                // Binding a channel also installs or renews a permission for that peer's address.
                a.Permissions[peer.Address] = DateTime.UtcNow + PermissionLife;
                Send(Build(0x0109, data, new(), key), from);
                return;
            }
        }
    }

    string? KeyedPassword(string user)
    {
        // A colon at index 0 or no colon at all gives colon < 1, so the username is rejected
        // before parsing.
        var colon = user.IndexOf(':');
        if (colon < 1 || !long.TryParse(user.AsSpan(0, colon), out var expiry)) return null;
        // A username such as "100:7" parses expiry 100, which is already past, so no password is
        // produced.
        if (expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        // The password is rebuilt from the secret, so it matches whatever Credentials issued for
        // the same username.
        return PasswordFor(user);
    }

    /// <summary>Long-term credential key: MD5(user:realm:password).</summary>
    byte[]? KeyFor(string user)
    {
        var password = KeyedPassword(user);
        return password == null
            ? null
            : MD5.HashData(Encoding.UTF8.GetBytes($"{user}:{Realm}:{password}"));
    }

    /// <summary>Verify MESSAGE-INTEGRITY in-place: must be the last attribute,
    /// and HMAC covers the message with the length field set as if
    /// MESSAGE-INTEGRITY were already present (24 bytes incl. its header).</summary>
    static bool CheckIntegrity(byte[] data, byte[] key)
    {
        var length = (data[2] << 8) | data[3];
        int pos = 20;
        // Walks attributes the same way ParseAttributes does, padding each value to four bytes,
        // until it meets the integrity attribute.
        while (pos + 4 <= 20 + length)
        {
            var type = (ushort)((data[pos] << 8) | data[pos + 1]);
            var alen = (data[pos + 2] << 8) | data[pos + 3];
            if (type == 0x0008 && alen == 20)
            {
                var covered = data.AsSpan(0, pos).ToArray();
                // Integrity at pos 60 means 40 bytes of attributes precede it, so the length field
                // is rewritten to 64 before hashing.
                var coveredLength = pos - 20 + 24;
                covered[2] = (byte)(coveredLength >> 8);
                covered[3] = (byte)coveredLength;
                var expected = HMACSHA1.HashData(key, covered);
                // A fixed-time comparison keeps the timing the same however many MAC bytes match.
                return CryptographicOperations.FixedTimeEquals(expected, data.AsSpan(pos + 4, 20));
            }
            pos += 4 + alen + ((4 - alen % 4) % 4);
        }
        return false;
    }

    /// <summary>ChannelData client→peer.</summary>
    void OnChannelData(byte[] data, IPEndPoint from)
    {
        if (!_allocations.TryGetValue(from, out var a)) return;
        var number = (ushort)((data[0] << 8) | data[1]);
        var length = (data[2] << 8) | data[3];
        // Data from an unbound channel or with a length running past the datagram is silently
        // dropped.
        if (length + 4 > data.Length || !a.Channels.TryGetValue(number, out var peer)) return;
        ToPeer(a, peer, data.AsSpan(4, length).ToArray());
    }

    void ToPeer(Allocation a, IPEndPoint peer, byte[] payload)
    {
        try
        {
            a.Relay.Client.SendTo(payload, peer);
            // Counted only after the send succeeds, because a failed send throws first.
            Interlocked.Add(ref RelayedBytes, payload.Length);
        }
        catch (Exception) { }
    }

    /// <summary>Datagrams arriving at the allocation's port go back to the
    /// client — as ChannelData with the 4-byte header when the peer is
    /// channel-bound (most WebRTC media creates a bind right away),
    /// otherwise as a data indication.</summary>
    async Task RelayLoop(Allocation a)
    {
        while (!a.Stop.IsCancellationRequested)
        {
            try
            {
                var result = await a.Relay.ReceiveAsync(a.Stop.Token);
                // Peer traffic is forwarded only while the source address holds an unexpired
                // permission; the sweep removes expired ones later.
                if (!a.Permissions.TryGetValue(result.RemoteEndPoint.Address, out var expiry) ||
                    expiry < DateTime.UtcNow)
                    continue; // dropped, exactly like real TURN
                Interlocked.Add(ref RelayedBytes, result.Buffer.Length);

                // Channel lookup uses the full endpoint, so a bound address sending from another
                // port falls back to a data indication.
                if (a.ChannelOf.TryGetValue(result.RemoteEndPoint, out var number))
                {
                    // ChannelData is padded to four bytes while the length field keeps the real
                    // size: a 5-byte payload gives a 12-byte frame with length 5.
                    var framed = new byte[4 + result.Buffer.Length + ((4 - result.Buffer.Length % 4) % 4)];
                    framed[0] = (byte)(number >> 8);
                    framed[1] = (byte)number;
                    framed[2] = (byte)(result.Buffer.Length >> 8);
                    framed[3] = (byte)result.Buffer.Length;
                    result.Buffer.CopyTo(framed, 4);
                    Send(framed, a.Client);
                }
                else
                {
                    // A data indication needs its own transaction id; the synthesized header
                    // exists only so Build can copy that id and the cookie mask from it.
                    var txn = RandomNumberGenerator.GetBytes(12);
                    var header = new byte[20];
                    header[0] = 0x00; header[1] = 0x17;
                    WriteU32(header, 4, Cookie);
                    txn.CopyTo(header, 8);
                    Send(Build(0x0017, header, new()
                    {
                        (0x0012, XorAddress(result.RemoteEndPoint, header)),
                        (0x0013, result.Buffer)
                    }, key: null), a.Client);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { }
        }
    }

    // ---- helpers ----------------------------------------------------------

    static uint ReadU32(byte[] b, int at) =>
        ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

    static void WriteU32(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    static byte[] U32(int v) { var b = new byte[4]; WriteU32(b, 0, (uint)v); return b; }

    /// <summary>
    /// The error class goes in byte 2 and the number in byte 3: 401 becomes 4 and 1, 437 becomes 4
    /// and 37.
    /// </summary>
    static byte[] ErrorCode(int code, string reason)
    {
        var r = Encoding.UTF8.GetBytes(reason);
        var b = new byte[4 + r.Length];
        b[2] = (byte)(code / 100); b[3] = (byte)(code % 100);
        r.CopyTo(b, 4);
        return b;
    }

    /// <summary>Attributes as (type, value) in order; later duplicates win.</summary>
    static Dictionary<ushort, byte[]> ParseAttributes(byte[] data, int length)
    {
        var map = new Dictionary<ushort, byte[]>();
        int pos = 20;
        while (pos + 4 <= 20 + length)
        {
            var type = (ushort)((data[pos] << 8) | data[pos + 1]);
            var alen = (data[pos + 2] << 8) | data[pos + 3];
            // A truncated attribute stops parsing, keeping only the attributes that were complete.
            if (pos + 4 + alen > data.Length) break;
            map[type] = data.AsSpan(pos + 4, alen).ToArray();
            pos += 4 + alen + ((4 - alen % 4) % 4);
        }
        return map;
    }

    static byte[] XorAddress(IPEndPoint ep, byte[] request)
    {
        // Only IPv4 is encoded; family byte 0x01 marks it.
        var ip = ep.Address.MapToIPv4().GetAddressBytes();
        var attr = new byte[8];
        attr[1] = 0x01; // IPv4
        // The port is XOR-ed with the cookie's top 16 bits: 3478 (0x0D96) becomes 0x2C84.
        var port = (ushort)(ep.Port ^ 0x2112);
        attr[2] = (byte)(port >> 8); attr[3] = (byte)port;
        byte[] cookie = { 0x21, 0x12, 0xA4, 0x42 };
        for (int i = 0; i < 4; i++) attr[4 + i] = (byte)(ip[i] ^ cookie[i]);
        return attr;
    }

    static IPEndPoint? ReadXorAddress(byte[] attr, byte[] request)
    {
        // Non-IPv4 or too-short values return null, which callers treat as no peer.
        if (attr.Length < 8 || attr[1] != 0x01) return null;
        // Reverses XorAddress, so 0x2C84 decodes back to port 3478.
        var port = ((attr[2] << 8) | attr[3]) ^ 0x2112;
        byte[] cookie = { 0x21, 0x12, 0xA4, 0x42 };
        var ip = new byte[4];
        for (int i = 0; i < 4; i++) ip[i] = (byte)(attr[4 + i] ^ cookie[i]);
        return new IPEndPoint(new IPAddress(ip), port);
    }

    /// <summary>Build a message; if <paramref name="key"/> is given, a
    /// MESSAGE-INTEGRITY attribute (20 bytes) is appended and the length
    /// field accounts for it, exactly as HMAC requires.</summary>
    static byte[] Build(ushort type, byte[] request, List<(ushort, byte[])> attrs, byte[]? key)
    {
        using var ms = new MemoryStream();
        // The header is written last, once the attribute length is known.
        ms.Write(new byte[20]); // header placeholder
        foreach (var (t, v) in attrs)
        {
            ms.WriteByte((byte)(t >> 8)); ms.WriteByte((byte)t);
            ms.WriteByte((byte)(v.Length >> 8)); ms.WriteByte((byte)v.Length);
            ms.Write(v);
            // Each value is padded with zeros to four bytes, but its length field keeps the
            // unpadded size.
            for (int i = (4 - v.Length % 4) % 4; i > 0; i--) ms.WriteByte(0);
        }
        var msg = ms.ToArray();
        msg[0] = (byte)(type >> 8); msg[1] = (byte)type;
        WriteU32(msg, 4, Cookie);
        // Bytes 8–19 of the request are its transaction id, which the client uses to pair the
        // response with its request.
        Array.Copy(request, 8, msg, 8, 12); // echo the transaction id

        // With a key, the length already includes the 24-byte integrity attribute before hashing,
        // matching how CheckIntegrity verifies incoming messages.
        var length = msg.Length - 20 + (key != null ? 24 : 0);
        msg[2] = (byte)(length >> 8); msg[3] = (byte)length;
        if (key == null) return msg;

        // The HMAC covers header and attributes only; the integrity attribute itself is appended
        // afterwards with type 0x0008 and length 20.
        var mac = HMACSHA1.HashData(key, msg);
        var full = new byte[msg.Length + 24];
        msg.CopyTo(full, 0);
        full[msg.Length] = 0x00; full[msg.Length + 1] = 0x08;
        full[msg.Length + 2] = 0x00; full[msg.Length + 3] = 0x14;
        mac.CopyTo(full, msg.Length + 4);
        return full;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The keys are copied first because Close removes entries from the dictionary being
        // enumerated.
        foreach (var c in _allocations.Keys.ToList()) Close(c);
        try { _socket?.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// Mutated from the receive loop, the sweep and its own relay loop; the concurrent dictionaries
    /// let these run without locks.
    /// </summary>
    sealed class Allocation
    {
        public required IPEndPoint Client;
        public required UdpClient Relay;
        public required IPAddress Advertised;
        /// <summary>
        /// Set to 600 seconds on Allocate and moved by Refresh; the sweep closes the allocation
        /// once it is past.
        /// </summary>
        public DateTime Expires;
        public readonly ConcurrentDictionary<IPAddress, DateTime> Permissions = new();
        public readonly ConcurrentDictionary<ushort, IPEndPoint> Channels = new();
        public readonly ConcurrentDictionary<IPEndPoint, ushort> ChannelOf = new();
        public CancellationTokenSource Stop = new();
    }
}
