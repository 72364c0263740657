using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneNia.Engine;

namespace TalneNia.Host;

/// <summary>
/// Keeps teammates reachable across the internet. The website passes on
/// every teammate's "I would like to connect" request; the actual connection
/// is a direct WebRTC link. Each request is checked against the device's own
/// key, so even a compromised website cannot impersonate a teammate.
/// </summary>
public sealed class RemoteAccess : IDisposable
{
    /// <summary>How often to look during the quarter hour after the last
    /// activity: a teammate's request is answered within the poll.</summary>
    public static readonly TimeSpan ActivePoll = TimeSpan.FromSeconds(4);

    /// <summary>How often to look once things have gone quiet.</summary>
    public static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(20);

    /// <summary>Idle polling while a relay is registered: the relay does the
    /// noticing, and a request is still answered within the minute.</summary>
    public static readonly TimeSpan RelayIdlePoll = TimeSpan.FromSeconds(60);

    /// <summary>How long after the last activity the host polls fast.</summary>
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(15);

    public event Action<string>? Log;

    public int RelaysAlive => _relays.Alive;

    /// <summary>
    /// Pulls the members and devices right now, before a teammate's request
    /// is given up as unknown: a device just enrolled appears here first.
    /// </summary>
    public Func<Task>? SyncNow { get; set; }

    /// <summary>Sessions whose connection for real is up right now.</summary>
    public int Connected { get { lock (_links) return _links.Count(l => l.Connected); } }

    /// <summary>How long a teammate's connection attempt is answered within.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 40;

    private readonly HostSettings _settings;
    private readonly WebsiteApi _api;
    private readonly Func<long, ECDsa?> _deviceKey;
    private readonly string _localUrl;
    private readonly List<Link> _links = [];
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    /// <summary>
    /// Starting at now means the first quarter hour after start polls every 4 s.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;
    private readonly RelayLink _relays = new();
    private TaskCompletionSource _woken =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private DateTime _lastSync = DateTime.MinValue;

    public RemoteAccess(HostSettings settings, WebsiteApi api,
        Func<long, ECDsa?> deviceKey, string localUrl)
    {
        _settings = settings;
        _api = api;
        _deviceKey = deviceKey;
        _localUrl = localUrl;
        // A relay wake ends the current wait early. TrySetResult ignores further wakes until the
        // loop swaps in a fresh source.
        _relays.Wake += () => _woken.TrySetResult();
    }

