/*
 * Runs calls and meetings end to end against the host shared by the host collection. Members join,
 * signal and leave through the host's /v1/call endpoints, while Live collects each member's chat
 * events so a test can wait for one event without losing the others. A visitor admitted on the
 * website seats itself on the host with a one-time ticket and a fresh DeviceKey, then signs later
 * meeting requests as the device id it was given. Two last tests speak raw STUN to the TURN port
 * and fetch the call page.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneNia.Core;
using TalneNia.Engine;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>Calls between members, meeting passes for visitors, the TURN server and the call page, against the running host.</summary>
[Collection("host")]
public sealed class CallTests(HostFixture f)
{
    /// <summary>A member's chat stream, read as the app reads it, until disposed.</summary>
    sealed class Live : IDisposable
    {
        /// <summary>
        /// Filled from the listener callback and drained by NextAsync on the test side, so both
        /// lock this list.
        /// </summary>
        readonly List<(string Name, JsonElement Data)> _events = [];
        /// <summary>
        /// Bounds the whole stream and every wait to 30 seconds, so a missing event fails the test
        /// instead of hanging it.
        /// </summary>
        readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));

        Live() { }

        public static async Task<Live> OpenAsync(HostFixture.Member m)
        {
            var live = new Live();
            // Clone copies each payload out of the reader's document so it stays readable after
            // the callback. An Undefined element is stored as it is, because Clone would throw on
            // it.
            _ = m.Chat.ListenAsync((n, d) => { lock (live._events) live._events.Add((n, d.ValueKind == JsonValueKind.Undefined ? d : d.Clone())); }, live._stop.Token);
            // Returning only after connected ensures later events can't be missed for want of an
            // attached stream.
            await live.NextAsync("connected", _ => true);
            return live;
        }

        /// <summary>The first event of that name, for that call, not taken before.</summary>
        public Task<JsonElement> NextAsync(string name, string convo) =>
            NextAsync(name, d => d.GetProperty("convo").GetString() == convo);

        async Task<JsonElement> NextAsync(string name, Func<JsonElement, bool> match)
        {
            while (true)
            {
                lock (_events)
                {
                    // Takes the earliest match and removes it, so two waits for the same name get
                    // successive events rather than the same one twice.
                    var i = _events.FindIndex(e => e.Name == name && match(e.Data));
                    if (i >= 0) { var d = _events[i].Data; _events.RemoveAt(i); return d; }
                }
                // Polls every 50 ms; once the 30-second token fires, the delay throws and ends the
                // wait.
                await Task.Delay(50, _stop.Token);
            }
        }

        public void Dispose() => _stop.Cancel();
    }

    /// <summary>
    /// The user_id of each entry in a call_state's users array, in the order given.
    /// </summary>
    static long[] Users(JsonElement state) =>
        state.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("user_id").GetInt64()).ToArray();

    [Fact]
    public async Task A_member_rings_a_colleague_who_sees_the_call_and_declines_it()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        using var boLive = await Live.OpenAsync(bo);
        using var cyLive = await Live.OpenAsync(cy);
        // The two members' direct conversation id serves as the call's convo.
        var convo = ChatStore.DirectId(bo.Site.UserId, cy.Site.UserId);

        var joined = await bo.Host.PostJsonAsync("/v1/call/join", new { convo, video = false });
        Assert.Empty(joined.GetProperty("peers").EnumerateArray());
        // Nobody else is in yet, so peers is empty, and the answer points clients at the running
        // TURN server's port.
        Assert.Equal(f.Host.Calls.Turn!.Port, joined.GetProperty("turn").GetProperty("port").GetInt32());
        // The callee is not in the call, yet still receives call_state listing only the caller.
        Assert.Equal([bo.Site.UserId], Users(await cyLive.NextAsync("call_state", convo)));
        var active = Assert.Single(await cy.Chat.ActiveCallsAsync(), c => c.GetProperty("convo").GetString() == convo);
        Assert.False(active.GetProperty("video").GetBoolean());

        await cy.Chat.DeclineCallAsync(convo);
        Assert.Equal("Cy", (await boLive.NextAsync("call_declined", convo)).GetProperty("name").GetString());
        await bo.Host.PostJsonAsync("/v1/call/leave", new { convo });
        // Once the only participant leaves, the call drops out of the active list.
        Assert.DoesNotContain(await cy.Chat.ActiveCallsAsync(), c => c.GetProperty("convo").GetString() == convo);
    }

    [Fact]
    public async Task Two_members_in_a_call_pass_signals_and_leaving_ends_it()
    {
        var cy = await f.JoinAsync(2);
        var dee = await f.JoinAsync(3);
        using var cyLive = await Live.OpenAsync(cy);
        using var deeLive = await Live.OpenAsync(dee);
        var convo = ChatStore.DirectId(cy.Site.UserId, dee.Site.UserId);

        await cy.Host.PostJsonAsync("/v1/call/join", new { convo });
        var joined = await dee.Host.PostJsonAsync("/v1/call/join", new { convo });
        Assert.Equal(cy.Site.UserId, Assert.Single(joined.GetProperty("peers").EnumerateArray()).GetProperty("user_id").GetInt64());
        // Signalling a user who isn't in the call is refused with 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<HostException>(() =>
            cy.Host.PostJsonAsync("/v1/call/signal", new { convo, to = 1234, data = new { t = "offer" } }))).Status);

        await cy.Host.PostJsonAsync("/v1/call/signal", new { convo, to = dee.Site.UserId, data = new { t = "offer", sdp = "v=0" } });
        var signal = await deeLive.NextAsync("call_signal", convo);
        Assert.Equal((cy.Site.UserId, "v=0"), (signal.GetProperty("from").GetInt64(), signal.GetProperty("data").GetProperty("sdp").GetString()));

        await cy.Host.PostJsonAsync("/v1/call/leave", new { convo });
        // After one of the two leaves, the call stays active because the other is still in it.
        Assert.Contains(await cy.Chat.ActiveCallsAsync(), c => c.GetProperty("convo").GetString() == convo);
        await dee.Host.PostJsonAsync("/v1/call/leave", new { convo });
        // call_state events from both joins and the first leave may be queued. They are taken in
        // order until one shows the room empty, and only then is the active list checked.
        while (Users(await deeLive.NextAsync("call_state", convo)).Length > 0) { }
        Assert.DoesNotContain(await cy.Chat.ActiveCallsAsync(), c => c.GetProperty("convo").GetString() == convo);
    }

    [Fact]
    public async Task A_visitor_let_in_on_the_website_joins_the_meeting_once_with_the_pass()
    {
        var bo = await f.JoinAsync(1);
        using var boLive = await Live.OpenAsync(bo);
        var meeting = (await bo.Site.MeetingCreateAsync("Review")).GetProperty("meeting");
        var convo = meeting.GetProperty("convo").GetString()!;
        using var http = new HttpClient();
        var knock = await (await http.PostAsJsonAsync(f.Web.Site + "/api/talnenia.php",
            new { action = "meeting_knock", code = meeting.GetProperty("code").GetString(), name = "Vic" })).Content.ReadFromJsonAsync<JsonElement>();
        var guestId = knock.GetProperty("guest_id").GetInt64();
        Assert.Contains((await bo.Site.MeetingWaitingAsync()).GetProperty("guests").EnumerateArray(), g => g.GetProperty("guest_id").GetInt64() == guestId);
        await bo.Site.MeetingAdmitAsync(guestId, true);
        // One sync after the admission brings the host up to date before the visitor uses the
        // ticket.
        await f.Host.SyncOnceAsync();
        await bo.Host.PostJsonAsync("/v1/call/join", new { convo });

        // The visitor's own key signs every meeting request once the pass has seated them.
        var key = new DeviceKey();
        // Connects under device id 0 with the visitor's new key; in this test it is used only for
        // the public join.
        var door = new HostConnection("127.0.0.1", f.Host.Server.Port, f.Settings.PublicKey, 0, key);
        var pass = new { ticket = knock.GetProperty("ticket").GetString(), public_key = key.PublicKey };
        // The answer gives back the name used when knocking, the members already in the call and
        // the device id the visitor uses from then on.
        var seat = await door.PostJsonAsync("/public/meeting/join", pass);
        Assert.Equal(("Vic", bo.Site.UserId), (seat.GetProperty("name").GetString(),
            Assert.Single(seat.GetProperty("peers").EnumerateArray()).GetProperty("user_id").GetInt64()));
        var vicId = seat.GetProperty("device_id").GetInt64();
        // Those in the room hear the visitor come, under their name, and go.
        JsonElement state;
        // call_state events are taken until one lists the visitor's device id, which shows
        // visitors appear among users under that id.
        while (!Users(state = await boLive.NextAsync("call_state", convo)).Contains(vicId)) { }
        Assert.Contains(state.GetProperty("users").EnumerateArray(), u => u.GetProperty("name").GetString() == "Vic");
        using var vic = new HostConnection("127.0.0.1", f.Host.Server.Port, f.Settings.PublicKey, vicId, key);
        // The visitor reads its own meeting stream rather than the members' chat stream.
        using var stream = await vic.OpenEventsAsync("/v1/meeting/stream");
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Skips events of other names and throws if the stream ends first; the 30-second token
        // bounds the wait.
        async Task<JsonElement> Next(string name)
        {
            while (await stream.NextAsync(wait.Token) is { } e) if (e.Name == name) return e.Data;
            throw new EndOfStreamException();
        }

        await bo.Host.PostJsonAsync("/v1/call/signal", new { convo, to = vicId, data = new { t = "offer" } });
        Assert.Equal(bo.Site.UserId, (await Next("call_signal")).GetProperty("from").GetInt64());
        await vic.PostJsonAsync("/v1/meeting/signal", new { convo, to = bo.Site.UserId, data = new { t = "answer" } });
        Assert.Equal(vicId, (await boLive.NextAsync("call_signal", convo)).GetProperty("from").GetInt64());
        await vic.PostJsonAsync("/v1/meeting/leave", new { });
        // The leave reaches both the visitor's still-open stream and the member, each showing only
        // the member left.
        Assert.Equal([bo.Site.UserId], Users(await Next("call_state")));
        Assert.Equal([bo.Site.UserId], Users(await boLive.NextAsync("call_state", convo)));
        await bo.Host.PostJsonAsync("/v1/call/leave", new { convo });

        // The ticket is single-use: presenting the same pass again is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<HostException>(() => door.PostJsonAsync("/public/meeting/join", pass))).Status);
    }

    [Fact]
    public async Task The_turn_server_answers_a_stun_binding_request_on_loopback()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A 20-byte STUN header with no attributes: binding request type 0x0001, length zero, the
        // fixed magic cookie at offset 4 and a random 12-byte transaction id after it.
        var request = new byte[20];
        request[1] = 0x01;
        new byte[] { 0x21, 0x12, 0xA4, 0x42 }.CopyTo(request, 4);
        RandomNumberGenerator.Fill(request.AsSpan(8));
        await udp.SendAsync(request, new IPEndPoint(IPAddress.Loopback, f.Host.Calls.Turn!.Port));
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var reply = (await udp.ReceiveAsync(wait.Token)).Buffer;

        // 0x0101 is a binding success response, and the cookie and transaction id must come back
        // unchanged.
        Assert.Equal((0x01, 0x01), (reply[0], reply[1]));
        Assert.Equal(request[4..20], reply[4..20]);
        var at = 20;
        while (((reply[at] << 8) | reply[at + 1]) != 0x0020) at += 4 + ((reply[at + 2] << 8) | reply[at + 3]);
        // Port sits at offset 6 of the attribute and is XORed with the cookie's top 16 bits; for
        // example, 0xE242 on the wire gives 0xC350, which is 50000. Each IPv4 byte is XORed with
        // the matching cookie byte from the request.
        var port = ((reply[at + 6] << 8) | reply[at + 7]) ^ 0x2112;
        var address = new IPAddress(reply[(at + 8)..(at + 12)].Select((b, i) => (byte)(b ^ request[4 + i])).ToArray());
        // Nothing sits between client and server on loopback, so the reflected address must equal
        // the client socket's own endpoint.
        Assert.Equal((IPEndPoint)udp.Client.LocalEndPoint!, new IPEndPoint(address, port));
    }

    [Fact]
    public async Task The_host_serves_the_call_page()
    {
        var bo = await f.JoinAsync(1);
        var page = Encoding.UTF8.GetString(await bo.Host.GetBytesAsync("/callpage.html"));
        // Only a named script hook is checked, not the whole page.
        Assert.Contains("window.welvalioReply", page);
    }
}
