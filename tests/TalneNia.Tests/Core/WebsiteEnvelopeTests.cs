using System.Net;
using System.Text;
using System.Text.Json;
using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Core;

/// <summary>
/// WebsiteClient's ok/error envelope and NetworkApi's optional fields, against a listener in this
/// test that answers each request with the next prepared status and body.
/// </summary>
public sealed class WebsiteEnvelopeTests : IDisposable
{
    readonly HttpListener _listener = new();
    /// <summary>
    /// Consumed one entry per request. An empty queue makes Dequeue throw inside the listener loop,
    /// so every request a test makes needs an answer queued first.
    /// </summary>
    readonly Queue<(int status, string body)> _answers = new();
    /// <summary>
    /// Every request body is parsed as JSON, so each client call must post a JSON body, even one
    /// with no arguments.
    /// </summary>
    readonly List<(string? auth, JsonElement body)> _asked = new();
    readonly string _site;

    public WebsiteEnvelopeTests()
    {
        // HttpListener prefixes must end with a slash.
        _site = $"http://127.0.0.1:{HostFixture.FreePort()}/";
        _listener.Prefixes.Add(_site);
        _listener.Start();
        // Serves requests until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                using var reader = new StreamReader(ctx.Request.InputStream);
                // Cloned so the recorded body outlives the JsonDocument it was parsed from.
                var asked = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
                _asked.Add((ctx.Request.Headers["Authorization"], asked));
                var (status, body) = _answers.Dequeue();
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// Queues one answer and returns a client already holding token. Pass null to make the first
    /// request go out unauthenticated.
    /// </summary>
    WebsiteClient Answer(int status, string body, string? token = "t")
    {
        _answers.Enqueue((status, body));
        return new WebsiteClient(_site, token);
    }

    [Fact]
    public async Task Login_keeps_the_new_token_and_sends_it_after()
    {
        // No token is given, so the login request must carry no Authorization header, which
        // _asked[0] checks below.
        var site = Answer(200, """{"ok":true,"device_token":"new","device_id":4,"user_id":2,"user_name":"Ana"}""", null);
        await site.LoginAsync("a@x", "pw", "windows", "PC", "KEY");
        Assert.Equal(("new", 4L, 2L, "Ana"), (site.Token, site.DeviceId, site.UserId, site.UserName));
        // The next request must use the token from the login answer. An invite with no arguments
        // sends company_id as JSON null.
        _answers.Enqueue((200, """{"ok":true,"code":"AB12"}"""));
        Assert.Equal("AB12", await site.InviteAsync());
        Assert.Null(_asked[0].auth);
        Assert.Equal("login", _asked[0].body.GetProperty("action").GetString());
        Assert.Equal("Bearer new", _asked[1].auth);
        Assert.Equal(JsonValueKind.Null, _asked[1].body.GetProperty("company_id").ValueKind);
    }

    /// <summary>
    /// Four ways an answer fails: an error under a failing status, an error flag under 200, a
    /// failing status with ok true and no text, and a body that isn't JSON. The last two get the
    /// client's fixed wording, and every case keeps the HTTP status.
    /// </summary>
    [Theory]
    [InlineData(401, """{"ok":false,"error":"Sign in again."}""", "Sign in again.")]
    [InlineData(200, """{"ok":false,"error":"No such code."}""", "No such code.")]
    [InlineData(409, """{"ok":true}""", "Request failed.")]
    [InlineData(500, "<html>oops</html>", "The website did not answer as expected.")]
    public async Task A_refusal_carries_the_websites_words_and_status(int status, string body, string message)
    {
        var e = await Assert.ThrowsAsync<WebsiteException>(() => Answer(status, body).JoinAsync("X"));
        Assert.Equal((message, status), (e.Message, e.Status));
    }

    [Fact]
    public async Task Heartbeat_reads_the_host_and_its_optional_fields()
    {
        // host_port is a string, so Port reads as null. The null inside duplicates is skipped, and
        // the one real duplicate gets an empty Duplicates list of its own.
        var site = Answer(200, """
            {"ok":true,"companies":[
              {"id":1,"name":"A","role":"owner","host":{"device_id":9,"name":"PC","public_key":"K","lan_hosts":["10.0.0.2"],
               "host_port":"x","seen_ago":3,"duplicates":[null,{"device_id":10,"name":"B","public_key":"L","lan_hosts":[]}]}},
              {"id":2,"name":"B","role":null,"host":null}]}
            """);
        var list = await site.HeartbeatAllAsync();
        var host = list[0].Host!;
        Assert.Equal((9L, null, 3, "10.0.0.2"), (host.DeviceId, host.Port, host.SeenAgoSeconds, host.LanHosts[0]));
        Assert.Equal(10, Assert.Single(host.Duplicates).DeviceId);
        Assert.Empty(host.Duplicates[0].Duplicates);
        // A null role falls back to member, and a null host to no host.
        Assert.Equal(("member", null), (list[1].Role, list[1].Host));
    }

    [Fact]
    public async Task NetworkApi_reads_absent_and_null_optional_fields_as_none()
    {
        var net = new NetworkApi(Answer(200, """
            {"ok":true,"companies":[{"id":1,"name":"A","role":"admin","join_rule":null,"members":3,"has_host":true,"host_seen_ago":null},
                                    {"id":2,"name":"B","role":"member","join_rule":"open","members":1,"has_host":false,"host_seen_ago":12}]}
            """));
        var mine = await net.CompaniesAsync();
        // A null join_rule reads as invite, and a null host_seen_ago stays null, while a number is
        // kept.
        Assert.Equal(("invite", null), (mine[0].JoinRule, mine[0].HostSeenAgo));
        Assert.Equal(12, mine[1].HostSeenAgo);

        // verified given as the string "true" reads as false, and BrowseAsync with no query still
        // sends query as an empty string.
        _answers.Enqueue((200, """{"ok":true,"companies":[{"id":5,"name":"Open","members":2,"has_host":true,"joined":false,"verified":"true"}]}"""));
        Assert.False(Assert.Single(await net.BrowseAsync()).Verified);
        Assert.Equal("", _asked[^1].body.GetProperty("query").GetString());

        // found false wins over a present user object, so the lookup returns null.
        _answers.Enqueue((200, """{"ok":true,"found":false,"user":{"user_id":1,"name":"x"}}"""));
        Assert.Null(await net.FindByEmailAsync("nobody@x"));
        _answers.Enqueue((200, """{"ok":true,"found":true,"user":{"user_id":6,"name":"Bo"}}"""));
        Assert.Equal((6L, "Bo"), await net.FindByEmailAsync("bo@x"));
    }
}
