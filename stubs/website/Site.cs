// Stand-in for the company website (POST /api/talnenia.php), which cannot be had here: its actions, over state kept in memory.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalneNia.Website;

/// <summary>One person who can sign in, as accounts.json lists them.</summary>
public sealed record Account(long Id, string Email, string Password, string Name);

/// <summary>
/// The program. Arguments are any ASP.NET Core program's, so <c>--urls http://127.0.0.1:5080</c>
/// picks the address; accounts are read once, from accounts.json beside the program.
/// </summary>
public static class Site
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The site, ready to start, with a fresh state.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new State(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        builder.Services.AddSingleton(state);
        builder.Services.AddCors();
        var app = builder.Build();
        app.UseCors();
        // The host's browser page signs in from the host's own origin.
        app.MapPost("/api/talnenia.php", (HttpContext ctx, State state) => state.AnswerAsync(ctx))
            .RequireCors(p => p.AllowAnyOrigin().WithHeaders("Content-Type", "Authorization"));
        Giphy.Map(app, Path.Combine(AppContext.BaseDirectory, "giphy"));
        // The relay listens beside the site, once the site knows its own address.
        app.Lifetime.ApplicationStarted.Register(() => state.Relay.Start(new Uri(app.Urls.First()).DnsSafeHost));
        app.Lifetime.ApplicationStopping.Register(state.Relay.Dispose);
        return app;
    }
}