    public void Start()
    {
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Drops back to idle polling right away.
    /// </summary>
    public void ForgetActivity()
    {
        // UtcNow minus MinValue always exceeds ActiveWindow, so the next wait uses the idle
        // interval.
        _lastActivity = DateTime.MinValue;
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var poll = await _api.CallAsync(new { action = "rtc_poll", use_relays = _settings.UseRelays });
                if (poll.TryGetProperty("relays", out var relays) &&
                    relays.ValueKind == JsonValueKind.Array)
                {
                    _relays.SetAssignments(relays.EnumerateArray().Select(r => new
                        RelayAssignment(
                            r.GetProperty("host").GetString()!,
                            r.GetProperty("port").GetInt32(),
                            r.GetProperty("pin").GetString()!,
                            r.GetProperty("token").GetString()!)).ToList());
                }
                // With no ice_servers in the reply, offers are answered with an empty server list.
                var ice = poll.TryGetProperty("ice_servers", out var servers)
                    ? servers.EnumerateArray()
                        .SelectMany(x => x.GetProperty("urls").EnumerateArray().Select(u => u.GetString()!))
                        .ToList()
                    : [];
                // A reply without "sessions" throws here. The error is logged and polling
                // continues.
                foreach (var offer in poll.GetProperty("sessions").EnumerateArray())
                {
                    // a request keeps the host polling fast: answering it
                    // happens within seconds instead of waiting out the tick
                    _lastActivity = DateTime.UtcNow;
                    // Clone detaches the element from the poll's document, so the background task
                    // can still read it after this iteration.
                    var copy = offer.Clone();
                    _ = Task.Run(() => AcceptAsync(copy, ice, _stop.Token));
                }
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested)
            {
                Log?.Invoke("Remote access: " + exception.Message);
            }
            // Activity 5 min ago gives 4 s. Activity 20 min ago gives 60 s with a live relay,
            // otherwise 20 s.
            var wait = DateTime.UtcNow - _lastActivity < ActiveWindow
                ? ActivePoll
                : _relays.Alive > 0 ? RelayIdlePoll : IdlePoll;
            // The task is taken before waiting, so a wake during the delay is seen. It is replaced
            // only after it has fired.
            var woken = _woken.Task;
            try
            {
                await Task.WhenAny(Task.Delay(wait, _stop.Token), woken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (woken.IsCompleted)
            {
                _woken = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // A wake counts as activity, so the following polls are fast.
                _lastActivity = DateTime.UtcNow;
            }
        }
    }

    /// <summary>The text a device signs when offering: both endpoints, so a
    /// signature cannot be lifted out of one connection into another.</summary>
    public static byte[] OfferText(long hostDevice, string sdp) =>
        Encoding.UTF8.GetBytes($"TalneNia-RTC-offer\n{hostDevice}\n{sdp}");

    /// <summary>The text the host signs when answering, ditto.</summary>
    public static byte[] AnswerText(long session, long clientDevice, string sdp) =>
        Encoding.UTF8.GetBytes($"TalneNia-RTC-answer\n{session}\n{clientDevice}\n{sdp}");

    private sealed class Link
    {
        public required NativePeer Peer;
        public NativeChannel? Channel;
        public RtcTunnel? Tunnel;
        public volatile bool Connected;
        public long Device;

        public void Close()
        {
            try { Tunnel?.Dispose(); } catch (Exception) { }
            try { Peer.Dispose(); } catch (Exception) { }
        }
    }

    private async Task AcceptAsync(JsonElement offer, List<string> ice, CancellationToken ct)
    {
        var session = offer.GetProperty("session").GetInt64();
        var device = offer.GetProperty("device_id").GetInt64();
        var sdp = offer.GetProperty("sdp").GetString() ?? "";
        var sig = offer.GetProperty("sig").GetString() ?? "";
        // A device enrolled moments ago by a member just signed in elsewhere
        // is not in this host's list yet: pull once before refusing.
        var key = _deviceKey(device);
        // All requests share one resync per 5 s, so a burst of unknown devices triggers one sync,
        // not one each.
        if (key is null && SyncNow is not null && DateTime.UtcNow - _lastSync > TimeSpan.FromSeconds(5))
        {
            _lastSync = DateTime.UtcNow;
            // A failed sync leaves the key null, and the request is refused below.
            try { await SyncNow(); } catch (Exception) { }
            key = _deviceKey(device);
        }
        bool trusted;
        try
        {
            // Malformed base64 or a bad signature format throws and is treated as unsigned.
            trusted = key is not null && key.VerifyData(
                OfferText(_settings.DeviceId, sdp), Convert.FromBase64String(sig),
                HashAlgorithmName.SHA256);
        }
        catch (Exception)
        {
            trusted = false;
        }
        if (!trusted)
        {
            // whoever could forge a request still could not make a
            // teammate's device sign our account's connection offer
            Log?.Invoke($"refused connection request {session}: not signed by a member's device");
            // The refused session is closed at the website, so it is not offered again.
            await Safe(() => _api.CallAsync(new { action = "rtc_close", session }));
            return;
        }
        Link? link = null;
        try
        {
            var bind = Environment.GetEnvironmentVariable("WELVALIO_RTC_BIND");
            var native = new NativePeer(ice, string.IsNullOrEmpty(bind) ? null : bind);
            link = new Link { Peer = native, Device = device };
            lock (_links)
            {
                _links.Add(link);
                // keep only the newest few attempts of the same device
                var ofDevice = _links.Where(l => l.Device == device).ToList();
                // At most 3 links per device are kept, oldest closed first. A fourth attempt
                // closes the first, and the newest is never dropped.
                while (ofDevice.Count > 3)
                {
                    ofDevice[0].Close();
                    _links.Remove(ofDevice[0]);
                    ofDevice.RemoveAt(0);
                }
            }

            var answer = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            native.LocalDescription += (text, type) =>
            {
                if (type == "answer") answer.TrySetResult(text);
            };
            native.LocalCandidate += (candidate, mid) =>
            {
                // The candidate is sent without its "a=" attribute prefix. The m-line index is
                // always 0.
                var body = candidate.StartsWith("a=") ? candidate[2..] : candidate;
                var json = JsonSerializer.Serialize(new { candidate = body, sdpMid = mid, sdpMLineIndex = 0 });
                _ = Safe(() => _api.CallAsync(new { action = "rtc_candidate", session, candidate = json }));
            };
            native.StateChanged += state =>
            {
                // Any terminal state removes the link. Close may therefore run more than once for
                // the same link.
                if (state == NativeState.Connected) link.Connected = true;
                if (state is NativeState.Failed or NativeState.Closed or NativeState.Disconnected)
                {
                    link.Connected = false;
                    link.Close();
                    lock (_links) _links.Remove(link);
                }
            };
            native.DataChannel += channel =>
            {
                link.Channel = channel;
                link.Tunnel = new RtcTunnel(
                    (data, token) => SendOnChannel(channel, data, token),
                    _localUrl);
                channel.Message += link.Tunnel.OnMessage;
                channel.Closed += () =>
                {
                    link.Close();
                    lock (_links) _links.Remove(link);
                };
            };

            // All handlers are attached before the offer is applied, so the answer event cannot be
            // missed.
            native.SetRemoteDescription(sdp, "offer");
            // No answer within 10 s throws a TimeoutException, which the catch logs and cleans up.
            var text = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            // The host signs session, client device and answer, mirroring the offer check.
            var signature = Convert.ToBase64String(_settings.NewSigningKey().SignData(
                AnswerText(session, device, text), HashAlgorithmName.SHA256));
            await _api.CallAsync(new { action = "rtc_answer", session, sdp = text, sig = signature });

            var deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
            // This holds the highest candidate id seen, so each fetch returns only newer
            // candidates.
            long after = 0;
            while (!link.Connected && DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                var fetched = await _api.CallAsync(new { action = "rtc_candidates", session, after });
                foreach (var c in fetched.GetProperty("candidates").EnumerateArray())
                {
                    after = Math.Max(after, c.GetProperty("id").GetInt64());
                    var cand = JsonSerializer.Deserialize<JsonElement>(c.GetProperty("candidate").GetString() ?? "{}");
                    var line = cand.GetProperty("candidate").GetString();
                    if (!string.IsNullOrEmpty(line) && NativePeer.UsefulCandidate(line))
                        native.AddRemoteCandidate(line, cand.TryGetProperty("sdpMid", out var mid) ? mid.GetString() ?? "0" : "0");
                }
                // Remote candidates are fetched every 700 ms until connected, the deadline passes
                // or shutdown.
                try { await Task.Delay(700, ct); } catch (OperationCanceledException) { break; }
            }
            if (!link.Connected)
            {
                Log?.Invoke($"device {device}: no connection within {ConnectTimeoutSeconds} s");
                link.Close();
                lock (_links) _links.Remove(link);
            }
        }
        catch (Exception exception)
        {
            Log?.Invoke($"connection request {session} failed: {exception.Message}");
            link?.Close();
            if (link is not null) lock (_links) _links.Remove(link);
        }
        finally
        {
            // The website session always closes when this method returns. A connected link stays
            // up, since only signalling ends here.
            await Safe(() => _api.CallAsync(new { action = "rtc_close", session }));
        }
    }

    /// <summary>
    /// Sends one frame for the tunnel, but keeps at most 4 MB queued inside
    /// the data channel.
    /// </summary>
    private static async Task SendOnChannel(NativeChannel channel, byte[] data,
        CancellationToken ct)
    {
        // Waits in 2 ms steps while over 4 MB is queued. A channel that closes meanwhile throws
        // instead of waiting forever.
        while (channel.BufferedAmount > 4 * 1024 * 1024)
        {
            if (!channel.IsOpen) throw new IOException("channel closed");
            await Task.Delay(2, ct);
        }
        // A false return from Send is treated as a closed channel.
        if (!channel.Send(data)) throw new IOException("channel closed");
    }

    private static async Task Safe(Func<Task> action)
    {
        // Every failure is swallowed, including website errors.
        try { await action(); } catch (Exception) { }
    }

    public void Dispose()
    {
        // The poll loop is only cancelled, not awaited. Links are closed under the lock so no
        // handler modifies the list meanwhile.
        _relays.Dispose();
        _stop.Cancel();
        lock (_links) { foreach (var l in _links) l.Close(); _links.Clear(); }
    }
}
