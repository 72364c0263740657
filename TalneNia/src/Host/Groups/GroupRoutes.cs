/*
 * Exposes group operations over HTTP by mapping each route to one GroupService call. Every handler
 * goes through Do, which finds the caller's user id from the device stored on the request, answers
 * 403 before any service call when that fails, and turns a GroupException into a JSON error
 * carrying the exception's status. Bodies are read with Read, which yields null for malformed
 * JSON, so each handler can answer 400 on its own terms. All replies, success or error, are
 * serialized by Reply with snake_case property names.
 */
using System.Text;
using System.Text.Json;
using TalneNia.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneNia.Host.Groups;

/// <summary>
/// Groups over HTTP: list, create, and settings.
/// </summary>
public static class GroupRoutes
{
    /// <summary>
    /// Response options: the service's result objects are written with snake_case names, so a
    /// property such as UserId goes out as user_id; the anonymous objects below already use those
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Out = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Request options: with the snake_case policy and case-insensitive matching, both "user_id"
    /// and "USER_ID" bind to UserId.
    /// </summary>
    private static readonly JsonSerializerOptions In = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>What a create request carries.</summary>
    private sealed record CreateBody(
        string? Name,
        string? Description,
        bool? Listed,
        string? JoinMode,
        string? InviteBy,
        string? PostBy);

    /// <summary>A request naming one person — a seat in a group.</summary>
    private sealed record UserBody(long UserId, bool? Accept, string? Role);