/// <summary>A call refused with a status and plain words, as <c>{"ok": false, "error": ...}</c>.</summary>
internal sealed class Refused(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>One request: its body, the device its token belongs to (none on login and knock) and where it came from.</summary>
internal sealed record Call(JsonElement Body, Device? Device, string? Ip)
{
    public Device Me => Device!;

    public string Text(string name) =>
        Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new Refused(400, $"{name} is missing.");

    public long Id(string name) => OptId(name) ?? throw new Refused(400, $"{name} is missing.");

    public long? OptId(string name) =>
        Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

    public int? OptInt(string name) =>
        Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    public bool Flag(string name) =>
        Body.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw new Refused(400, $"{name} is missing.");
}

// What the site keeps. Every id but an account's comes from one rising counter.
internal sealed class Device
{
    public long Id, User;
    public string Kind = "", Name = "", PublicKey = "", Token = "";
    public string? LastIp, PublicHost;
    public DateTime? Seen;
    public List<string> LanHosts = [];
    public int? Port;
    /// <summary>For a host: the company it hosts, or keeps a copy of.</summary>
    public long? Company;
}

internal sealed class Company
{
    public long Id;
    public string Name = "", JoinRule = "invite";
    public bool Verified;
    public long? Host;
    public List<long> Copies = [];
}

internal sealed class Member
{
    public long Company, User;
    public string Role = "member";
}

internal sealed record Code(string Text, long Company, string Role, DateTime Expires)
{
    public int UsesLeft { get; set; } = 1;
}

internal sealed record Invitation(long Id, long Company, long User, string Role, long By);
internal sealed record Mail(long Id, long From, long To, string ClientId, string Sealed);
internal sealed record Candidate(long Id, long Session, long From, string Text);
internal sealed record Report(long Company, long User, string Reason, string Details);

internal sealed class Session
{
    public long Id, Host, Client;
    public string Sdp = "", Sig = "";
    public string? AnswerSdp, AnswerSig;
    public bool Handed;
}

internal sealed class Meeting
{
    public string Code = "", Title = "", Convo = "";
    public long Company;
    public DateTime Expires;
    public int? MaxUses;
    public int Used;
}

internal sealed class Guest
{
    public long Id;
    public string Meeting = "", Name = "", Ticket = "";
    public bool? Allowed;
    public bool Handed;
}

/// <summary>Everything the site knows, behind one lock; the actions are in Actions.cs.</summary>
public sealed partial class State
{
    public IReadOnlyList<Account> Accounts { get; }

    /// <summary>The relay hosts keep a line to; see Relay.cs.</summary>
    public Relay Relay { get; } = new();

    private readonly object _gate = new();
    private long _next = 100;
    private readonly List<Device> _devices = [];
    private readonly List<Company> _companies = [];
    private readonly List<Member> _members = [];
    private readonly List<Code> _codes = [], _copyCodes = [];
    private readonly List<Invitation> _invitations = [];
    /// <summary>How each person sees each other one: incoming, outgoing, accepted or blocked.</summary>
    private readonly Dictionary<(long me, long other), string> _contacts = [];
    private readonly List<Mail> _mail = [];
    private readonly List<Session> _sessions = [];
    private readonly List<Candidate> _candidates = [];
    private readonly List<Meeting> _meetings = [];
    private readonly List<Guest> _guests = [];
    private readonly List<Report> _reports = [];

    public State(string seed) =>
        Accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(seed), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public async Task AnswerAsync(HttpContext ctx)
    {
        JsonObject reply;
        try
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var body = doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement : throw new Refused(400, "Bad request.");
            var call = new Call(body, null, ctx.Connection.RemoteIpAddress?.ToString());
            var action = call.Text("action");
            lock (_gate)
            {
                if (action is not ("login" or "meeting_knock"))
                {
                    var token = ctx.Request.Headers.Authorization.ToString();
                    call = call with { Device = _devices.FirstOrDefault(d => token == "Bearer " + d.Token) ?? throw new Refused(401, "Sign in again.") };
                }
                // Serialized under the lock, so the lists the reply reads cannot change meanwhile.
                reply = JsonSerializer.SerializeToNode(Do(action, call)) as JsonObject ?? [];
            }
            reply["ok"] = true;
        }
        catch (Refused r)
        {
            ctx.Response.StatusCode = r.Status;
            reply = new JsonObject { ["ok"] = false, ["error"] = r.Message };
        }
        catch (JsonException)
        {
            ctx.Response.StatusCode = 400;
            reply = new JsonObject { ["ok"] = false, ["error"] = "Bad request." };
        }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(reply.ToJsonString());
    }

    private long NextId() => ++_next;

    private static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

    private Account User(long id) => Accounts.FirstOrDefault(a => a.Id == id) ?? throw new Refused(404, "No such person.");

    private Account? AccountBy(string email) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    private Device Dev(long id) => _devices.First(d => d.Id == id);

    private Company Co(long id) => _companies.FirstOrDefault(c => c.Id == id) ?? throw new Refused(404, "No such company.");

    private Member? MemberOf(long company, long user) => _members.FirstOrDefault(m => m.Company == company && m.User == user);

    private int Count(Company co) => _members.Count(m => m.Company == co.Id);

    private void AddMember(long company, long user, string role)
    {
        if (MemberOf(company, user) is null) _members.Add(new Member { Company = company, User = user, Role = role });
    }

    private static string Role(string role) =>
        role is "owner" or "admin" or "member" or "host" ? role : throw new Refused(400, "No such role.");

    /// <summary>
    /// The company a call is about: a host's own, else company_id, else the caller's first
    /// company; the caller must be in it.
    /// </summary>
    private Company CompanyOf(Call c)
    {
        if (c.Me is { Kind: "host", Company: long hosted }) return Co(hosted);
        var id = c.OptId("company_id") ?? _members.FirstOrDefault(m => m.User == c.Me.User)?.Company
            ?? throw new Refused(404, "You are not in a company.");
        if (MemberOf(id, c.Me.User) is null) throw new Refused(403, "You are not a member of that company.");
        return Co(id);
    }

    /// <summary>The same, for what only an owner or admin (or the person who runs its host) may do.</summary>
    private Company Managed(Call c)
    {
        var co = CompanyOf(c);
        if (MemberOf(co.Id, c.Me.User)?.Role is not ("owner" or "admin" or "host"))
            throw new Refused(403, "Only the company's owner or an admin may do that.");
        return co;
    }

    /// <summary>The company the calling host device hosts or copies.</summary>
    private Company Hosted(Call c) =>
        c.Me is { Kind: "host", Company: long id } ? Co(id) : throw new Refused(403, "Only a company's host may do that.");

    private static int? SeenAgo(Device d) => d.Seen is DateTime at ? (int)(DateTime.UtcNow - at).TotalSeconds : null;

    private object HostObject(Device d, Company? main) => new
    {
        device_id = d.Id, name = d.Name, public_key = d.PublicKey, lan_hosts = d.LanHosts, host_port = d.Port,
        last_ip = d.LastIp, seen_ago = SeenAgo(d), public_host = d.PublicHost,
        duplicates = main?.Copies.Select(id => HostObject(Dev(id), null)) ?? [],
    };

    private object? HostOf(Company co) => co.Host is long id ? HostObject(Dev(id), co) : null;

    /// <summary>Makes the device the company's host, leaving whatever it hosted or copied before.</summary>
    private void Attach(Device d, Company co)
    {
        Detach(d);
        co.Host = d.Id;
        d.Company = co.Id;
    }

    private void Detach(Device d)
    {
        foreach (var co in _companies)
        {
            if (co.Host == d.Id) co.Host = null;
            co.Copies.Remove(d.Id);
        }
        d.Company = null;
    }

    /// <summary>The person leaves the company, and their host devices with them.</summary>
    private void Drop(Company co, long user)
    {
        _members.RemoveAll(m => m.Company == co.Id && m.User == user);
        foreach (var d in _devices.Where(d => d.User == user && d.Company == co.Id)) Detach(d);
    }
}
