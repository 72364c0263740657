using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using TalneNia.Engine;
using TalneNia.Host.Calls;
using TalneNia.Host.Drive;
using TalneNia.Host.Groups;

namespace TalneNia.Host;

/// The whole host for one company: it builds every service, joins them, serves them, and keeps
/// them in step with the website — who the members are, which devices may come in, and where this
/// PC can be found.
public sealed class CompanyHost : IAsyncDisposable
{
    /// How often the host tells the website it is here and asks who the members are.
    public static readonly TimeSpan SyncEvery = TimeSpan.FromSeconds(30);

    readonly HostSettings _settings;
    readonly EncryptionManager _keys;
    readonly DriveIndex _drive;
    readonly GroupService _groups;
    readonly TurnServer _turn = new();
    readonly CrossChat _cross;
    readonly CancellationTokenSource _stop = new();
    Task? _loop;

    public event Action<string>? Log;

    public HostServer Server { get; }
    public Roster Roster { get; } = new();
    public ChatService Chat { get; }
    public RemoteAccess? Remote { get; private set; }
    public CallService Calls { get; }
    public WebsiteApi Api { get; }

    public CompanyHost(HostSettings settings)
    {
        _settings = settings;
        TrustedPhones.Init(settings.DataDir);
        _keys = new EncryptionManager(settings.HostKey);
        Api = new WebsiteApi(settings);
        Chat = new ChatService(new ChatStore(Path.Combine(settings.DataDir, "chat.db"), _keys.DbKeys),
            () => settings.ChatFolder, () => Roster.All.Select(p => (p.UserId, p.Name)));
        _drive = new DriveIndex(Path.Combine(settings.DataDir, "drive.db"), settings.DriveFolder, _keys, Roster);
        _groups = new GroupService(Chat, _drive, Roster);
        Calls = new CallService(Chat, Roster)
        {
            Route = settings.CallRoute,
            Turn = _turn,
            MakeCallChat = _groups.CreateForCall,
            Ring = (convo, by, users, video) =>
                Log?.Invoke($"{Calls.NameOf(by)} is calling {users.Count} {(users.Count == 1 ? "person" : "people")} ({(video ? "video" : "voice")})."),
            RingEnded = (convo, users) => Log?.Invoke($"A call in {convo} ended."),
        };
        // Made before anything can send a message, so no message to another company is missed.
        _cross = new CrossChat(settings, Api, Chat);
        _cross.Log += m => Log?.Invoke(m);
        Server = new HostServer(settings, Chat, _keys, Roster, _drive, Calls, _groups) { Nudge = SyncOnceAsync };
    }

    /// The IPv4 addresses of this PC's networks that are up, loopback left out.
    public static List<string> LanAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString()).Distinct().ToList();

    public async Task StartAsync()
    {
        _turn.Start(_settings.TurnPort);
        Calls.IceServers = LanAddresses().Select(a => $"stun:{a}:{_turn.Port}").ToList();
        await Server.StartAsync(_settings.Port);
        Remote = new RemoteAccess(_settings, Api, TrustedPhones.Get, $"https://127.0.0.1:{Server.Port}")
        {
            SyncNow = SyncOnceAsync,
        };
        Remote.Log += m => Log?.Invoke(m);
        Remote.Start();
        _cross.Start();
        // The website may be out of reach right now: that is said, and the loop tries again.
        try { await SyncOnceAsync(); }
        catch (Exception e) { Log?.Invoke("The website did not answer: " + e.Message); }
        _loop = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await Task.Delay(SyncEvery, _stop.Token); }
            catch (OperationCanceledException) { break; }
            try { await SyncOnceAsync(); }
            catch (Exception e) when (!_stop.IsCancellationRequested) { Log?.Invoke("The website did not answer: " + e.Message); }
        }
    }

    /// One heartbeat with this PC's addresses, then the members and their devices from the website
    /// into the roster, the chat, the trusted devices and the groups; meeting passes go to the
    /// meeting door.
    public async Task SyncOnceAsync()
    {
        var beat = await Api.HeartbeatAsync(LanAddresses());
        if (beat.TryGetProperty("meeting_guests", out var guests) && guests.ValueKind == JsonValueKind.Array)
            MeetingGuests.SetPending(guests.EnumerateArray().Select(g => (
                g.GetProperty("ticket").GetString()!, g.GetProperty("name").GetString() ?? "",
                g.GetProperty("convo").GetString()!)).ToList());

        var reply = await Api.MembersAsync();
        var people = reply.GetProperty("members").EnumerateArray().Select(m => new Roster.Person(
            m.GetProperty("user_id").GetInt64(), m.GetProperty("name").GetString() ?? "",
            m.GetProperty("role").GetString() ?? "member")).ToList();
        Roster.Set(people);
        Chat.Store.RememberPeople(people.Select(p => new ChatPerson(p.UserId, p.Name)));
        TrustedPhones.Update(reply.GetProperty("devices").EnumerateArray().Select(d => new PairedDevice(
            d.GetProperty("id").GetInt64(), d.GetProperty("kind").GetString() ?? "",
            d.GetProperty("public_key").GetString(),
            d.TryGetProperty("user_id", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt64() : null,
            d.GetProperty("user_name").GetString(), d.GetProperty("name").GetString() ?? "")).ToList());
        _groups.AfterPeopleChanged();
        TrustedPhones.SweepGuests();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Remote?.Dispose();
        _cross.Dispose();
        await Server.StopAsync();
        _turn.Dispose();
        if (_loop is not null) await _loop;
    }
}
