using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalneNia.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace TalneNia.Host;

/// <summary>
/// GIFs on chat, from GIPHY.
///
/// The phone asks *this* machine, and this machine asks GIPHY, so the API key is never baked into the app.
///
/// Search results are remembered by id (Known) rather than the client handing us a URL to fetch,
/// because a client that could ask us to fetch any URL would be an open proxy.
///
/// Once sent, a GIF is a file and does not depend on GIPHY still existing. It is stored by
/// hash and copied into the chat folder like any other attachment.
/// </summary>
public static class GifRoutes
{
    public const string Provider = "GIPHY";

    const long MaxGifBytes = 8L * 1024 * 1024;

    const int MaxSearchesPerMinute = 30;  // per user; the key is shared
    const int MaxRecent = 24;
    const int MaxSaved = 200;

    /// <summary>
    /// Redirects are off, so a GIPHY URL that answers with a 3xx is not followed to another host.
    /// It is not a 2xx, so Download and Ask treat it as a failure.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    // id -> result metadata, so /send and /preview fetch what we offered rather than a URL the client invented.
    static readonly ConcurrentDictionary<string, Found> Known = new();

    /// <summary>
    /// Per user, the times of the searches within the last minute, oldest at the head.
    /// </summary>
    static readonly ConcurrentDictionary<long, Queue<DateTime>> Searches = new();
    static readonly object IndexLock = new();

    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    // ---------- storage ----------

