/*
 * Checks that a client can reach the host through the server when no direct route works.
 * RemoteLink.ConnectAsync takes the member's site, key and device id together with the host record
 * from the heartbeat, and its Connection is handed to ChatApi as a direct connection would be.
 * f.Host.Remote exposes the host-side counters that the tests read.
 */
using System.Text.Json;
using TalneNia.Core;
using TalneNia.Core.Tunnel;
using TalneNia.Engine;
using TalneNia.Host;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>Reaching the host through the server: RemoteLink over the data-channel stand-in, the offer check, the relay.</summary>
[Collection("host")]
public sealed class RemoteTests(HostFixture f)
{
    /// <summary>
    /// Reads the fixture company's Host record from the member's heartbeat.
    /// </summary>
    private async Task<HostInfo> HostOfAsync(HostFixture.Member m) =>
        (await m.Site.HeartbeatAllAsync()).Single(c => c.Id == f.Settings.CompanyId).Host!;

    [Fact]
    public async Task A_client_with_no_direct_address_reads_chats_and_hears_through_the_server()
    {
        var bo = await f.JoinAsync(1);
        // The copy clears the LAN hosts and last IP and uses a port nothing listens on, so the
        // only remaining path is through the server.
        var unreachable = await HostOfAsync(bo) with { LanHosts = [], Port = HostFixture.FreePort(), LastIp = null };
        using var remote = await RemoteLink.ConnectAsync(bo.Site, bo.Key, bo.Site.DeviceId, unreachable, 60);
        using var host = remote.Connection(bo.Site.DeviceId, bo.Key, TimeSpan.FromMinutes(1));
        var chat = new ChatApi(host);
        var (me, _) = await chat.CompanyAsync();
        Assert.Equal(("Bo", "Acme"), (me.Name, me.Company));
        // The host's counter shows at least one client arrived through the server.
        Assert.True(f.Host.Remote!.Connected > 0);

        var events = new List<(string name, JsonElement data)>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var listening = chat.ListenAsync((n, d) => { lock (events) events.Add((n, d.ValueKind == JsonValueKind.Undefined ? d : d.Clone())); }, stop.Token);
        while (!events.Any(e => e.name == "connected")) await Task.Delay(50, stop.Token);
        // Sends to the direct conversation with account 0, and the listener on the same link must
        // receive the event.
        var sent = await chat.SendAsync(ChatStore.DirectId(bo.Site.UserId, f.Web.Accounts[0].Id), "Over the server");
        while (!events.Any(e => e.name == "message")) await Task.Delay(50, stop.Token);
        lock (events) Assert.Equal(sent.Id, events.First(e => e.name == "message").data.GetProperty("id").GetInt64());
        stop.Cancel();
        await listening;
    }

    [Fact]
    public async Task An_offer_not_signed_by_the_device_is_refused()
    {
        var bo = await f.JoinAsync(1);
        // A new key stands in for the device's own key, and the server refuses the offer with 403.
        // Dispose runs only if ConnectAsync returns.
        var refused = await Assert.ThrowsAsync<HostException>(async () =>
            (await RemoteLink.ConnectAsync(bo.Site, new DeviceKey(), bo.Site.DeviceId, await HostOfAsync(bo), 30)).Dispose());
        Assert.Equal(403, refused.Status);
    }

    [Fact]
    public async Task A_relay_wake_makes_the_host_answer_before_its_idle_poll()
    {
        var bo = await f.JoinAsync(1);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (f.Host.Remote!.RelaysAlive == 0) await Task.Delay(50, stop.Token);
        f.Host.Remote.ForgetActivity();
        // Once the fast poll under way is over, the host waits out the idle one: a minute, with a relay.
        await Task.Delay(RemoteAccess.ActivePoll + TimeSpan.FromSeconds(1));
        using var remote = await RemoteLink.ConnectAsync(bo.Site, bo.Key, bo.Site.DeviceId, await HostOfAsync(bo), 10);
        using var host = remote.Connection(bo.Site.DeviceId, bo.Key, TimeSpan.FromMinutes(1));
        // The answer has to arrive through the relay's wake rather than after the minute-long idle
        // poll.
        Assert.Equal("Bo", (await new ChatApi(host).CompanyAsync()).me.Name);
    }
}