    /// <summary>
    /// Serializes here rather than through a JSON result so that the Out options and the given
    /// status apply to every response.
    /// </summary>
    private static IResult Reply(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Out), "application/json",
                     Encoding.UTF8, status);

    private static IResult Fail(string message, int status) => Reply(new { error = message }, status);

    /// <summary>
    /// Requires an earlier step to have stored a boxed long under "device"; a missing item or a
    /// different type throws rather than returning null. Yields null when the device is unknown or
    /// has no user.
    /// </summary>
    private static long? Me(HttpContext ctx) =>
        TalneNia.Engine.TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    private static async Task<T?> Read<T>(HttpContext ctx) where T : class
    {
        // Only JsonException is caught, so any other read failure propagates out of the handler.
        try
        {
            return await ctx.Request.ReadFromJsonAsync<T>(In);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task Do(HttpContext ctx, Func<long, Task<IResult>> action)
    {
        IResult result;
        var me = Me(ctx);
        // Checked before the action runs, so an unknown device never reaches the service.
        if (me == null)
        {
            await Fail("Unknown device.", 403).ExecuteAsync(ctx);
            return;
        }

        try
        {
            result = await action(me.Value);
        }
        catch (GroupException e)
        {
            result = Fail(e.Message, e.Status);
        }

        await result.ExecuteAsync(ctx);
    }

    public static void Map(WebApplication app, GroupService groups)
    {
        app.MapGet("/v1/groups", ctx => Do(ctx, async me => Reply(new
        {
            groups = groups.Mine(me),
            may_create = groups.MayCreate(me),
            who_may_create = groups.WhoMayCreate,
        })));

        app.MapGet("/v1/groups/browse", ctx => Do(ctx, async me => Reply(new
        {
            groups = groups.Browse(me, ctx.Request.Query["q"].ToString()),
        })));

        app.MapGet("/v1/groups/settings", ctx => Do(ctx, async me => Reply(new
        {
            groups_create = groups.WhoMayCreate,
        })));

        app.MapPost("/v1/groups/settings", ctx => Do(ctx, async me =>
        {
            var body = await Read<SettingsBody>(ctx);
            // A missing body, malformed JSON and an absent groups_create all end here with the
            // same 400.
            if (body?.GroupsCreate == null)
                return Fail("groups_create is required.", 400);
            // The caller's id is passed in, so the service decides whether this caller may change
            // the setting.
            groups.SetWhoMayCreate(me, body.GroupsCreate);
            return Reply(new { groups_create = groups.WhoMayCreate });
        }));

        // Omitted fields fall back to listed true, join mode "request", invite by "admins" and
        // post by "everyone"; for example, a body of only {"name":"x"} creates a listed group with
        // all three defaults and answers 201.
        app.MapPost("/v1/groups", ctx => Do(ctx, async me =>
        {
            var body = await Read<CreateBody>(ctx);
            if (body == null) return Fail("Bad request.", 400);

            return Reply(
                groups.Create(me, body.Name, body.Description, body.Listed ?? true,
                              body.JoinMode ?? "request", body.InviteBy ?? "admins",
                              body.PostBy ?? "everyone"),
                201);
        }));

        app.MapGet("/v1/groups/{id:long}", (HttpContext ctx, long id) =>
            Do(ctx, async me => Reply(groups.Detail(me, id))));

        app.MapPost("/v1/groups/{id:long}/join", (HttpContext ctx, long id) =>
            Do(ctx, async me => Reply(new { status = groups.Join(me, id) })));

        app.MapPost("/v1/groups/{id:long}/cancel-request", (HttpContext ctx, long id) =>
            Do(ctx, async me =>
            {
                groups.CancelRequest(me, id);
                return Reply(new { status = "ok" });
            }));

        app.MapPost("/v1/groups/{id:long}/leave", (HttpContext ctx, long id) =>
            Do(ctx, async me =>
            {
                groups.Leave(me, id);
                return Reply(new { status = "ok" });
            }));

        app.MapPost("/v1/groups/{id:long}/add", (HttpContext ctx, long id) => Do(ctx, async me =>
        {
            var body = await Read<UserBody>(ctx);
            // A missing user_id deserializes as 0, so the <= 0 test also catches an absent field.
            if (body == null || body.UserId <= 0)
                return Fail("user_id is required.", 400);
            groups.Add(me, id, body.UserId);
            return Reply(new { status = "ok" });
        }));

        // Approve or refuse a pending join. Body: { user_id, accept }.
        app.MapPost("/v1/groups/{id:long}/answer", (HttpContext ctx, long id) => Do(ctx,
            async me =>
            {
                var body = await Read<UserBody>(ctx);
                // Accept is nullable, so a missing accept is refused here instead of counting as
                // false.
                if (body == null || body.UserId <= 0 || body.Accept == null)
                    return Fail("user_id and accept are required.", 400);
                groups.Answer(me, id, body.UserId, body.Accept.Value);
                return Reply(new { status = "ok" });
            }));

        app.MapPost("/v1/groups/{id:long}/remove", (HttpContext ctx, long id) => Do(ctx,
            async me =>
            {
                var body = await Read<UserBody>(ctx);
                if (body == null || body.UserId <= 0)
                    return Fail("user_id is required.", 400);
                groups.Remove(me, id, body.UserId);
                return Reply(new { status = "ok" });
            }));

        // Promote or demote someone. Body: { user_id, role }.
        app.MapPost("/v1/groups/{id:long}/role", (HttpContext ctx, long id) => Do(ctx,
            async me =>
            {
                var body = await Read<UserBody>(ctx);
                // Role is passed to the service as given; this handler checks only that it is
                // present.
                if (body == null || body.UserId <= 0 || body.Role == null)
                    return Fail("user_id and role are required.", 400);
                groups.SetRole(me, id, body.UserId, body.Role);
                return Reply(new { status = "ok" });
            }));

        app.MapPost("/v1/groups/{id:long}/update", (HttpContext ctx, long id) =>
            Do(ctx, async me =>
            {
                var body = await Read<CreateBody>(ctx);
                if (body == null) return Fail("Bad request.", 400);

                // Unlike Create, no defaults are applied: omitted fields reach GroupChanges as
                // null.
                return Reply(groups.Update(me, id, new GroupChanges(
                    body.Name, body.Description, body.Listed, body.JoinMode,
                    body.InviteBy, body.PostBy)));
            }));

        app.MapPost("/v1/groups/{id:long}/archive", (HttpContext ctx, long id) =>
            Do(ctx, async me =>
            {
                var body = await Read<ArchiveBody>(ctx);
                // A missing or unreadable body archives the group; only an explicit "archived":
                // false passes false.
                groups.Archive(me, id, body?.Archived ?? true);
                return Reply(new { status = "ok" });
            }));
    }

    /// <summary>What a settings request carries.</summary>
    private sealed record SettingsBody(string? GroupsCreate);

    /// <summary>What an archive request carries.</summary>
    private sealed record ArchiveBody(bool? Archived);
}
