// Stand-in for GIPHY's API (api.giphy.com), which cannot be reached here: the trending and search calls the host's GifRoutes.Ask makes, answered from the few small GIFs in giphy/.
using System.Text.Json;

namespace TalneNia.Website;

/// <summary>One GIF it holds, as giphy/index.json lists it; its file is giphy/{Id}.gif.</summary>
public sealed record Gif(string Id, string Title, string[] Tags);

/// <summary>
/// Under /giphy: <c>v1/gifs/trending</c> and <c>v1/gifs/search</c> (api_key, q, limit, offset) give
/// <c>data[]</c> items with an id and images (fixed_width and original: url, width, height), and
/// <c>media/{id}.gif</c> serves the file itself, the one rendition of each GIF it holds.
/// </summary>
public static class Giphy
{
    public static void Map(WebApplication app, string folder)
    {
        var gifs = JsonSerializer.Deserialize<List<Gif>>(File.ReadAllText(Path.Combine(folder, "index.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // Width and height from each file's GIF header (logical screen size, little-endian).
        var sizes = gifs.ToDictionary(g => g.Id, g =>
        {
            var b = File.ReadAllBytes(Path.Combine(folder, g.Id + ".gif"));
            return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        });

        app.MapGet("/giphy/v1/gifs/trending", (HttpContext ctx, string? api_key, int limit, int offset) =>
            Page(ctx, api_key, gifs, sizes, limit, offset));
        app.MapGet("/giphy/v1/gifs/search", (HttpContext ctx, string? api_key, string? q, int limit, int offset) =>
            Page(ctx, api_key, gifs.Where(g => Matches(g, q ?? "")), sizes, limit, offset));
        app.MapGet("/giphy/media/{id}.gif", (string id) =>
            sizes.ContainsKey(id) ? Results.File(Path.Combine(folder, id + ".gif"), "image/gif") : Results.NotFound());
    }

    /// <summary>Every word of the query begins a word of the title or a tag.</summary>
    private static bool Matches(Gif g, string q)
    {
        var words = g.Title.Split(' ').Concat(g.Tags).ToList();
        return q.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => words.Any(x => x.StartsWith(w, StringComparison.OrdinalIgnoreCase)));
    }

    private static IResult Page(HttpContext ctx, string? key, IEnumerable<Gif> found, Dictionary<string, (int, int)> sizes, int limit, int offset)
    {
        if (string.IsNullOrEmpty(key)) return Results.Json(new { message = "An api_key is needed." }, statusCode: 401);
        // The files' addresses are this site's own, as the caller reached it.
        var media = $"{ctx.Request.Scheme}://{ctx.Request.Host}/giphy/media/";
        var data = found.Skip(offset).Take(limit).Select(g =>
        {
            var (w, h) = sizes[g.Id];
            var image = new { url = media + g.Id + ".gif", width = w.ToString(), height = h.ToString() };
            return new { id = g.Id, images = new { fixed_width = image, original = image } };
        });
        return Results.Json(new { data });
    }
}
