/*
 * Runs an HTTPS server on a self-signed certificate made from the host's own signing key, and lets
 * only registered phones reach its /v1 routes. StartAsync builds the pipeline in a fixed order:
 * static web files and /public routes, then the RequireSignedRequest middleware, then the /v1
 * routes of this class and the other route classes. The middleware checks each request's device
 * id, signature, time and signature freshness, then stores the device id in ctx.Items for the
 * handlers that follow. Replay state lives in static dictionaries, so every instance shares it and
 * it survives a stop and restart.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalneNia.Engine;
using TalneNia.Host.Calls;
using TalneNia.Host.Drive;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace TalneNia.Host;

/// The server in this computer. The phones talk to it directly.
///
/// Every request from a phone has to be signed, and the signature is checked against that
/// phone's key. Only phones known to this computer get in.
public sealed class HostServer
{
    /// <summary>
    /// Seconds a request's X-Time may differ from this computer's clock. It is also how long past
    /// its kept time a signature stays in SeenSignatures.
    /// </summary>
    const int MaxClockSkewSeconds = 300;

    /// The newest request time seen from each device, so an old signed request cannot be
    /// replayed.
    static readonly ConcurrentDictionary<long, long> NewestRequest = new();

    /// The signatures served, each kept until its time would no longer pass the skew check, so the
    /// same signed request is never served twice; pruned at most once a second.
    static readonly ConcurrentDictionary<string, long> SeenSignatures = new();
    /// <summary>
    /// Unix second of the last prune of SeenSignatures. Interlocked.Exchange returns the old value,
    /// so only the first request within a given second walks the dictionary.
    /// </summary>
    static long _seenPruned;

    /// The largest JSON body that is read into memory to be hashed. A file transfer (PUT)
    /// has no body limit; its hash comes in a header.
    const long MaxJsonBodyBytes = 1_000_000;

    readonly HostSettings _settings;
    readonly ChatService _chat;
    readonly EncryptionManager _keys;
    readonly Roster _roster;
    readonly DriveIndex _drive;
    readonly CallService _calls;
    readonly Groups.GroupService _groups;
    /// <summary>
    /// Null while stopped, and set only after the app has started, which is how StartAsync and
    /// StopAsync tell whether a server is running.
    /// </summary>
    Microsoft.AspNetCore.Builder.WebApplication? _app;

    public int Port { get; private set; }
    DateTime _lastNudge = DateTime.MinValue;

    public HostServer(HostSettings settings, ChatService chat, EncryptionManager keys,
                      Roster roster, DriveIndex drive, CallService calls,
                      Groups.GroupService groups)
    {
        _calls = calls;
        _groups = groups;
        _settings = settings;
        _chat = chat;
        _keys = keys;
        _roster = roster;
        _drive = drive;
    }

    /// <summary>
    /// Returns at once if already running. Port 0 lets the system choose a free port, which is then
    /// read back into Port.
    /// </summary>
    public async Task StartAsync(int port)
    {
        if (_app != null) return;

        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        if (Environment.GetEnvironmentVariable("WELVALIO_HOST_LOG") != null)
        {
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
        }

        var certificate = MakeCertificate();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Lifts Kestrel's body limit for every request so a PUT file transfer can stream any
            // size; POST bodies are limited instead in RequireSignedRequest by Content-Length.
            k.Limits.MaxRequestBodySize = null;
            k.ListenAnyIP(port, o => o.UseHttps(certificate));
        });

        var app = builder.Build();
        MapPublic(app);
        Calls.MeetingRoutes.MapPublic(app, _calls);
        // Static files are registered before this and answer first, while endpoint handlers, the
        // /public ones included, run after it; that is why the middleware itself passes /public
        // paths through.
        app.Use(RequireSignedRequest);
        MapRoutes(app);
        TalneNia.Engine.ChatRoutes.Map(app, _chat, _keys);
        GifRoutes.Map(app, _settings, _chat, _keys);
        TalneNia.Engine.ProfileRoutes.Map(app, _chat.Store, _roster);
        DriveRoutes.Map(app, _drive, _chat, _roster);
        CallRoutes.Map(app, _calls, _chat, _roster);
        Calls.MeetingRoutes.Map(app, _calls, _chat);
        Groups.GroupRoutes.Map(app, _groups);
        await app.StartAsync();
        _app = app;
        // With port 0 the bound port is parsed from the first URL, so a URL ending in :51234 gives
        // Port 51234.
        Port = port == 0 ? new Uri(app.Urls.First()).Port : port;
    }

    public async Task StopAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Cleared so a later StartAsync builds a fresh server.
        _app = null;
    }

    /// <summary>
    /// Makes a certificate valid from one day ago, which tolerates a clock slightly behind, for
    /// twenty years, signed with the host's key. It is re-imported from a PFX export so the
    /// returned certificate holds its own copy of the private key after the key and the first
    /// certificate are disposed.
    /// </summary>
    X509Certificate2 MakeCertificate()
    {
        using var key = _settings.NewSigningKey();
        var request = new CertificateRequest("CN=VeltaLia", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        return new X509Certificate2(made.Export(X509ContentType.Pfx), (string?)null,
            X509KeyStorageFlags.Exportable);
    }

    // ---- who may call ------------------------------------------------------

    static async Task Reject(HttpContext ctx, int status, string message)
    {
        // Writes {"error": message} as JSON; the pipeline stops only because every caller returns
        // without calling next.
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { error = message });
    }

    /// <summary>
    /// Passes /public through untouched and answers 404 outside /v1. Otherwise it needs integer
    /// X-Device and X-Time, a known device, a valid X-Sig over method, raw target, time and body
    /// hash, a time that passes the skew rule and an unseen signature. Only then is the device
    /// marked active and its id stored.
    /// </summary>
    static async Task RequireSignedRequest(HttpContext ctx, RequestDelegate next)
    {
        var req = ctx.Request;
        if (req.Path.StartsWithSegments("/public")) { await next(ctx); return; }
        if (!req.Path.StartsWithSegments("/v1")) { await Reject(ctx, 404, "Not found."); return; }

        if (!long.TryParse(req.Headers["X-Device"], out var deviceId)
            || !long.TryParse(req.Headers["X-Time"], out var time))
        {
            await Reject(ctx, 401, "Missing X-Device or X-Time.");
            return;
        }

        // A null key means the device id is not registered, and the request is refused with 401.
        var key = TrustedPhones.Get(deviceId);
        if (key is null) { await Reject(ctx, 401, "This device is not part of the company."); return; }

        // The body of a file transfer is a byte stream that goes on until the receiver has
        // it. Hashing it would read the whole file into memory before a single byte moved.
        string bodyHash;
        if (req.Method == "PUT")
        {
            // The signed hash is the one the phone sends, lower-cased so either hex case matches;
            // the body is not read here.
            bodyHash = req.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
        }
        else if (req.Method == "POST" && req.ContentLength is not <= MaxJsonBodyBytes)
        {
            // Reached when Content-Length is over 1,000,000 or absent, because the pattern "is not
            // <= MaxJsonBodyBytes" is also true for null. A POST without a length therefore gets
            // 413.
            await Reject(ctx, 413, "Body too large.");
            return;
        }
        else if (req.Method == "POST")
        {
            // Buffering lets the body be read here for hashing and then rewound to 0, so the
            // endpoint reads it again from the start.
            req.EnableBuffering();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            req.Body.Position = 0;
            bodyHash = Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant();
        }
        else
        {
            // GET and other methods sign the SHA-256 of no bytes, so the signed string keeps its
            // four lines.
            bodyHash = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)).ToLowerInvariant();
        }

        // The raw target, query string included, is used instead of the decoded path so the bytes
        // match what the phone signed.
        var target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
        // For example, a GET of /v1/company with time 1000 verifies "GET\n/v1/company\n1000\n"
        // followed by the empty-body hash.
        var signed = Encoding.UTF8.GetBytes($"{req.Method}\n{target}\n{time}\n{bodyHash}");
        byte[] signature;
        // Malformed base64 in X-Sig, or a missing header, fails decoding or verification and is
        // answered as a bad signature.
        try { signature = Convert.FromBase64String(req.Headers["X-Sig"].ToString()); }
        catch (FormatException) { await Reject(ctx, 401, "Bad signature."); return; }
        if (!key.VerifyData(signed, signature, HashAlgorithmName.SHA256))
        {
            await Reject(ctx, 401, "Bad signature."); return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var skewTooBig = Math.Abs(now - time) > MaxClockSkewSeconds;
        // Example with now = 1000: a time of 900 is within the skew and passes. A time of 500 is
        // past the skew, so it passes only if it is no more than 5 seconds older than the device's
        // newest time. With newest 600 it is refused, and with newest 502 it is accepted. GetOrAdd
        // stores 0 for a new device, so its first request is never refused here.
        var newest = NewestRequest.GetOrAdd(deviceId, 0L);
        // A phone whose clock is wrong (most often a fresh install) must not lose the
        // ability to call forever. Past the allowed skew, anything more than a few seconds
        // older than the newest request seen is a replay and still refused.
        if (skewTooBig && time < newest - 5)
        {
            await Reject(ctx, 401, "Clock difference too large."); return;
        }
        // An entry is dropped once its kept time is more than MaxClockSkewSeconds behind now. For
        // example, with now 1000, an entry kept until 699 is removed and one kept until 700 stays.
        if (Interlocked.Exchange(ref _seenPruned, now) != now)
            foreach (var (seen, until) in SeenSignatures)
                if (until < now - MaxClockSkewSeconds) SeenSignatures.TryRemove(seen, out _);
        // Keyed by the signature's base64 and kept until max(time, now), so a future-dated request
        // stays remembered until that time plus the skew. TryAdd also fails when a concurrent
        // request added the same signature first.
        if (!SeenSignatures.TryAdd(Convert.ToBase64String(signature), Math.Max(time, now)))
        {
            await Reject(ctx, 401, "This request was already received."); return;
        }
        // The newest time is recorded only after every check has passed, and Max stops concurrent
        // updates from moving it backwards.
        NewestRequest.AddOrUpdate(deviceId, time, (_, old) => Math.Max(old, time));

        PhoneActivity.Seen(deviceId, false, true);
        // Handlers read this back with a cast to long, as /v1/company does.
        ctx.Items["device"] = deviceId;
        await next(ctx);
    }

    // ---- public pages ------------------------------------------------------

    void MapPublic(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Serves a web folder beside the program only if it exists, adds index files for directory
        // paths, and sends no-cache so browsers revalidate each file.
        var web = Path.Combine(AppContext.BaseDirectory, "web");
        if (Directory.Exists(web))
        {
            var files = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(web);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache",
            });
        }

        app.MapGet("/public/info", () =>
            Results.Json(new { name = _settings.CompanyName, company_id = _settings.CompanyId, product = "TalneNia", site = _settings.SiteUrl }));

        // Rung by other phones after they make a change, so this one refreshes at once.
        // Calls closer than three seconds apart are skipped.
        app.MapPost("/public/nudge", () =>
        {
            if (DateTime.UtcNow - _lastNudge < TimeSpan.FromSeconds(3))
                return Results.Json(new { ok = true, skipped = true });
            _lastNudge = DateTime.UtcNow;
            // The task is discarded so the nudge is answered without waiting for the refresh;
            // nothing runs when Nudge is null.
            _ = Nudge?.Invoke();
            return Results.Json(new { ok = true });
        });
    }

    /// <summary>
    /// Run for every nudge that is not skipped; it may be left null.
    /// </summary>
    public Func<Task>? Nudge { get; set; }

    void MapRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/v1/info", () =>
            Results.Json(new { name = _settings.CompanyName, product = "VeltaLia", version = "1",
                               company_id = _settings.CompanyId }));

        app.MapGet("/v1/company", (HttpContext ctx) =>
        {
            // RequireSignedRequest sets this before any /v1 handler runs, so it is present here.
            var deviceId = (long)ctx.Items["device"]!;
            var info = TrustedPhones.Info(deviceId);
            // A device that passed the signature check but has no info record gets 403.
            if (info is null) return Results.Json(new { error = "Unknown device." }, statusCode: 403);

            var me = _roster.Get(info.UserId);
            var details = _chat.Store.AllDetails();
            return Results.Json(new
            {
                name = _settings.CompanyName,
                me = new { user_id = info.UserId, name = info.Owner, role = me?.Role ?? "member" },
                people = _roster.All.Select(p =>
                {
                    // Details are optional per person, and missing fields become empty strings.
                    var d = details.GetValueOrDefault(p.UserId);
                    // employee_id is filled only when the caller may edit details or the row is
                    // the caller's own; otherwise it is null. The caller's own role falls back to
                    // member when the roster lacks them.
                    return new
                    {
                        user_id = p.UserId, name = p.Name, role = p.Role, online = _chat.IsOnline(p.UserId),
                        designation = d?.Designation ?? "", department = d?.Department ?? "",
                        company_mail = d?.CompanyMail ?? "",
                        employee_id = ProfileRoutes.CanEditDetails(me) || p.UserId == info.UserId
                                     ? d?.EmployeeId ?? "" : null,
                    };
                }),
            });
        });
    }
}