    static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, TalneNia.Engine.ChatService.Json), "application/json", System.Text.Encoding.UTF8, status);

    static IResult Fail(int status, string message) => Json(new { error = message }, status);

    static string GifFolder(HostSettings s) => Path.Combine(s.StorageBase, "Files", "Gifs");

    static string IndexFile(HostSettings s) => Path.Combine(GifFolder(s), "index.json");

    static string GifFile(HostSettings s, string hash) => Path.Combine(GifFolder(s), hash + ".gif");

    /// <summary>
    /// GIPHY hands out hotlinkable URLs. Checking the host means a /preview or /send for someone else's
    /// host cannot be turned into fetching the device's or our own LAN. With WELVALIO_GIPHY set, URLs under
    /// that address pass too, so the host then fetches from it wherever it points, LAN included.
    /// </summary>
    public static bool IsAllowedSource(string url) =>
        (StandIn is { } standIn && Uri.TryCreate(url, UriKind.Absolute, out var own) && new Uri(standIn + "/").IsBaseOf(own)) ||
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host == "giphy.com" || uri.Host.EndsWith(".giphy.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Hashes of stored GIFs, newest first. Saved is capped at MaxSaved and Recent at MaxRecent.
    /// </summary>
    sealed class UserGifs
    {
        public List<string> Saved { get; set; } = new();
        public List<string> Recent { get; set; } = new();
    }

    static Dictionary<long, UserGifs> LoadIndex(HostSettings s)
    {
        try
        {
            // A missing or malformed index reads as empty rather than failing the request.
            return File.Exists(IndexFile(s))
                ? JsonSerializer.Deserialize<Dictionary<long, UserGifs>>(File.ReadAllText(IndexFile(s))) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Every edit reloads the index from disk and writes it back under IndexLock, so edits made at
    /// the same time for different users do not drop each other.
    /// </summary>
    static void Change(HostSettings s, long user, Action<UserGifs> edit)
    {
        lock (IndexLock)
        {
            var index = LoadIndex(s);
            if (!index.TryGetValue(user, out var mine)) { mine = new(); index[user] = mine; }
            edit(mine);

            Directory.CreateDirectory(GifFolder(s));
            // Writing to a temp file and then moving it means a reader never sees a half-written
            // index.
            var tmp = IndexFile(s) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(index, Pretty));
            File.Move(tmp, IndexFile(s), overwrite: true);
        }
    }

    static UserGifs Mine(HostSettings s, long user)
    {
        lock (IndexLock) return LoadIndex(s).GetValueOrDefault(user) ?? new();
    }

    static bool RateOk(long user)
    {
        // Sliding window: stamps older than a minute are dropped first. At 30 stamps the search is
        // refused and not recorded, so refused attempts do not extend the wait.
        var window = Searches.GetOrAdd(user, _ => new Queue<DateTime>());
        lock (window)
        {
            var now = DateTime.UtcNow;
            while (window.Count > 0 && now - window.Peek() > TimeSpan.FromMinutes(1)) window.Dequeue();
            if (window.Count >= MaxSearchesPerMinute) return false;
            window.Enqueue(now);
            return true;
        }
    }

    // ---------- GIPHY ----------

    /// <summary>WELVALIO_GIPHY (e.g. http://127.0.0.1:5080/giphy): a GIPHY stand-in on this machine, asked instead of GIPHY.</summary>
    static string? StandIn => Environment.GetEnvironmentVariable("WELVALIO_GIPHY") is { Length: > 0 } url ? url.TrimEnd('/') : null;

    sealed record Found(string PreviewUrl, string FullUrl, int Width, int Height);

    /// <summary>
    /// Returns null when GIPHY cannot be reached.
    /// </summary>
    static async Task<(List<object> Results, int Next)?> Ask(string key, string q, int offset, CancellationToken ct)
    {
        // An empty or blank query asks for trending instead of searching.
        var url = string.IsNullOrWhiteSpace(q)
            ? $"{StandIn ?? "https://api.giphy.com"}/v1/gifs/trending?api_key={Uri.EscapeDataString(key)}&limit=24&offset={offset}&rating=g"
            : $"{StandIn ?? "https://api.giphy.com"}/v1/gifs/search?api_key={Uri.EscapeDataString(key)}&q={Uri.EscapeDataString(q)}&limit=24&offset={offset}&rating=g&lang=en";

        try
        {
            using var response = await Http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);

            var list = new List<object>();
            foreach (var item in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                var id = item.GetProperty("id").GetString();
                var images = item.GetProperty("images");
                var preview = images.GetProperty("fixed_width").GetProperty("url").GetString();
                var full = (images.TryGetProperty("downsized_medium", out var m) ? m : images.GetProperty("original"))
                    .GetProperty("url").GetString();
                // A result whose URLs are not on a GIPHY host is skipped, so it never enters Known
                // and cannot later be downloaded.
                if (id is null || !IsAllowedSource(preview) || !IsAllowedSource(full)) continue;

                // A width or height that does not parse stays 0.
                int.TryParse(images.GetProperty("fixed_width").GetProperty("width").GetString(), out var width);
                int.TryParse(images.GetProperty("fixed_width").GetProperty("height").GetString(), out var height);

                // Clearing everything makes ids from earlier searches answer "Search again" until
                // the client searches again.
                if (Known.Count > 2000) Known.Clear();  // bounded, so a client cannot grow this by asking
                Known[id] = new Found(preview, full, width, height);
                list.Add(new { id, w = width, h = height });
            }
            // The next offset counts only the results kept. For example, offset 24 with 24 kept
            // gives 48.
            return (list, offset + list.Count);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or KeyNotFoundException or TaskCanceledException
                                       or InvalidOperationException)
        {
            return null;
        }
    }

    // ---------- endpoints ----------

    static long? User(HttpContext ctx) => TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    /// <summary>
    /// Returns null for a source we do not allow, a failed or oversized download, or bytes that are not a GIF.
    /// </summary>
    static async Task<byte[]?> Download(string url, CancellationToken ct)
    {
        if (!IsAllowedSource(url)) return null;
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // With no Content-Length the comparison is false, so the size is enforced only by the
            // loop below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxGifBytes) return null;

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // Stops as soon as the body passes 8 MiB, without reading the rest.
                if (buffer.Length > MaxGifBytes) return null;
            }

            var bytes = buffer.ToArray();
            // Only bytes beginning with the GIF signature are accepted, whatever the server's
            // content type says.
            return bytes.Length > 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' ? bytes : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Storage is by SHA-256 of the content, so the same GIF sent twice is stored once. An existing
    /// file is reused and not rewritten.
    /// </summary>
    static string Keep(HostSettings s, byte[] bytes)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Directory.CreateDirectory(GifFolder(s));
        var path = GifFile(s, hash);
        if (!File.Exists(path))
        {
            // The temp file and move keep a partial write from ever appearing under the hash name.
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        return hash;
    }

    /// <summary>The GIPHY API key lives only here. A phone is told whether GIFs are enabled, never the key.</summary>
    public static void Map(WebApplication app, HostSettings settings, ChatService chat, EncryptionManager encryption)
    {
        app.MapGet("/v1/chat/gifs/status", (HttpContext ctx) =>
            User(ctx) is null ? Fail(403, "This device is not paired.") : Json(new { search = settings.HasGifKey, provider = Provider }));

        app.MapGet("/v1/chat/gifs", async (HttpContext ctx, string? q, int? offset) =>
        {
            if (User(ctx) is not { } user) return Fail(403, "This device is not paired.");
            // With no key configured the answer is an empty success, not an error, and the search
            // does not count against the rate limit.
            if (!settings.HasGifKey) return Json(new { search = false, results = Array.Empty<object>(), next = 0 });
            // The length is checked before trimming, so surrounding spaces count toward the 80.
            if ((q ?? "").Length > 80) return Fail(400, "That search is too long.");
            if (!RateOk(user)) return Fail(429, "Too many searches. Try again in a minute.");

            // The offset is clamped to 0–500, so paging cannot go deeper than that.
            var asked = await Ask(settings.GifApiKey, (q ?? "").Trim(), Math.Clamp(offset ?? 0, 0, 500), ctx.RequestAborted);
            return asked is null ? Fail(502, "GIPHY could not be reached.") : Json(new { search = true, results = asked.Value.Results, next = asked.Value.Next });
        });

        // Thumbnails come through here rather than straight from GIPHY, and are cached to disk by id.
        app.MapGet("/v1/chat/gifs/preview/{id}", async (HttpContext ctx, string id) =>
        {
            if (User(ctx) is null) return Fail(403, "This device is not paired.");
            if (!Known.TryGetValue(id, out var found)) return Fail(404, "Search again.");

            // Only letters and digits of the id go into the file name, so an id cannot reach
            // outside the preview folder.
            var cache = Path.Combine(GifFolder(settings), ".preview", new string(id.Where(char.IsLetterOrDigit).ToArray()) + ".gif");
            if (!File.Exists(cache))
            {
                if (await Download(found.PreviewUrl, ctx.RequestAborted) is not { } bytes)
                    return Fail(502, "GIPHY could not be reached.");
                Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                // Written beside it and then moved in, so a request at the same moment finds the whole
                // file or none; when two fetch it at once, the one that lands first stays.
                var part = cache + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(part, bytes);
                try { File.Move(part, cache); } catch (IOException) { File.Delete(part); }
            }
            return Results.File(cache, "image/gif");
        });

        app.MapGet("/v1/chat/gifs/mine", (HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Fail(403, "This device is not paired.");
            var mine = Mine(settings, user);

            return Json(new
            {
                saved = mine.Saved.Where(h => File.Exists(GifFile(settings, h))),
                recent = mine.Recent.Where(h => File.Exists(GifFile(settings, h))),
            });
        });

        app.MapGet("/v1/chat/gifs/mine/{hash}", (HttpContext ctx, string hash) =>
        {
            if (User(ctx) is not { } user) return Fail(403, "This device is not paired.");
            var mine = Mine(settings, user);
            // The hash is checked for form before it is used in a path, and it must be in this
            // user's lists.
            return !Hashes.IsHash(hash) || !(mine.Saved.Contains(hash) || mine.Recent.Contains(hash)) || !File.Exists(GifFile(settings, hash))
                ? Fail(404, "No such GIF.")
                : Results.File(GifFile(settings, hash), "image/gif");
        });

        app.MapPost("/v1/chat/gifs/save", async (HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Fail(403, "This device is not paired.");
            SaveBody? body;
            try { body = await ctx.Request.ReadFromJsonAsync<SaveBody>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body is null || !Hashes.IsHash(body.Hash) || !File.Exists(GifFile(settings, body.Hash))) return Fail(404, "No such GIF.");

            // Only a GIF this user has already sent or saved can be saved.
            var mine = Mine(settings, user);
            // Turning saving off needs no such check. Removing a hash that is not there changes
            // nothing.
            if (body.On && !mine.Saved.Contains(body.Hash) && !mine.Recent.Contains(body.Hash)) return Fail(404, "No such GIF.");

            Change(settings, user, m =>
            {
                m.Saved.Remove(body.Hash);
                // Saving moves the hash to the front, and beyond 200 the oldest saved entries are
                // dropped.
                if (body.On) { m.Saved.Insert(0, body.Hash); if (m.Saved.Count > MaxSaved) m.Saved.RemoveRange(MaxSaved, m.Saved.Count - MaxSaved); }
            });
            return Json(new { status = "ok" });
        });

        // Either sends a GIF already ours (recent or saved, by hash) or downloads one a search offered.
        // The second is what stops a client naming arbitrary URLs: GIPHY must have listed it.
        app.MapPost("/v1/chat/gifs/send", async (HttpContext ctx) =>
        {
            if (TrustedPhones.Info((long)ctx.Items["device"]!) is not { } phone) return Fail(403, "This device is not paired.");

            SendBody? body;
            try { body = await ctx.Request.ReadFromJsonAsync<SendBody>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body?.Convo is null || !chat.Store.Participants(body.Convo).Contains(phone.UserId)) return Fail(404, "No such chat.");
            if (!chat.Store.CanPost(body.Convo, phone.UserId)) return Fail(403, "You cannot post in that chat.");
            if (string.IsNullOrWhiteSpace(body.ClientId) || body.ClientId.Length > 64) return Fail(400, "client_id is required.");

            string hash;
            // When both hash and id are given, hash wins and id is ignored.
            if (body.Hash is not null)
            {
                var m = Mine(settings, phone.UserId);
                if (!Hashes.IsHash(body.Hash) || !(m.Saved.Contains(body.Hash) || m.Recent.Contains(body.Hash)) || !File.Exists(GifFile(settings, body.Hash)))
                    return Fail(404, "No such GIF.");
                hash = body.Hash;
            }
            else if (body.Id is not null && Known.TryGetValue(body.Id, out var found))
            {
                if (await Download(found.FullUrl, ctx.RequestAborted) is not { } bytes) return Fail(502, "GIPHY could not be reached.");
                hash = Keep(settings, bytes);
            }
            else return Fail(404, "Search again.");

            var folder = Path.Combine(chat.ChatFolder, phone.Person);
            Directory.CreateDirectory(folder);

            // A .gif file, named by the start of its hash.
            var file = "GIF " + hash[..8] + ".gif";
            var path = Path.Combine(folder, file);
            // Name clashes get a counter: "GIF ab12cd34.gif", then "GIF ab12cd34 (2).gif", "(3)"
            // and so on.
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"GIF {hash[..8]} ({n}).gif");
            // The chat gets its own copy, so it does not depend on the hash store or on GIPHY
            // afterwards.
            File.Copy(GifFile(settings, hash), path);

            // Encrypted at rest from the moment it lands in the chat folder.
            if (encryption.KeyForNewChatFile(phone.UserId) is (var gifKey, var gifOwner))
                EncryptedFile.EncryptInPlace(path, gifKey, gifOwner);

            var size = new FileInfo(GifFile(settings, hash)).Length;
            if (chat.SendAttachment(phone.UserId, phone.Owner, body.Convo, body.ClientId, "image", null,
                    Path.GetFileName(path), size, Path.GetRelativePath(chat.ChatFolder, path), body.ReplyTo) is not { } message)
            {
                // The copy is removed when the message is refused, so no unreferenced file is left
                // in the chat folder.
                File.Delete(path);
                return Fail(403, "You cannot post in that chat.");
            }

            // Recent is updated only after the message was accepted. A resent GIF moves to the
            // front, and beyond 24 the oldest entries fall off.
            Change(settings, phone.UserId, m =>
            {
                m.Recent.Remove(hash);
                m.Recent.Insert(0, hash);
                if (m.Recent.Count > MaxRecent) m.Recent.RemoveRange(MaxRecent, m.Recent.Count - MaxRecent);
            });
            return Json(message, 201);
        });
    }

    sealed record SaveBody([property: JsonPropertyName("hash")] string Hash, [property: JsonPropertyName("on")] bool On = true);
    sealed record SendBody(
        [property: JsonPropertyName("convo")] string Convo,
        [property: JsonPropertyName("client_id")] string ClientId,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("hash")] string? Hash,
        [property: JsonPropertyName("reply_to")] long? ReplyTo);
}
