using TalneNia.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneNia.Engine;

/// <summary>
/// A person's job record (designation, department, employee id, company mail), which the people
/// list shows. Only the company's owner and admins change it, and only they see everyone's
/// employee id.
/// </summary>
public static class ProfileRoutes
{
    public static bool CanEditDetails(Roster.Person? person) => Roster.IsAdmin(person);

    public static void Map(WebApplication app, ChatStore store, Roster roster)
    {
        // The whole block is saved at once, so a field left out is cleared.
        app.MapPost("/v1/profile", async (HttpContext ctx) =>
        {
            var me = TrustedPhones.Info((long)ctx.Items["device"]!);
            if (me is null || !CanEditDetails(roster.Get(me.UserId)))
                return Results.Json(new { error = "Only the company's owner and admins can change that." }, statusCode: 403);
            PersonDetails? d;
            try { d = await ctx.Request.ReadFromJsonAsync<PersonDetails>(ChatService.Json); }
            catch (System.Text.Json.JsonException) { d = null; }
            if (d is null || roster.Get(d.UserId) is null)
                return Results.Json(new { error = "No such person." }, statusCode: 404);
            return store.SetDetails(d) is { } bad
                ? Results.Json(new { error = bad }, statusCode: 400)
                : Results.Json(new { status = "ok" });
        });
    }
}
