using System.Text.Json;
using TalneNia.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneNia.Host.Calls;

// Routes for members in a call: the member-side twin of MeetingRoutes. What happens in the call
// (call_state, call_signal, call_declined, call_chat) reaches them on their chat stream.
public static class CallRoutes
{
    // The replies and the request reading are MeetingRoutes' own, so both sides of a call speak alike.
    private static IResult Reply<T>(T value, int status = 200) => MeetingRoutes.Reply(value, status);
    private static Task<T?> Read<T>(HttpContext ctx) where T : class => MeetingRoutes.Read<T>(ctx);

    private static long? Me(HttpContext ctx) =>
        TrustedPhones.Info((long) ctx.Items["device"]!)?.UserId;

    private static readonly IResult Unknown = Reply(new { error = "Unknown device." }, 403);

    public static void Map(WebApplication app, CallService calls, ChatService chat, Roster roster)
    {
        // The calls this person could still join: ringing ones they are not in yet.
        app.MapGet("/v1/call/active", (HttpContext ctx) =>
            Me(ctx) is { } me ? Reply(new { calls = calls.ActiveFor(me) }) : Unknown);

        app.MapPost("/v1/call/join", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Unknown;
            ConvoBody? b = await Read<ConvoBody>(ctx);
            if (b?.Convo is null) return Reply(new { error = "Bad request." }, 400);
            if (!calls.CanJoin(b.Convo, me)) return Reply(new { error = "No such chat." }, 404);

            // Video is on unless the body sends false. A null list means the call is full.
            List<long>? others = calls.Join(b.Convo, me, b.Video != false);
            if (others is null)
                return Reply(new { error = $"The call is full ({CallService.MaxPeople} people)." }, 409);

            // As for meeting guests: relay credentials only when a relay exists and the route is
            // not "direct".
            return Reply(new
            {
                peers = others.Select(id => new { user_id = id, name = calls.NameOf(id) }).ToList(),
                ice_servers = calls.IceServers?.Select(u => new { urls = u }).ToList(),
                route = calls.Turn is null ? "direct" : calls.Route,
                turn = calls.Turn is null || calls.Route == "direct"
                    ? null : MeetingRoutes.TurnFor(calls, me),
                max = CallService.MaxPeople,
                video = calls.IsVideo(b.Convo),
                convo = b.Convo,
                chat = calls.ChatOf(b.Convo),
            });
        });

        app.MapPost("/v1/call/leave", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Unknown;
            ConvoBody? b = await Read<ConvoBody>(ctx);
            if (b?.Convo is null) return Reply(new { error = "Bad request." }, 400);
            calls.Leave(b.Convo, me);
            return Reply(new { status = "ok" });
        });

        app.MapPost("/v1/call/decline", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Unknown;
            ConvoBody? b = await Read<ConvoBody>(ctx);
            if (b?.Convo is null) return Reply(new { error = "Bad request." }, 400);
            calls.Decline(b.Convo, me);
            return Reply(new { status = "ok" });
        });

        app.MapPost("/v1/call/signal", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Unknown;
            SignalBody? b = await Read<SignalBody>(ctx);
            if (b?.Convo is null) return Reply(new { error = "Bad request." }, 400);
            return calls.Signal(b.Convo, me, b.To, b.Data)
                ? Reply(new { status = "ok" })
                : Reply(new { error = "That person is not in the call." }, 404);
        });

        app.MapPost("/v1/call/invite", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Unknown;
            InviteBody? b = await Read<InviteBody>(ctx);
            if (b?.Convo is null || b.Users is null) return Reply(new { error = "Bad request." }, 400);
            try
            {
                var (ringing, callChat) = calls.Invite(b.Convo, me, b.Users);
                return Reply(new { ringing, chat = callChat });
            }
            catch (InvalidOperationException e) { return Reply(new { error = e.Message }, 403); }
        });
    }

    private sealed record ConvoBody(string? Convo, bool? Video);
    private sealed record SignalBody(string? Convo, long To, JsonElement Data);
    private sealed record InviteBody(string? Convo, List<long>? Users);
}
