using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalneNia.Core;
using TalneNia.Core.Tunnel;
using TalneNia.Sync;

namespace TalneNia.App.Services;

/// <summary>
/// Everything for the signed-in user, for as many companies as they have.
///
/// Signing in lists their companies and opens each one's host.  They then have
/// one of them selected at a time, with chat, drive and group chats for
/// exactly that company.
///
/// A host that cannot be reached on the network is reached through the server's
/// tunnel.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// Port used for any host, main or duplicate, that does not give its own.
    /// </summary>
    private const int DefaultPort = 47900;

    public AppSettings Settings { get; }
    public DeviceKey Key { get; }
    public WebsiteClient Website { get; }

    public NetworkApi Network { get; }

    /// Your companies.
    public List<CompanyInfo> Companies { get; private set; } = new();

    /// Every company you are connected to, by id.
    public Dictionary<long, CompanyLink> Links { get; } = new();

    /// What is on screen right now.
    public CompanyLink? Current { get; private set; }

    // The company you have on screen, which is what everything in the rest of
    // the program works with.  These read what is selected right now.
    public CompanyInfo? Company => Current?.Company;
    public HostConnection? Host => Current?.Host;
    public ChatApi? Chat => Current?.Chat;
    public DriveApi? Drive => Current?.Drive;
    public GroupApi? Groups => Current?.Groups;
    public SyncEngine? Engine => Current?.Engine;
    public Me? Me => Current?.Me;
    public string? HostAddress => Current?.HostAddress;
    public int HostPort => Current?.HostPort ?? 0;
    public string? HostPublicKey => Current?.HostPublicKey;

    public List<string> Activity { get; } = new();

    /// <summary>Where your company drives live on this machine.</summary>
    public string DriveRoot =>
        Environment.GetEnvironmentVariable("WELVALIO_SYNC_FOLDER")
        ?? Settings.SyncFolder
        ?? Settings.DefaultFolder;

    /// <summary>
    /// First fires five minutes after construction, then every five minutes until Dispose.
    /// </summary>
    private readonly Timer _retryTimer;

    /// <summary>Letter Explorer mounted the drive at, if one was.</summary>
    public char? DriveLetter { get; private set; }

    public Session(AppSettings settings)
    {
        Settings = settings;
        Key = settings.Key();
        Website = new WebsiteClient(settings.SiteUrl, settings.SignedIn ? settings.Token : null);
        Network = new NetworkApi(Website);

        // Message copies that have not made it yet are retried on a timer, so
        // they still arrive even though nothing happens between two people.
        _retryTimer = new Timer(_ => RetryQueuesNow(), null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// A message copy that did not arrive is retried.
    private void RetryQueuesNow()
    {
        List<CompanyLink> all;
        // Copy under the lock so background connects can add links while this loop runs. Each
        // flush is started and not awaited.
        lock (Links) all = Links.Values.ToList();
        foreach (var link in all)
            SendQueue.FlushAsync(Settings, link.Chat, link.Company.Id);
    }

    /// What is on screen has changed — sidebar, member list, messages.
    public event Action? ActivityChanged;

    private void Log(string line)
    {
        lock (Activity)
        {
            // Newest first. Inserting at 0 and then dropping index 50 keeps the list at 50 entries
            // at most.
            Activity.Insert(0, $"{DateTime.Now:HH:mm}  {line}");
            if (Activity.Count > 50) Activity.RemoveAt(50);
        }
        // Raised outside the lock so handlers can read Activity without blocking Log.
        ActivityChanged?.Invoke();
    }

    /// The company list changed — one came or went.
    public event Action? LinksChanged;

    // ── the way in ──────────────────────────────────────────────────────────

    public async Task SignInAsync(string email, string password)
    {
        await Website.LoginAsync(email, password, "windows",
            Settings.DeviceName, Key.PublicKey);
        Settings.SignedInAs(Website);
    }

    /// The companies the signed-in user is in.
    public async Task<List<CompanyInfo>> LoadCompaniesAsync()
        => Companies = await Website.HeartbeatAllAsync();

    /// <summary>
    /// A pasted " ab12 " is sent as "AB12".
    /// </summary>
    public async Task<CompanyInfo> JoinAsync(string code)
        => await Website.JoinAsync(code.Trim().ToUpperInvariant());

    // ── connections ─────────────────────────────────────────────────────────

    /// One company's share of a session: its own host and everything reached
    /// through it.
    private async Task<CompanyLink> LinkAsync(CompanyInfo company)
    {
        // Throws when the company has no host. The order is LAN addresses, public host, last known
        // IP, then this machine. Distinct keeps the first occurrence, so that order holds.
        var candidates = (company.Host ?? throw new HostException(
                $"{company.Name}'s host is not set up yet.", 0))
            .LanHosts.Concat(string.IsNullOrEmpty(company.Host.PublicHost) ? Array.Empty<string>()
                                                                            : new[] { company.Host.PublicHost })
            .Concat(company.Host.LastIp is null ? Array.Empty<string>()
                                                : new[] { company.Host.LastIp })
            .Concat(new[] { "127.0.0.1" })
            .Distinct().ToList();

        // Force the far side path for testing on one machine.
        if (Environment.GetEnvironmentVariable("WELVALIO_FORCE_REMOTE") is not null)
            candidates.Clear();

        // The most recent failure, used in the final error message.
        Exception? last = null;
        HostConnection candidate;

        // The company's own host first, then each copy of it on another
        // employee, if the company has any.
        foreach (var candidateHost in new[] { company.Host }
                 .Concat(company.Host!.Duplicates))
        {
            // The main host is told apart from its duplicates by device id only.
            var isDuplicate = candidateHost.DeviceId != company.Host.DeviceId;

            // A duplicate is reached at its own addresses; only the company's
            // own host is also tried on this machine.
            var addresses = isDuplicate
                ? candidateHost.LanHosts
                    .Concat(string.IsNullOrEmpty(candidateHost.PublicHost) ? Array.Empty<string>()
                                                                           : new[] { candidateHost.PublicHost })
                    .Concat(candidateHost.LastIp is null ? Array.Empty<string>()
                                                         : new[] { candidateHost.LastIp })
                    .Distinct().ToList()
                : candidates;

            // On the LAN: a direct connection to each address in turn.
            foreach (var address in addresses)
            {
                // The four-second timeout keeps each unreachable address from stalling the loop
                // for long.
                candidate = new HostConnection(address, candidateHost.Port ?? DefaultPort,
                    candidateHost.PublicKey, Settings.DeviceId, Key,
                    TimeSpan.FromSeconds(4));
                try
                {
                    var chat = new ChatApi(candidate);

                    // Let the host know we are here before asking.
                    await candidate.NudgeAsync();

                    Me? me = null;
                    int attempt = 0;
                    // A 401 is retried six times, 1.5 seconds apart, which is about nine seconds
                    // in all. The third failure also nudges again. A seventh 401, or any other
                    // error, falls to the outer catch and the next address is tried.
                    while (me is null)
                    {
                        try { me = (await chat.CompanyAsync()).me; }
                        catch (HostException e) when (e.Status == 401 && attempt < 6)
                        {
                            // It has not heard of us yet: this is our first move
                            // since signing in.  Wait for it rather than failing.
                            await Task.Delay(1500);
                            if (attempt == 2) await candidate.NudgeAsync();
                        }
                        attempt++;
                    }

                    // Reopen without the short timeout used for trying, then
                    // close the trial line.
                    var usable = new HostConnection(address, candidateHost.Port ?? DefaultPort,
                        candidateHost.PublicKey, Settings.DeviceId, Key);
                    // The trial connection is closed only once the long-lived one exists.
                    candidate.Dispose();

                    var link = new CompanyLink
                    {
                        Company = company,
                        Host = usable,
                        Chat = new ChatApi(usable),
                        Drive = new DriveApi(usable),
                        Groups = new GroupApi(usable),
                        Me = me,
                        // The standing host of a duplicated company is one of its
                        // employees: say so plainly rather than naming a device.
                        HostAddress = address + (isDuplicate
                            ? " (standing in for the main host)" : ""),
                        HostPort = candidateHost.Port ?? DefaultPort,
                        HostPublicKey = candidateHost.PublicKey,
                    };

                    // Background connects and this method can both write Links. Any earlier link
                    // for the same company is disposed before it is replaced.
                    lock (Links)
                    {
                        if (Links.TryGetValue(company.Id, out var previous)) previous.Dispose();
                        Links[company.Id] = link;
                    }
                    // Failures here are swallowed, so a link is still returned without
                    // notification state.
                    await LoadNotifyStateAsync(link);
                    // Started and not awaited, so queued copies go out without delaying the
                    // connect.
                    SendQueue.FlushAsync(Settings, link.Chat, company.Id);
                    return link;
                }
                catch (Exception e)
                {
                    last = e;
                    candidate.Dispose();
                }
            }
        }

        // Not reachable on the LAN — through the server.
        try
        {
            // Reached only when no address on the main host or any duplicate answered.
            var remote = await RemoteLink.ConnectAsync(Website, Key, Settings.DeviceId,
                company.Host, 60);
            // The connection through the server waits up to thirty minutes per request, not the
            // four seconds used on the LAN.
            candidate = remote.Connection(Settings.DeviceId, Key,
                TimeSpan.FromMinutes(30));

            var chat = new ChatApi(candidate);
            Me me;
            // A failed request closes the tunnel and its connection, which no link holds yet.
            try { me = (await chat.CompanyAsync()).me; }
            catch { candidate.Dispose(); remote.Dispose(); throw; }
            var link = new CompanyLink
            {
                Company = company,
                Host = candidate,
                Remote = remote,
                Chat = chat,
                Drive = new DriveApi(candidate),
                Groups = new GroupApi(candidate),
                Me = me,
                HostAddress = "over the internet",
                HostPort = company.Host.Port ?? DefaultPort,
                HostPublicKey = company.Host.PublicKey,
            };
            lock (Links)
            {
                if (Links.TryGetValue(company.Id, out var previous)) previous.Dispose();
                Links[company.Id] = link;
            }
            await LoadNotifyStateAsync(link);
            SendQueue.FlushAsync(Settings, link.Chat, company.Id);
            return link;
        }
        catch (Exception e) when (last is not null || e is HostException)
        {
            last = e;
        }

        // Status 0 marks a connection failure, not a reply from the host.
        throw new HostException(
            $"Could not reach {company.Name}'s host" +
            (last is not null ? ": " + last.Message : ".") +
            " Its PC may be off.", 0);
    }

    /// Connects to the company and every other one its user is in.  The one with
    /// the saved selection, otherwise the first.
    public async Task ConnectAsync(long? companyId = null)
    {
        // The list is fetched again on every connect, so companies joined since sign-in are
        // included.
        Companies = await Website.HeartbeatAllAsync();
        if (Companies.Count == 0)
            throw new InvalidOperationException("You are not in a company.");

        // An explicit id wins over the saved one. If neither is in the list, the first company is
        // used.
        var company = Companies.FirstOrDefault(
            c => c.Id == (companyId ?? Settings.CurrentCompanyId)) ?? Companies[0];

        // Current and the saved selection change only after the link succeeds. A failure leaves
        // both as they were.
        Current = await LinkAsync(company);
        Settings.CurrentCompanyId = company.Id;
        Settings.Save();

        // The rest connect in the background. The list is taken under the lock, since the links
        // started here are stored while it would still be read.
        List<CompanyInfo> rest;
        lock (Links) rest = Companies.Where(c => c.Id != company.Id && !Links.ContainsKey(c.Id)).ToList();
        foreach (var c in rest)
            _ = Task.Run(async () =>
            {
                try { var l = await LinkAsync(c); await StartDriveAsync(l); }
                catch (Exception e) { Log($"{c.Name}: {e.Message}"); }
                LinksChanged?.Invoke();
            });
    }

    /// Puts another of the user's companies on screen.
    public async Task SwitchAsync(long companyId)
    {
        // A company missing from Links is looked up fresh and connected before it is selected.
        // Background connects may be storing links, so the look-up takes the lock.
        CompanyLink? link;
        lock (Links) Links.TryGetValue(companyId, out link);
        if (link is null)
        {
            // Added since the list was loaded.
            var company = (await Website.HeartbeatAllAsync()).FirstOrDefault(c => c.Id == companyId)
                          ?? throw new InvalidOperationException("You are not in that company.");
            link = await LinkAsync(company);
            await StartDriveAsync(link);
        }
        Current = link;
        Settings.CurrentCompanyId = companyId;
        Settings.Save();
    }

    // ── do not disturb and notification preferences ─────────────────────────

    private static async Task LoadNotifyStateAsync(CompanyLink link)
    {
        try
        {
            (link.MutedConvos, link.DndUntil) = await link.Chat.NotifyStateAsync();
        }
        catch (Exception) { /* keep what we were showing */ }
    }

    /// Asks the host again, rather than waiting for the host poll, so turning
    /// Do not disturb on reads as instant.
    public async Task RefreshNotifyStateAsync()
    {
        if (Current is not null) await LoadNotifyStateAsync(Current);
    }

    public bool IsMuted(string convo)
        => Current is not null && Current.MutedConvos.Contains(convo);

    // ── the drive ───────────────────────────────────────────────────────────

    /// A company name as a folder name — Windows allows fewer characters in one
    /// than a company name may hold.
    private static string FolderName(string name)
    {
        var cleaned = new string(name.Select(c =>
            Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c).ToArray()).Trim();
        // Invalid file name characters become '-'. Trailing dots are dropped because Windows
        // strips them from folder names. "A/B." gives "A-B", and "..." gives "Company".
        return cleaned.TrimEnd('.').Length == 0 ? "Company" : cleaned.TrimEnd('.');
    }

    /// Starts the drive for the company on screen.
    public Task StartDriveAsync()
        => Current is null ? Task.CompletedTask : StartDriveAsync(Current);

    /// One folder for each company, with its own copy of it and its own record.
    private async Task StartDriveAsync(CompanyLink link)
    {
        // Calling again for a link whose engine already exists does nothing, so no second engine
        // starts on the same folder.
        if (link.Drive is null || link.Engine is not null) return;

        var name = FolderName(link.Company.Name);
        // Companies whose names give the same folder (Windows ignores case) would share it: the one
        // with the lowest id keeps the plain name, the others add their id.
        if (Companies.Any(c => c.Id < link.Company.Id
                               && string.Equals(FolderName(c.Name), name, StringComparison.OrdinalIgnoreCase)))
            name += $" ({link.Company.Id})";
        var folder = Path.Combine(DriveRoot, name);
        // Sync state is kept per company id, so renaming a company does not lose it.
        var state = Path.Combine(Settings.DataDir, $"sync-{link.Company.Id}.json");
        var engine = new SyncEngine(folder, state, link.Drive)
        {
            // One account per company: each has its own folder.
            AccountKey = $"company-{link.Company.Id}",
            DisplayName = "TalneNia - " + link.Company.Name,
        };
        // The company name is prefixed only when there is more than one company to tell apart.
        engine.Log += m => Log(Companies.Count > 1 ? link.Company.Name + ": " + m : m);
        link.Engine = engine;
        await engine.StartAsync(true);

        // The resolved root is saved, including one taken from the environment variable, so later
        // runs use it without the variable.
        Settings.SyncFolder = DriveRoot;
        Settings.Save();
        ApplyDriveLetter();
    }

    /// Puts the drive in the Explorer sidebar, or takes it off.
    public void ApplyDriveLetter()
    {
        if (Settings.ShowDriveLetter)
        {
            Directory.CreateDirectory(DriveRoot);
            // A saved letter is used only if it is exactly one character.
            var preferred = Settings.DriveLetter is { Length: 1 } s ? s[0] : (char?)null;
            DriveLetter = TalneNia.Sync.DriveLetter.Ensure(DriveRoot, preferred);
            // Stores whatever Ensure gave back, which may differ from the preferred letter or be
            // null.
            Settings.DriveLetter = DriveLetter?.ToString();
            Settings.Save();
        }
        else
        {
            // Something is removed only if a letter is currently mapped to this root.
            var existing = TalneNia.Sync.DriveLetter.Current(DriveRoot);
            if (existing is not null)
            {
                TalneNia.Sync.DriveLetter.Remove(existing.Value);
                DriveLetter = null;
            }
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so no new retry starts on links being disposed.
        _retryTimer.Dispose();
        lock (Links) foreach (var l in Links.Values) l.Dispose();
    }
}
