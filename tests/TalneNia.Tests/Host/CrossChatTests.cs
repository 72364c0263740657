using System.Diagnostics;
using System.Security.Cryptography;
using TalneNia.Core;
using TalneNia.Engine;
using TalneNia.Host;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>Chat between contacts in two companies, each company with its own host: set up and run
/// as processes of the host program (the hosts' static state keeps them out of one process), over a
/// website stand-in of this class's own.</summary>
[Collection("host")]
public sealed class CrossChatTests(WebsiteFixture web) : IClassFixture<WebsiteFixture>
{
    static async Task Until(Func<Task<bool>> done)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (!await done()) await Task.Delay(200, limit.Token);
    }

    [Fact]
    public async Task Contacts_in_two_companies_chat_through_their_two_hosts()
    {
        var (acme, bolt) = (await HostFixture.SetupAsync(web, 0, "Acme"), await HostFixture.SetupAsync(web, 1, "Bolt"));
        var (anaKey, boKey) = (new DeviceKey(), new DeviceKey());
        var ana = await web.SignInAsync(0, "windows", anaKey);
        var bo = await web.SignInAsync(1, "windows", boKey);
        // Before the hosts run: a running host asks the website for its peers only once a minute.
        Assert.Equal("pending", await new NetworkApi(ana).AskContactAsync(web.Accounts[1].Email));
        await new NetworkApi(bo).AcceptContactAsync(ana.UserId);

        var running = new List<Process>();
        try
        {
            running.Add(await HostFixture.RunAsync(acme));
            running.Add(await HostFixture.RunAsync(bolt));
            var anaChat = new ChatApi(new HostConnection("127.0.0.1", acme.Port, acme.PublicKey, ana.DeviceId, anaKey));
            var boChat = new ChatApi(new HostConnection("127.0.0.1", bolt.Port, bolt.PublicKey, bo.DeviceId, boKey));
            var convo = ChatStore.DirectId(ana.UserId, bo.UserId);
            await Until(async () => (await anaChat.ConversationsAsync()).Any(c => c.Id == convo && c.Title == "Bo")
                                    && (await boChat.ConversationsAsync()).Any(c => c.Id == convo && c.Title == "Ana"));

            await anaChat.SendAsync(convo, "Hello Bo");
            await Until(async () => (await boChat.MessagesAsync(convo)).Any(m => m.Body == "Hello Bo" && m.SenderName == "Ana"));
            await boChat.SendAsync(convo, "Hello Ana");
            await Until(async () => (await anaChat.MessagesAsync(convo)).Any(m => m.Body == "Hello Ana" && m.SenderName == "Bo"));

            var stranger = ChatStore.DirectId(ana.UserId, web.Accounts[2].Id);
            Assert.Equal(403, (await Assert.ThrowsAsync<HostException>(() => anaChat.SendAsync(stranger, "Hello Cy"))).Status);
        }
        finally { running.ForEach(p => p.Kill()); }
    }

    [Fact]
    public async Task Mail_that_was_tampered_with_or_is_from_no_peer_is_not_taken()
    {
        var (cyan, deer) = (await HostFixture.SetupAsync(web, 2, "Cyan"), await HostFixture.SetupAsync(web, 3, "Deer"));
        var cy = await web.SignInAsync(2);
        var dee = await web.SignInAsync(3);
        await new NetworkApi(cy).AskContactAsync(web.Accounts[3].Email);
        await new NetworkApi(dee).AcceptContactAsync(cy.UserId);

        // Deer's side of the link, pumped here by hand.
        var chat = new ChatService(new ChatStore(Path.Combine(deer.DataDir, "chat.db")), () => deer.ChatFolder);
        chat.Store.RememberPeople([new ChatPerson(dee.UserId, "Dee")]);
        using var cross = new CrossChat(deer, new WebsiteApi(deer), chat);
        var convo = ChatStore.DirectId(cy.UserId, dee.UserId);
        List<string> Bodies() => chat.Store.Messages(convo, dee.UserId, null, 50).Select(m => m.Body).ToList();

        // Mail from Cy as Cyan's host puts it in the website's mailbox, sealed by the given key.
        using var cyanKey = cyan.NewSigningKey();
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        async Task Mail(string clientId, string text, ECDsa signer, bool tamper = false)
        {
            var id = CrossChat.MailboxId(cy.UserId, clientId);
            var seal = Convert.FromBase64String(CrossChat.Seal(new CrossChat.XPayload(1, cy.UserId, dee.UserId, "Cy", text,
                DateTime.UtcNow.ToString("o"), id), signer, deer.PublicKey));
            if (tamper) seal[^1] ^= 1;
            await new WebsiteApi(cyan).CallAsync(new { action = "x_send", from_user = cy.UserId, to_user = dee.UserId, client_id = id, @sealed = Convert.ToBase64String(seal) });
        }
        await Mail("1", "changed on the way", cyanKey, tamper: true);
        await Mail("2", "not sealed by Cyan's host", forger);
        await Mail("3", "genuine", cyanKey);
        await cross.PumpOnceAsync();
        Assert.Equal(["genuine"], Bodies());

        // Mail to a peer whose host key does not seal is counted a try, and the mail behind it still goes.
        chat.Store.SetExternalPeers([(dee.UserId, chat.Store.ExternalPeerOf(cy.UserId)), (dee.UserId, new ExternalPeer(77, "Gil", "", 0))]);
        Assert.NotNull(chat.SendText(dee.UserId, "Dee", ChatStore.DirectId(dee.UserId, 77), "gil", "Hello Gil"));
        Assert.NotNull(chat.SendText(dee.UserId, "Dee", convo, "hello", "Hello Cy"));
        await cross.PumpOnceAsync();
        Assert.Equal(77, Assert.Single(chat.Store.PendingOut()).To);

        // Dee's answer waits to go; then the contact ends, and the host learns it from x_peers.
        Assert.NotNull(chat.SendText(dee.UserId, "Dee", convo, "answer", "Thanks"));
        await Mail("4", "after the contact ended", cyanKey);
        await new NetworkApi(dee).RemoveContactAsync(cy.UserId);
        await cross.RefreshPeersAsync();
        for (var i = 0; i < 20; i++) await cross.PumpOnceAsync();
        Assert.Single(chat.Store.PendingOut());
        await cross.PumpOnceAsync();
        Assert.Empty(chat.Store.PendingOut());
        Assert.Equal(["genuine", "Hello Cy", "Thanks"], Bodies());
    }
}
