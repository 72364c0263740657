using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalneNia.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace TalneNia.Host.Calls;

// Routes for guests who hold a meeting pass. The phones have no sockets, so
// what happens in a call reaches them over a stream.
public static class MeetingRoutes
{
    private static readonly JsonSerializerOptions Out = new JsonSerializerOptions
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// Incoming names match in any casing; replies always use snake_case.
    /// </summary>
    private static readonly JsonSerializerOptions In = new JsonSerializerOptions
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
      PropertyNameCaseInsensitive = true };

    internal static IResult Reply<T>(T value, int status = 200)
        => Results.Text(JsonSerializer.Serialize(value, MeetingRoutes.Out),
            "application/json", Encoding.UTF8, status);

    internal static async Task<T?> Read<T>(HttpContext ctx) where T : class
    {
        try
        {
            // Malformed JSON yields null, which callers answer with 400.
            return await ctx.Request.ReadFromJsonAsync<T>(MeetingRoutes.In);
        }
        catch (JsonException) { return null; }
    }

    // The one meeting route a guest may use without having a pass yet is the
    // front door; every other one checks for a pass first.
    public static void MapPublic(WebApplication app, CallService calls)
    {
        app.MapPost("/public/meeting/join", async (HttpContext ctx) =>
        {
            JoinTicketBody? b = await Read<JoinTicketBody>(ctx);
            if (b?.Ticket is null || b.PublicKey is null)
                return Reply(new { error = "Bad request." }, 400);

            // A pass can be claimed only once; a second try gets 403.
            if (!MeetingGuests.TryClaim(b.Ticket, out string name,
                    out string convo))
                return Reply(new
                {
                    error = "This meeting pass has expired or was already used. "
                          + "Ask to be let in again."
                }, 403);

            long guest;
            try
            {
                // The seat lasts four hours, the same span as the relay credentials from TurnFor.
                // A key that cannot be used makes AddGuest throw, which becomes a 400.
                guest = TrustedPhones.AddGuest(b.PublicKey, name, convo,
                    TimeSpan.FromHours(4));
            }
            catch (Exception)
            {
                return Reply(new { error = "That key did not make sense." }, 400);
            }

            // Listed before joining, so the call's state reaches the guest under their own name.
            calls.AllowGuest(convo, guest, name);
            // Video is on unless the body sends false, so a missing value counts as true. A null
            // list means the call is full.
            List<long>? others = calls.Join(convo, guest,
                b.Video != false);
            if (others is null)
                return Reply(new
                {
                    error = $"The call is full ({CallService.MaxPeople} people)."
                }, 409);

            // The route is "direct" whenever there is no relay, and relay credentials are sent
            // only when a relay exists and the route is not "direct".
            return Reply(new
            {
                device_id = guest,
                name,
                // who is already in, so the first arrival has boxes to fill
                peers = others.Select(id => new { user_id = id, name = calls.NameOf(id) })
                              .ToList(),
                ice_servers = calls.IceServers
                    .Select(u => new { urls = u })
                    .ToList(),
                route = calls.Turn is null ? "direct" : calls.Route,
                turn   = calls.Turn is null || calls.Route == "direct"
                    ? null : TurnFor(calls, guest),
                max = CallService.MaxPeople,
                video = calls.IsVideo(convo),
                convo
            });
        });
    }

    public static void Map(WebApplication app, CallService calls, ChatService chat)
    {
        // What happens in the call arrives over this. A ping every 20
        // seconds tells a quiet call apart from a dropped connection.
        app.MapGet("/v1/meeting/stream", async ctx =>
        {
            TrustedPhones.GuestInfo? g = GuestMeeting(ctx);
            if (g is null) { ctx.Response.StatusCode = 403; return; }
            var me = (long) ctx.Items["device"]!;

            // A stream is slow on purpose, so the minimum response rate
            // must not close it.
            var rate = ctx.Features.Get<Microsoft.AspNetCore.Server.Kestrel.Core
                .Features.IHttpMinResponseDataRateFeature>();
            // Kestrel would otherwise close a response that sends little data for long stretches,
            // which this stream does by design.
            if (rate is not null)
                rate.MinDataRate = null;

            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";

            // Stopping the host ends the stream too, or the stop waits for every open one.
            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            CancellationToken ct = stopping.Token;
            using ChatService.Subscription sub = chat.Subscribe(me);
            try
            {
                // The hello event is flushed at once so the phone knows the stream is open before
                // any call event arrives.
                await ctx.Response.WriteAsync("event: hello\ndata: {}\n\n", ct);
                await ctx.Response.Body.FlushAsync(ct);
                using var ping = new PeriodicTimer(TimeSpan.FromSeconds(20));
                Task<bool> pingTask = ping.WaitForNextTickAsync(ct).AsTask();
                // Both waits are started once and only the one that finished is re-armed, so a
                // pending tick or read is never dropped or awaited twice.
                Task<bool> readTask = sub.Reader.WaitToReadAsync(ct).AsTask();
                while (!ct.IsCancellationRequested)
                {
                    Task<bool> done = await Task.WhenAny(pingTask, readTask);
                    if (done == readTask)
                    {
                        // False means the subscription's channel was completed, so the stream
                        // ends.
                        if (!await readTask) break;
                        // All queued frames are drained before waiting again, so a burst is
                        // written in one pass.
                        while (sub.Reader.TryRead(out string? frame))
                            await ctx.Response.WriteAsync(frame, ct);
                        readTask = sub.Reader.WaitToReadAsync(ct).AsTask();
                    }
                    else
                    {
                        // False means the timer was stopped, so the stream ends.
                        if (!await pingTask) break;
                        await ctx.Response.WriteAsync(": ping\n\n", ct);
                        await ctx.Response.Body.FlushAsync(ct);
                        pingTask = ping.WaitForNextTickAsync(ct).AsTask();
                    }
                }
            }
            catch (OperationCanceledException) { }
        });

        app.MapPost("/v1/meeting/leave", async (HttpContext ctx) =>
        {
            TrustedPhones.GuestInfo? g = GuestMeeting(ctx);
            if (g is null)
                return Reply(new { error = "This meeting pass has expired." }, 403);

            // The conversation comes from the pass, not from the request.
            calls.Leave(g.Convo, (long) ctx.Items["device"]!);
            return Reply(new { status = "ok" });
        });

        app.MapPost("/v1/meeting/signal", async (HttpContext ctx) =>
        {
            TrustedPhones.GuestInfo? me = GuestMeeting(ctx);
            if (me is null)
                return Reply(new { error = "This meeting pass has expired." }, 403);

            SignalBody? b = await Read<SignalBody>(ctx);
            // The conversation must match the pass, so a guest can only signal within their own
            // call.
            if (b?.Convo is null || b.Convo != me.Convo)
                return Reply(new { error = "Bad request." }, 400);

            return calls.Signal(b.Convo, (long) ctx.Items["device"]!, b.To,
                b.Data)
                ? Reply(new { status = "ok" })
                : Reply(new { error = "That person is not in the call." }, 404);
        });
    }

    private sealed record JoinTicketBody(string? Ticket, string? PublicKey, bool? Video);
    private sealed record LeaveBody(string? Convo);
    /// <summary>
    /// Data is passed on as received, without being parsed.
    /// </summary>
    private sealed record SignalBody(string? Convo, long To, JsonElement Data);

    // The pass is looked up each time rather than remembered, so a guest who
    // is turned away part way through is not still in the call until they
    // hang up.
    internal static TrustedPhones.GuestInfo? GuestMeeting(HttpContext ctx) =>
        TrustedPhones.GuestOf((long) ctx.Items["device"]!);

    // Tied to the person rather than to a call.
    internal static object TurnFor(CallService calls, long userId)
    {
        (string u, string c) = calls.Turn!.Credentials(userId, TimeSpan.FromHours(4));
        return new { port = calls.Turn.Port, username = u, credential = c };
    }
}
