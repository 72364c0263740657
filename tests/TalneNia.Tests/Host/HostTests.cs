/*
 * Checks a running host end to end through the shared HostFixture f. Each test joins fixture
 * accounts with f.JoinAsync, or sets up its own company, and then talks to the host through the
 * Core client objects (Site, Chat, Host) or through raw signed HTTP. All tests see the same host,
 * data directory and company from f.Settings, so each one makes its own conversations and files.
 * The "host" collection runs these tests one after another, alongside RemoteTests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using TalneNia.Core;
using TalneNia.Engine;
using TalneNia.Host;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>The host's jobs, through the host program and CompanyHost as it starts them, with Core as the client.</summary>
[Collection("host")]
public sealed class HostTests(HostFixture f)
{
    [Fact]
    public async Task Setup_made_the_company_and_this_host_serves_it()
    {
        var bo = await f.JoinAsync(1);
        // The heartbeat lists every company the account belongs to, and Single with the predicate
        // requires exactly one of them to be the fixture's company, with a Host record.
        var company = Assert.Single(await bo.Site.HeartbeatAllAsync(), c => c.Id == f.Settings.CompanyId);
        Assert.Equal(("Acme", f.Settings.PublicKey, f.Settings.DeviceId), (company.Name, company.Host!.PublicKey, company.Host.DeviceId));
        // The chat database that setup created in the data directory must not open as a plain
        // file.
        Assert.False(EncryptedDb.IsPlainFile(Path.Combine(f.DataDir, "chat.db")));
    }

    [Fact]
    public async Task Invite_prints_a_code_that_another_account_redeems()
    {
        // The invite code is taken as the last line of the program's output, so it must be the
        // final thing printed.
        var (code, output) = await f.ProgramAsync("invite");
        Assert.Equal(0, code);
        // Account 2 signs in on the website and redeems the code, which must land it in the
        // fixture's company as a member.
        var joined = await (await f.Web.SignInAsync(2)).JoinAsync(output.Split('\n')[^1]);
        Assert.Equal((f.Settings.CompanyId, "member"), (joined.Id, joined.Role));
    }

    [Fact]
    public async Task A_windows_client_reads_the_company_and_chats_with_a_colleague()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var (me, people) = await bo.Chat.CompanyAsync();
        Assert.Equal(("Bo", "Acme"), (me.Name, me.Company));
        Assert.Contains(people, p => p.UserId == cy.Site.UserId);

        var events = new List<(string name, JsonElement data)>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // JsonElement.Clone detaches each payload from the document it was parsed from, and a
        // default (Undefined) element is kept as it is because it has no document to clone from.
        // The lock guards the list, since the callback adds to it while the loops below read it.
        var listening = cy.Chat.ListenAsync((n, d) => { lock (events) events.Add((n, d.ValueKind == JsonValueKind.Undefined ? d : d.Clone())); }, stop.Token);
        while (!events.Any(e => e.name == "connected")) await Task.Delay(50);

        // DirectId derives the conversation id from the two user ids, so Bo and Cy address the
        // same conversation.
        var convo = ChatStore.DirectId(bo.Site.UserId, cy.Site.UserId);
        var sent = await bo.Chat.SendAsync(convo, "Hello Cy");
        while (!events.Any(e => e.name == "message")) await Task.Delay(50, stop.Token);
        // The pushed "message" event must carry the id that SendAsync returned, and the stored
        // history must then hold the same message.
        lock (events) Assert.Equal(sent.Id, events.First(e => e.name == "message").data.GetProperty("id").GetInt64());
        Assert.Contains(await cy.Chat.MessagesAsync(convo), m => m.Id == sent.Id && m.Body == "Hello Cy");
        stop.Cancel();
        // Awaiting the listener requires ListenAsync to end without throwing once its token is
        // cancelled.
        await listening;
    }

    [Fact]
    public async Task A_chat_file_resumes_after_a_partial_upload_and_downloads_by_range()
    {
        var bo = await f.JoinAsync(1);
        var dee = await f.JoinAsync(3);
        var convo = ChatStore.DirectId(bo.Site.UserId, dee.Site.UserId);
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        var file = Path.Combine(f.DataDir, "report.bin");
        await File.WriteAllBytesAsync(file, bytes);
        // The lower-case hex SHA-256 of the whole file identifies the upload in both the PUT and
        // the HEAD below.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Only the first 40,000 of the declared 100,000 bytes are sent, so the host answers 202
        // instead of completing the file.
        var partial = await Assert.ThrowsAsync<HostException>(() => bo.Host.PutAsync(
            $"/v1/chat/upload?convo={convo}&name=report.bin&client_id=first", new MemoryStream(bytes[..40_000]), hash, bytes.Length, 0, null));
        Assert.Equal(202, partial.Status);
        // HEAD on the hash reports the 40,000 bytes that are held so far.
        Assert.Equal(40_000, await bo.Host.HeadReceivedAsync("/v1/chat/upload/" + hash));

        // The full send has to succeed with the partial upload already present and must record the
        // file's name and size.
        var message = await bo.Chat.SendFileAsync(convo, file);
        Assert.Equal(("report.bin", 100_000L), (message.FileName, message.FileSize));
        // The requested range is inclusive, so 50,000 to 50,009 is ten bytes, which matches
        // bytes[50_000..50_010] with its exclusive end.
        await using var range = await dee.Host.GetStreamAsync($"/v1/chat/file/{message.Id}", 50_000, 50_009);
        var got = new MemoryStream();
        await range.CopyToAsync(got);
        Assert.Equal(bytes[50_000..50_010], got.ToArray());
    }

    [Fact]
    public async Task A_video_with_no_preview_answers_404_and_the_host_serves_on()
    {
        var bo = await f.JoinAsync(1);
        var file = Path.Combine(f.DataDir, "clip.mp4");
        // 2,000 random bytes under an .mp4 name make a file that yields no preview.
        await File.WriteAllBytesAsync(file, RandomNumberGenerator.GetBytes(2_000));
        var message = await bo.Chat.SendFileAsync(ChatStore.DirectId(bo.Site.UserId, f.Web.Accounts[0].Id), file);
        Assert.Equal(404, await HostFixture.Status(() => bo.Chat.OpenFileAsync(message.Id, true)));
        // The host runs in this process: whatever the thumbnailer left behind is finalized here.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The full 2,000-byte file still downloads, so the host keeps serving after the failed
        // preview.
        Assert.Equal(2_000, (await bo.Host.GetBytesAsync($"/v1/chat/file/{message.Id}")).Length);
    }

    [Fact]
    public async Task An_unknown_device_and_a_bad_signature_are_refused()
    {
        var bo = await f.JoinAsync(1);
        // A fresh key paired with a device id the host does not know is refused with 401.
        var stranger = f.Connect(bo.Site, new DeviceKey(), 987654);
        Assert.Equal(401, (await Assert.ThrowsAsync<HostException>(() => stranger.Chat.CompanyAsync())).Status);
        // The real device id paired with a different key gets past the device lookup but fails
        // signature verification.
        var forger = f.Connect(bo.Site, new DeviceKey(), bo.Site.DeviceId);
        var refused = await Assert.ThrowsAsync<HostException>(() => forger.Chat.CompanyAsync());
        Assert.Equal((401, "Bad signature."), (refused.Status, refused.Message));

        // The same signed request a second time is refused.
        using var http = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } } });
        // Signs one GET of /v1/company, using the SHA-256 hex of an empty body, and reuses these
        // headers for both sends.
        var headers = bo.Host.SignHeaders("GET", "/v1/company", Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant());
        // A new HttpRequestMessage is built on each call because HttpClient will not send the same
        // message twice.
        async Task<HttpStatusCode> Send()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{f.Host.Server.Port}/v1/company");
            foreach (var (name, value) in headers) request.Headers.Add(name, value);
            return (await http.SendAsync(request)).StatusCode;
        }
        // The tuple awaits left to right, so the first send gets 200 and the identical second send
        // gets 401.
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.Unauthorized), (await Send(), await Send()));
    }

    [Fact]
    public async Task Run_stops_within_seconds_while_a_client_listens_and_frees_its_turn_port()
    {
        // Account 4 gets its own company "Elco" with separate settings, so stopping this host
        // leaves the fixture's host running.
        var settings = await HostFixture.SetupAsync(f.Web, 4, "Elco");
        // A free TURN port is saved into the settings so that the started process binds it and the
        // test can check it afterwards.
        settings.TurnPort = HostFixture.FreePort();
        settings.Save();
        var key = new DeviceKey();
        var site = await f.Web.SignInAsync(4, "windows", key);
        var run = await HostFixture.RunAsync(settings);
        try
        {
            var chat = new ChatApi(new HostConnection("127.0.0.1", settings.Port, settings.PublicKey, site.DeviceId, key));
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var hello = new TaskCompletionSource();
            var listening = chat.ListenAsync((name, _) => { if (name == "hello") hello.TrySetResult(); }, stop.Token);
            // Waiting for "hello" ensures a listener is connected when the stop signal arrives.
            await hello.Task.WaitAsync(stop.Token);

            var stopping = Stopwatch.StartNew();
            // Sends SIGINT to the host process, and the stopwatch measures how long it takes to
            // exit with the listener still open.
            Process.Start("kill", ["-INT", run.Id.ToString()]).WaitForExit();
            await run.WaitForExitAsync(stop.Token);
            Assert.True(stopping.Elapsed < TimeSpan.FromSeconds(5), $"run took {stopping.Elapsed} to stop");
            // Binding a UDP socket to the TURN port throws if the exited process still holds it.
            new UdpClient(new IPEndPoint(IPAddress.Any, settings.TurnPort)).Dispose();
            stop.Cancel();
            await listening;
        }
        finally { if (!run.HasExited) run.Kill(); }
    }
}
