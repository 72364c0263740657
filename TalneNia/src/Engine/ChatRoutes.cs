/*
 * Serves the chat API to a paired phone over HTTP. Every handler first turns the device id left in
 * ctx.Items["device"] into the caller's account through TrustedPhones and answers 403 when that
 * fails. It then checks chat membership through the store and hands the work to ChatService,
 * serializing every reply with ChatService.Json. Attachments arrive as resumable PUT chunks: each
 * chunk is appended to a part file named by its SHA-256 under a per-hash lock, and once the whole
 * file is there it is verified, encrypted, moved into the sender's folder and posted as a message.
 * The file route serves these back through the decryption resolver and caches JPEG thumbnails, and
 * the stream route keeps a server-sent event connection open for pushes and pings.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalneNia.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;
using Microsoft.Extensions.FileProviders;

namespace TalneNia.Engine;

/// <summary>
/// The phone's chat API.
///   /people            who else has an account
///   /conversations     the chat list
///   /messages          up to 50 older messages
///   /sync              strictly newer than a watermark
///   /file/{id}         an attachment, or a thumbnail of it
///   /stream            live pushes
///   /send              a text message, tagged with the phone's client id
/// The paired device decides whose account this is.
/// </summary>
public static class ChatRoutes
{
    // Free space an upload has to leave on the disk.
    internal const long ReserveBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Body of POST /send. The snake_case JSON names are fixed here. A field missing from the JSON
    /// comes through as null, which the handler rejects, except ReplyTo, which is optional.
    /// </summary>
    sealed record SendRequest([property: JsonPropertyName("convo")] string Convo,
                              [property: JsonPropertyName("client_id")] string ClientId,
                              [property: JsonPropertyName("body")] string Body,
                              [property: JsonPropertyName("reply_to")] long? ReplyTo = null);
    /// <summary>
    /// Body of POST /seen. UpTo is passed unchanged to chat.Seen as the bound of what the caller
    /// has read.
    /// </summary>
    sealed record SeenRequest([property: JsonPropertyName("convo")] string Convo,
                              [property: JsonPropertyName("up_to")] long UpTo);
    /// <summary>
    /// Muted is nullable so the handler can tell an absent field apart, and it treats that as
    /// muting.
    /// </summary>
    sealed record MuteBody([property: JsonPropertyName("convo")] string Convo,
                           [property: JsonPropertyName("muted")] bool? Muted);
    /// <summary>
    /// A null Until is handed straight to SetDnd, and so is a missing or null body.
    /// </summary>
    sealed record DndBody([property: JsonPropertyName("until")] DateTimeOffset? Until);
    /// <summary>
    /// A body without msg_id still deserializes, with MsgId 0, so it reaches chat.Delete rather
    /// than failing with 400.
    /// </summary>
    sealed record DeleteRequest([property: JsonPropertyName("msg_id")] long MsgId);
    sealed record ReactRequest([property: JsonPropertyName("msg_id")] long MsgId,
                               [property: JsonPropertyName("emoji")] string Emoji);
    sealed record EditRequest([property: JsonPropertyName("msg_id")] long MsgId,
                              [property: JsonPropertyName("body")] string Body);
    /// <summary>
    /// Shared by /pin_message and /star. On chooses whether the mark is set or cleared.
    /// </summary>
    sealed record MarkRequest([property: JsonPropertyName("msg_id")] long MsgId,
                              [property: JsonPropertyName("on")] bool On);
    /// <summary>
    /// Convos is checked for count before duplicates are removed.
    /// </summary>
    sealed record ForwardRequest([property: JsonPropertyName("msg_id")] long MsgId,
                                 [property: JsonPropertyName("convos")] List<string> Convos);
    /// <summary>
    /// Pinned defaults to true, so a body with only convo pins the chat.
    /// </summary>
    sealed record PinRequest([property: JsonPropertyName("convo")] string Convo,
                             [property: JsonPropertyName("pinned")] bool Pinned = true);
    /// <summary>
    /// DeleteChat defaults to false, so an omitted flag empties the chat without removing it.
    /// </summary>
    sealed record ClearRequest([property: JsonPropertyName("convo")] string Convo,
                               [property: JsonPropertyName("delete_chat")] bool DeleteChat = false);

    /// <summary>
    /// Serializes by hand with the ChatService.Json options instead of Results.Json, so API bodies
    /// share the shape of everything else ChatService emits.
    /// </summary>
    static IResult Json(object? value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, ChatService.Json),
            "application/json", System.Text.Encoding.UTF8, status);

    /// <summary>
    /// Every error body here has the single-field shape {"error": message}, with the HTTP status
    /// carried separately.
    /// </summary>
    static IResult Fail(int status, string message) => Json(new { error = message }, status);

    /// <summary>
    /// Expects the device id to be a long already placed in ctx.Items before these handlers run;
    /// the cast throws if it is missing or of another type. A null result means the device is not
    /// in the trusted list.
    /// </summary>
    static PhoneInfo? Phone(HttpContext ctx) =>
        TrustedPhones.Info((long)ctx.Items["device"]!);

    /// <summary>
    /// Builds the caller from the paired phone's UserId and Owner; a null here is what each handler
    /// turns into 403.
    /// </summary>
    static ChatPerson? Me(HttpContext ctx) => Phone(ctx) is { } p ? new(p.UserId, p.Owner)
                                                                 : null;

    /// <summary>
    /// Registers every route once at startup. The chat and encryption instances are captured by the
    /// handler closures and shared by all requests.
    /// </summary>
    public static void Map(WebApplication app, ChatService chat,
                           EncryptionManager encryption)
    {
        // Lists every account except the caller. The details are fetched once as a lookup, and a
        // person without an entry gets empty designation and department strings.
        app.MapGet("/v1/chat/people", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            // Designation and department come from the people details store.
            var details = chat.Store.AllDetails();
            return Json(new
            {
                people = chat.Store.People()
                    .Where(p => p.UserId != me.UserId)
                    .Select(p => new
                    {
                        user_id = p.UserId, name = p.Name, online = chat.IsOnline(p.UserId),
                        designation = details.GetValueOrDefault(p.UserId)?.Designation ?? "",
                        department = details.GetValueOrDefault(p.UserId)?.Department ?? "",
                    })
            });
        });

        // The show filter is passed through to Store.Conversations without checks. Muted ids are
        // loaded once and tested per row, and online is only true for rows that carry a UserId.
        app.MapGet("/v1/chat/conversations", (HttpContext ctx, string? show) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            var muted = chat.Store.MutedConvos(me.UserId);
            return Json(new
            {
                me = new { user_id = me.UserId, name = me.Name },
                conversations = chat.Store.Conversations(me.UserId, show).Select(c => new
                {
                    id = c.Id, type = c.Type, title = c.Title, user_id = c.UserId,
                    unread = c.Unread, last = c.Last, pinned = c.Pinned,
                    online = c.UserId is { } uid && chat.IsOnline(uid),
                    muted = muted.Contains(c.Id),
                })
            });
        });

        // An unknown chat and a chat the caller is not in both give 404, so the two cannot be told
        // apart from outside.
        app.MapPost("/v1/chat/mute", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            var body = await ctx.Request.ReadFromJsonAsync<MuteBody>();
            if (body?.Convo is null || !chat.Store.Participants(body.Convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            // An absent muted field mutes, so sending only the convo mutes the chat.
            chat.Store.SetMuted(me.UserId, body.Convo, body.Muted ?? true);
            return Json(new { ok = true });
        });

        // Gives the phone its notification settings in one call: the muted chat ids and the
        // do-not-disturb end.
        app.MapGet("/v1/chat/notify_state", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            return Json(new
            {
                muted_convos = chat.Store.MutedConvos(me.UserId),
                dnd_until = chat.Store.DndUntil(me.UserId),
            });
        });

        // The reply re-reads DndUntil from the store, so the phone sees what was kept, not an echo
        // of its request.
        app.MapPost("/v1/chat/dnd", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            var body = await ctx.Request.ReadFromJsonAsync<DndBody>();
            chat.Store.SetDnd(me.UserId, body?.Until);
            return Json(new { ok = true, dnd_until = chat.Store.DndUntil(me.UserId) });
        });

        // Membership is checked before paging. limit defaults to 50 and is otherwise passed
        // through as given, and the returned page goes to chat.Fetched before it is sent.
        app.MapGet("/v1/chat/messages", (HttpContext ctx, string? convo, long? before, int? limit) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            if (convo is null || !chat.Store.Participants(convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            var messages = chat.Store.Messages(convo, me.UserId, before, limit ?? 50);
            chat.Fetched(me.UserId, messages);
            return Json(new { messages });
        });

        app.MapGet("/v1/chat/sync", (HttpContext ctx, long? after) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            // With no watermark, after is 0 and the first 1000 messages past it come back. A phone
            // that holds watermark 120 sends after=120 and gets at most 1000 later ones.
            var messages = chat.Store.MessagesAfter(me.UserId, after ?? 0, 1000);
            chat.Fetched(me.UserId, messages);
            // The unread total rides along for the phone's badge.
            return Json(new
            {
                messages,
                unread = chat.Store.UnreadTotal(me.UserId)
            });
        });

        // Replies 201 with the stored message. A null from SendText means the caller may not post
        // there, and the reply is 403.
        app.MapPost("/v1/chat/send", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            SendRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<SendRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            // A body of only whitespace counts as missing. A whitespace client_id is refused too,
            // since it tags the message for the phone.
            if (body?.Convo is null || string.IsNullOrWhiteSpace(body.ClientId)
                                   || string.IsNullOrWhiteSpace(body.Body))
                return Fail(400, "convo, client_id and body are required.");

            var message = chat.SendText(me.UserId, me.Name,
                body.Convo, body.ClientId, body.Body, body.ReplyTo);
            return message is null ? Fail(403, "You cannot post in that chat.")
                                   : Json(message, 201);
        });

        // Returns the recalculated unread total so the phone can update its badge in the same
        // round trip.
        app.MapPost("/v1/chat/seen", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            SeenRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<SeenRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body?.Convo is null || !chat.Store.Participants(body.Convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            chat.Seen(me.UserId, body.Convo, body.UpTo);
            return Json(new { status = "ok", unread = chat.Store.UnreadTotal(me.UserId) });
        });

        // One message into up to ten chats, each reported on its own.
        app.MapPost("/v1/chat/forward", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            ForwardRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<ForwardRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            // A null list, an empty list and a list of 11 all fail this pattern. Lists of 1 to 10
            // pass.
            if (body?.Convos is not { Count: > 0 and <= 10 })
                return Fail(400, "Choose between 1 and 10 chats.");

            // Distinct runs after the count check, so ["a","a"] passes and forwards once with one
            // result. ToList makes every forward happen before the response is written.
            var results = body.Convos.Distinct().Select(convo =>
            {
                // Each chat gets its own outcome, and a failure in one does not stop the rest.
                // message is null and error explains why when a forward is refused.
                var (message, error) = chat.Forward(me.UserId, me.Name, body.MsgId, convo);
                return new { convo, ok = message is not null, error, message };
            }).ToList();
            return Json(new { results });
        });

        app.MapPost("/v1/chat/pin", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            PinRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<PinRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body?.Convo is null) return Fail(400, "convo is required.");
            // A false from chat.Pin is reported as 404, whatever the reason inside Pin.
            return chat.Pin(me.UserId, body.Convo, body.Pinned) ? Json(new { status = "ok" })
                                                                : Fail(404, "No such chat.");
        });

        app.MapPost("/v1/chat/clear", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            ClearRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<ClearRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body?.Convo is null) return Fail(400, "convo is required.");
            // DeleteChat is forwarded as is. A false from Clear is reported as 404.
            return chat.Clear(me.UserId, body.Convo, body.DeleteChat) ? Json(new { status = "ok" })
                                                        : Fail(404, "No such chat.");
        });

        app.MapPost("/v1/chat/delete", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            DeleteRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<DeleteRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            // body is null only when the JSON is the literal null. A missing msg_id arrives as 0.
            if (body is null) return Fail(400, "msg_id is required.");
            return chat.Delete(me.UserId, body.MsgId) ? Json(new { status = "ok" })
                                                      : Fail(404, "That message is not yours or no longer exists.");
        });

        app.MapPost("/v1/chat/react", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            ReactRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<ReactRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body is null) return Fail(400, "msg_id is required.");
            // Emoji is passed to chat.React unchecked, including null when the field is absent.
            return chat.React(me.UserId, body.MsgId, body.Emoji) ? Json(new { status = "ok" })
                                                       : Fail(404, "No such message.");
        });

        app.MapPost("/v1/chat/edit", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            EditRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<EditRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body is null) return Fail(400, "msg_id and body are required.");
            // The error text chosen by chat.Edit becomes the 400 message, so the phone sees why
            // the edit was refused.
            var (ok, error) = chat.Edit(me.UserId, body.MsgId, body.Body);
            return ok ? Json(new { status = "ok" }) : Fail(400, error);
        });

        app.MapPost("/v1/chat/pin_message", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            MarkRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<MarkRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body is null) return Fail(400, "msg_id is required.");
            // Pins or unpins a single message, with the refusal reason coming from
            // chat.PinMessage.
            var (ok, error) = chat.PinMessage(me.UserId, body.MsgId, body.On);
            return ok ? Json(new { status = "ok" }) : Fail(400, error);
        });

        app.MapPost("/v1/chat/star", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            MarkRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<MarkRequest>(); }
            catch (JsonException) { return Fail(400, "Bad JSON."); }
            if (body is null) return Fail(400, "msg_id is required.");
            // Starring is per caller. A false from chat.Star is reported as 404.
            return chat.Star(me.UserId, body.MsgId, body.On) ? Json(new { status = "ok" })
                                                             : Fail(404, "No such message.");
        });

        app.MapGet("/v1/chat/pinned", (HttpContext ctx, string? convo) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            // Unlike /starred, convo is required here, and an absent one is a 404.
            if (convo is null || !chat.Store.Participants(convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            return Json(new { messages = chat.Store.Pinned(me.UserId, convo) });
        });

        // No convo means all chats.
        app.MapGet("/v1/chat/starred", (HttpContext ctx, string? convo) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            if (convo is not null && !chat.Store.Participants(convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            // At most 200 starred messages come back, across all of the caller's chats when convo
            // is absent.
            return Json(new { messages = chat.Store.Starred(me.UserId, convo, 200) });
        });

        app.MapGet("/v1/chat/search", (HttpContext ctx, string? q, string? convo) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            if (convo is not null && !chat.Store.Participants(convo).Contains(me.UserId))
                return Fail(404, "No such chat.");
            // A missing q is searched as an empty string, and results are capped at 50.
            return Json(new { messages = chat.Store.Search(me.UserId, q ?? "", convo, 50) });
        });

        app.MapGet("/v1/chat/receipts", (HttpContext ctx, long? msg_id) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            // A missing msg_id and a message the store will not return for this caller both end in
            // 404.
            var receipts = msg_id is { } id ? chat.Store.Receipts(id, me.UserId) : null;
            return receipts is null ? Fail(404, "No such message.") : Json(new { receipts });
        });

        // Lets the phone find where to resume an upload: X-Received is the current length of the
        // part for that hash, or 0 when there is none. The hash is validated before it is used in
        // a file name, and no chat is checked at this stage.
        app.MapMethods("/v1/chat/upload/{hash}", ["HEAD"], (HttpContext ctx, string hash) =>
        {
            if (Phone(ctx) is null || !Hashes.IsHash(hash)) return Results.BadRequest();
            var part = PartPath(chat.ChatFolder, hash);
            ctx.Response.Headers["X-Received"] = (File.Exists(part)
                ? new FileInfo(part).Length : 0L).ToString();
            return Results.Ok();
        });

        // Receives one chunk of an attachment. When the chunk completes the file, it also posts
        // the message in the same request.
        app.MapPut("/v1/chat/upload", async (
            HttpContext ctx, string convo, string name, string client_id, string? caption, long? reply_to) =>
        {
            var phone = Phone(ctx);
            if (phone is null) return Fail(403, "This device is not paired.");
            if (convo is null || !chat.Store.Participants(convo).Contains(phone.UserId))
                return Fail(404, "No such chat.");
            // Posting rights are checked before any bytes are written, so a refused chat costs no
            // disk space. SendAttachment can still return null later.
            if (!chat.Store.CanPost(convo, phone.UserId)) return Fail(403, "You cannot post in that chat.");
            // client_id must be 1 to 64 characters.
            if (string.IsNullOrWhiteSpace(client_id) || client_id.Length > 64)
                return Fail(400, "client_id is required.");

            // Lowercased because ReceiveAsync compares it against lowercase hex, so an uppercase
            // header still matches.
            var hash = ctx.Request.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
            if (!Hashes.IsHash(hash)) return Fail(400, "X-Content-Sha256 is required.");
            // The total size is required and must be positive; ReceiveAsync uses it to decide when
            // the part is complete.
            if (!long.TryParse(ctx.Request.Headers["X-Total-Size"], out var total) || total <= 0)
                return Fail(400, "X-Total-Size is required.");
            // A missing or unparsable X-Offset becomes 0. If bytes are already stored, that gives
            // 409 along with the length to resume from.
            long.TryParse(ctx.Request.Headers["X-Offset"], out var offset);

            // The finished part is encrypted after the hash check and before the
            // move: the phone's checksum covers the plain bytes, and the chat
            // folder only ever holds ciphertext.
            var clean = CleanName(name);
            // The store callback runs only after the hash is verified, still inside the per-hash
            // lock, so no second request can touch the part while it is moved.
            var (status, received, stored) = await ReceiveAsync(chat.ChatFolder,
                hash, offset, total, ctx.Request.Body, ctx.RequestAborted,
                store: part =>
                {
                    // Finished files go in a folder per phone.Person under the chat folder, which
                    // is created on first use.
                    var folder = Path.Combine(chat.ChatFolder, phone.Person);
                    Directory.CreateDirectory(folder);
                    // The file is encrypted only when KeyForNewChatFile returns a key and owner
                    // pair; when it returns null the pattern fails and the file is moved
                    // unchanged.
                    if (encryption.KeyForNewChatFile(phone.UserId) is (var key, var owner))
                        EncryptedFile.EncryptInPlace(part, key, owner);
                    // Picks a free name so an existing file with the same name is never
                    // overwritten.
                    var dest = UniqueFile(folder, clean);
                    File.Move(part, dest);
                    // The message keeps the path relative to the chat folder, which the file route
                    // later joins back onto the root.
                    return Path.GetRelativePath(chat.ChatFolder, dest);
                });
            // Set for every outcome, so the phone always learns how many bytes the server holds.
            ctx.Response.Headers["X-Received"] = received.ToString();

            // Only "stored" falls through this switch to posting the message.
            switch (status)
            {
                case "partial": return Json(new { status = "partial", received }, 202);
                case "offset": return Json(new { error = "Wrong offset.", received }, 409);
                case "nospace": return Fail(507, "Not enough free space on the PC.");
                case "hash": return Fail(422, "Hash mismatch. Upload again from the start.");
            }

            // stored is non-null here because only the "stored" status carries the callback's
            // result.
            var ext = Path.GetExtension(stored!);
            // The kind is chosen from the extension, ignoring case: "clip.MOV" is video,
            // "note.m4a" is audio, and anything unlisted is file.
            var kind = ImageTypes.Contains(ext) ? "image"
                     : VideoTypes.Contains(ext) ? "video"
                     : AudioTypes.Contains(ext) ? "audio"
                     : "file";
            // The name sent is the one on disk after UniqueFile, so a clash shows up as "photo
            // (2).jpg". total is recorded as the size.
            var message = chat.SendAttachment(phone.UserId, phone.Owner, convo,
                client_id, kind, caption, Path.GetFileName(stored!), total, stored!,
                reply_to);
            return message is null ? Fail(403, "You cannot post in that chat.")
                                   : Json(message, 201);
        });

        // Streams an attachment, or its thumbnail when thumb=1, after the store confirms the
        // caller may see that attachment id.
        app.MapGet("/v1/chat/file/{id:long}", (HttpContext ctx, long id, string? thumb) =>
        {
            var me = Me(ctx);
            if (me is null) return Fail(403, "This device is not paired.");
            // A null result covers both an unknown id and an attachment outside the caller's
            // chats.
            var found = chat.Store.Attachment(id, me.UserId);
            if (found is null) return Fail(404, "File not found.");

            // Normalized once so the containment check compares two full paths.
            var root = Path.GetFullPath(chat.ChatFolder);
            var path = Path.GetFullPath(Path.Combine(root, found.Value.FilePath));
            // The trailing separator stops a sibling folder that shares the root's prefix from
            // passing, such as "chat2" next to "chat". GetFullPath has already folded any ".." in
            // the stored path.
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(path)) return Fail(404, "File not found.");
            try
            {
                // A GIF thumbnail would be its first frame only, so animated ones
                // play from the file itself below, size permitting.
                var animatedGif = string.Equals(Path.GetExtension(path), ".gif",
                    StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(path).Length <= 6 * 1024 * 1024;
                // Only the exact value "1" asks for a thumbnail; anything else serves the whole
                // file.
                if (thumb == "1" && !animatedGif
                    && ImageTypes.Contains(Path.GetExtension(path)))
                {
                    // The cached thumbnail is encrypted like its source, so it is
                    // read through the resolver as well.
                    var cached = Path.Combine(root, ".thumbs", id + ".jpg");
                    // When generation fails, control falls through and the full image is served
                    // instead.
                    if (File.Exists(cached) || TryMakeThumbnail(path, cached, 640, encryption))
                        return Results.File(EncryptedFile.Open(cached, encryption.Resolver),
                            "image/jpeg");
                }
                // A video with no thumbnail gets a 404 rather than the whole file, which could be
                // large.
                if (thumb == "1" && VideoTypes.Contains(Path.GetExtension(path)))
                {
                    // A still from the platform's own thumbnailer. If that refuses
                    // the file the phone shows its play icon instead.
                    var cached = Path.Combine(root, ".thumbs", id + ".jpg");
                    if (File.Exists(cached) || TryMakeVideoThumbnail(path, cached, 640, encryption))
                        return Results.File(EncryptedFile.Open(cached, encryption.Resolver),
                            "image/jpeg");
                    return Fail(404, "No preview for this video.");
                }
                // The content type is guessed from the extension, with application/octet-stream
                // when it is unknown.
                ContentTypes.TryGetContentType(path, out var type);
                // Range processing lets the phone seek in videos and resume downloads. The
                // download name is the stored file name, not the name on disk.
                return Results.File(EncryptedFile.Open(path, encryption.Resolver),
                    type ?? "application/octet-stream",
                    fileDownloadName: found.Value.FileName, enableRangeProcessing: true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The file is real but its key hasn't reached this PC yet.
                return Fail(503, "This file is encrypted and its key is not on the PC yet. Try again in a minute.");
            }
        });

        // A server-sent event stream: a hello with the unread count, then queued frames as they
        // arrive and a comment ping every 20 seconds until either side ends it.
        app.MapGet("/v1/chat/stream", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            // An unpaired device gets a bare 403 with no JSON body, since the response is not yet
            // a stream.
            if (me is null) { ctx.Response.StatusCode = 403; return; }

            // Pings forever and this is not the transfer path.
            if (ctx.Features.Get<IHttpMinResponseDataRateFeature>() is { } rate)
                rate.MinDataRate = null;
            // Headers are set before the first write, after which they can no longer change.
            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            // Stopping the host ends the stream too, or the stop waits for every open one.
            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            // Every write and wait below uses this combined token, so a client disconnect and a
            // host shutdown both end the loop.
            var ct = stopping.Token;

            // Disposing the subscription when the handler returns removes this listener from
            // ChatService.
            using var subscription = chat.Subscribe(me.UserId);
            try
            {
                // With an unread total of 3 this writes "event: hello", then "data: {"unread":3}",
                // then a blank line.
                await ctx.Response.WriteAsync(
                    $"event: hello\ndata: {{\"unread\":{chat.Store.UnreadTotal(me.UserId)}}}\n\n", ct);
                // Flushed at once so the phone gets the hello without waiting for the first push
                // or ping.
                await ctx.Response.Body.FlushAsync(ct);

                using var ping = new PeriodicTimer(TimeSpan.FromSeconds(20));
                // The two awaits can never run concurrently because every loop turn
                // consumes exactly one of them before starting a new one.
                var pingTask = ping.WaitForNextTickAsync(ct).AsTask();
                var readTask = subscription.Reader.WaitToReadAsync(ct).AsTask();
                while (!ct.IsCancellationRequested)
                {
                    // Whichever of the two waits finishes first decides this turn, and only that
                    // wait is replaced.
                    var done = await Task.WhenAny(pingTask, readTask);
                    if (done == readTask)
                    {
                        // False means the channel was completed from the ChatService side, and the
                        // stream ends.
                        if (!await readTask) break;   // channel completed
                        // Drains everything queued. Frames are written as they are, so each must
                        // already be formatted as an event.
                        while (subscription.Reader.TryRead(out var frame))
                            await ctx.Response.WriteAsync(frame, ct);
                        readTask = subscription.Reader.WaitToReadAsync(ct).AsTask();
                    }
                    else
                    {
                        // False means the timer was disposed, so the loop stops.
                        if (!await pingTask) break;
                        // The open stream counts as the phone being seen, with
                        // loopback connections flagged as such.
                        if (Phone(ctx) is not null && ctx.Items["device"] is long deviceId)
                            PhoneActivity.Seen(deviceId,
                                ctx.Connection.RemoteIpAddress is { } addr && IPAddress.IsLoopback(addr),
                                false);
                        // A line starting with a colon is an SSE comment that clients ignore; it
                        // only keeps the connection busy.
                        await ctx.Response.WriteAsync(": ping\n\n", ct);
                        pingTask = ping.WaitForNextTickAsync(ct).AsTask();
                    }
                    // Flushed every turn so pushes reach the phone without sitting in the response
                    // buffer.
                    await ctx.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    // ---------------- uploads ----------------

    // One gate per hash: two concurrent requests for the same file would otherwise
    // both pass the offset check and both append to the part.
    static readonly ConcurrentDictionary<string, SemaphoreSlim> UploadLocks = new();

    /// <summary>
    /// The part for a hash lives at &lt;chat folder&gt;/.parts/&lt;hash&gt;.part, which is what
    /// HEAD measures and PUT appends to.
    /// </summary>
    internal static string PartPath(string chatFolder, string hash) =>
        Path.Combine(chatFolder, ".parts", hash + ".part");

    /// <summary>
    /// Keeps only the last path segment, drops characters invalid in file names and trims. An empty
    /// name becomes "file" and ".png" becomes "file.png". A name over 150 characters keeps its
    /// first 150.
    /// </summary>
    static string CleanName(string? name)
    {
        var n = new string(Path.GetFileName(name ?? "").Where(c =>
            !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (n == "" || n.StartsWith('.')) n = "file" + n;
        return n.Length <= 150 ? n : n[..150];
    }

    /// <summary>
    /// Tries "photo.jpg", then "photo (2).jpg", "photo (3).jpg" and so on until it finds a name not
    /// yet on disk.
    /// </summary>
    static string UniqueFile(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (int i = 2; File.Exists(path); i++)
            path = Path.Combine(folder, $"{stem} ({i}){ext}");
        return path;
    }

    /// <summary>
    /// Returns -1 when the drive cannot be read. ReceiveAsync then sees less space than the reserve
    /// and answers "nospace".
    /// </summary>
    internal static long FreeBytes(string folder)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException
                                    or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// Stores a file in the folder, verifying its hash before store is given
    /// the part. Returns "stored" with what store returned, "partial" to keep
    /// going, "offset", "nospace", or "hash".
    internal static async Task<(string status, long received, string? stored)> ReceiveAsync(
        string folder, string hash,
        long offset, long total, Stream body, CancellationToken ct,
        Func<string, string> store)
    {
        // Taken even when the caller already checked HEAD: the check and these
        // bytes are separate requests.
        var gate = UploadLocks.GetOrAdd(hash, _ => new SemaphoreSlim(1, 1));
        // If the wait is cancelled it throws before the try, so Release is correctly skipped for a
        // gate never entered.
        await gate.WaitAsync(ct);
        try
        {
            // Created on demand, so the first upload works on a fresh chat folder.
            Directory.CreateDirectory(Path.Combine(folder, ".parts"));
            var part = PartPath(folder, hash);
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // The chunk must start exactly where the part ends. With 1,000,000 bytes stored and
            // X-Offset 0, the result is "offset" with received 1000000.
            if (offset != have) return ("offset", have, null);
            // Room for the remaining bytes plus ReserveBytes is required. For a 2 GiB file with
            // 1.5 GiB stored, that means 0.5 GiB plus 500 MiB free.
            if (total - have + ReserveBytes > FreeBytes(folder))
                return ("nospace", have, null);

            // Append mode adds to what is there. An aborted or broken transfer keeps whatever
            // bytes arrived, so the next chunk can resume from them.
            try
            {
                await using (var file = new FileStream(part, FileMode.Append,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    await body.CopyToAsync(file, ct);
            }
            catch (OperationCanceledException) { }   // keep what arrived
            catch (IOException) { }

            // Measured again because the copy may have stopped partway.
            have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Still short of the total, so the caller answers 202 with the new length.
            if (have < total) return ("partial", have, null);

            // The hash is taken over the whole part from the start, not just this chunk.
            string actual;
            await using (var file = File.OpenRead(part))
            {
                actual = Convert.ToHexString(
                    await System.Security.Cryptography.SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
            }
            // Too many bytes or a wrong hash discards the part entirely, and received 0 tells the
            // phone to start over.
            if (have != total || actual != hash)
            {
                File.Delete(part);
                return ("hash", 0, null);
            }

            // Once store has moved the part away, a later HEAD for this hash reports 0.
            return ("stored", total, store(part));
        }
        finally
        {
            // The semaphore is released but stays in UploadLocks, so later uploads of the same
            // hash reuse it.
            gate.Release();
        }
    }

    /// <summary>
    /// Maps extensions to MIME types for the file route.
    /// </summary>
    static readonly FileExtensionContentTypeProvider ContentTypes = new();
    /// <summary>
    /// Extensions that make an upload an image and let the file route produce a resized thumbnail.
    /// </summary>
    static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp" };
    /// <summary>
    /// Extensions that make an upload a video and send thumbnail requests to the platform
    /// thumbnailer.
    /// </summary>
    static readonly HashSet<string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".3gp" };
    /// <summary>
    /// Extensions that make an upload an audio message. They have no thumbnail path.
    /// </summary>
    static readonly HashSet<string> AudioTypes = new(StringComparer.OrdinalIgnoreCase)
        { ".m4a", ".aac", ".ogg", ".opus", ".mp3", ".wav", ".amr" };

    /// One still from a video, converted to JPEG so the thumbnail route treats it
    /// like a picture. Anything the platform cannot open is left for the client's
    /// play-icon fallback.
    static bool TryMakeVideoThumbnail(string source, string destination, int longestSide,
                                      EncryptionManager encryption)
    {
        // WinRT is there only on Windows. Elsewhere even a refused call leaves its module behind,
        // and that module's finalizer takes the whole process down.
        if (!OperatingSystem.IsWindows()) return false;
        // Kept outside the try so the finally block can delete the temporary copy on every path.
        string? work = null;
        try
        {
            // Large videos are skipped rather than decrypted whole into a temp file.
            if (new FileInfo(source).Length > 400L * 1024 * 1024) return false;
            // Read from the source before decrypting; it supplies the owner used to encrypt the
            // thumbnail afterwards.
            var info = FileCrypto.ReadInfo(source);
            // A random name in the temp folder that keeps the source's extension.
            work = Path.Combine(Path.GetTempPath(),
                "talnenia_" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
            // The decrypted copy exists because StorageFile opens a path, not a stream.
            using (var input = EncryptedFile.Open(source, encryption.Resolver))
            using (var output = File.Create(work))
                input.CopyTo(output);

            // The async platform calls are waited on synchronously, blocking this request's thread
            // until they finish.
            var file = Windows.Storage.StorageFile.GetFileFromPathAsync(work).AsTask().GetAwaiter().GetResult();
            using var thumb = file.GetThumbnailAsync(Windows.Storage.FileProperties.ThumbnailMode.VideosView,
                (uint)longestSide).AsTask().GetAwaiter().GetResult();
            // A missing or empty thumbnail counts as a failure.
            if (thumb == null || thumb.Size == 0) return false;
            using var raw = thumb.AsStreamForRead();
            // The thumbnail is decoded and saved again as JPEG so the route can always serve
            // image/jpeg.
            using var image = Image.FromStream(raw);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            image.Save(destination, System.Drawing.Imaging.ImageFormat.Jpeg);
            if (info != null)
            {
                // The thumbnail reuses the source's owner, so the same resolver can open
                // both.
                var (_, owner) = info.Value;
                // If no key is found for that owner, the thumbnail stays unencrypted.
                if (encryption.KeyForUser(owner) is { } key)
                    EncryptedFile.EncryptInPlace(destination, key, owner.GetValueOrDefault());
            }
            return true;
        }
        catch (Exception)
        {
            // Any failure from the platform or the decoder just means no preview.
            return false;
        }
        finally
        {
            // The temporary plaintext copy is removed even on failure, and errors while deleting
            // are ignored.
            if (work != null) { try { File.Delete(work); } catch (Exception) { } }
        }
    }

    /// <summary>
    /// Decodes the image, applies the EXIF rotation, scales the longest side down to longestSide,
    /// saves it as JPEG and encrypts it like its source. A false return means no thumbnail was
    /// written.
    /// </summary>
    static bool TryMakeThumbnail(string source, string destination, int longestSide,
                                 EncryptionManager encryption)
    {
        try
        {
            // Through the resolver, not File.OpenRead: on an encrypted chat the raw
            // file is ciphertext and Image.FromStream would throw.
            using var raw = EncryptedFile.Open(source, encryption.Resolver);
            // The whole decrypted image is buffered in memory before decoding.
            var decrypted = new MemoryStream();
            raw.CopyTo(decrypted);
            decrypted.Position = 0;
            // Owner information is read from the stored file, the same way the video path does it.
            var info = FileCrypto.ReadInfo(source);
            using var image = Image.FromStream(decrypted);

            // Cameras record rotation in EXIF rather than rotating the pixels.
            // 274 is the orientation tag; 3, 6 and 8 are the three rotations a
            // camera ever uses.
            if (image.PropertyIdList.Contains(0x0112))
            {
                // Only the first byte of the tag value is read. Values other than 3, 6 and 8 leave
                // the image as it is.
                switch (image.GetPropertyItem(0x0112)!.Value![0])
                {
                    case 3: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                    case 6: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                    case 8: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                }
            }

            // A 4000×3000 photo with longestSide 640 gets scale 0.16, giving 640×480. Images
            // already smaller are not enlarged, because scale stops at 1.0.
            var scale = Math.Min(1.0, (double)longestSide / Math.Max(image.Width, image.Height));
            // Max(1, …) keeps extreme shapes drawable: 6400×5 scaled by 0.1 would give height 0,
            // so it becomes 1.
            var width = Math.Max(1, (int)(image.Width * scale));
            var height = Math.Max(1, (int)(image.Height * scale));
            using var small = new Bitmap(width, height);
            using (var g = Graphics.FromImage(small))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, width, height);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The output is always JPEG, whatever the source format, which matches the image/jpeg
            // the route serves.
            small.Save(destination, System.Drawing.Imaging.ImageFormat.Jpeg);

            // The thumbnail is encrypted with the key of its attachment's owner.
            if (info != null)
            {
                // Only the owner is needed, to find the key the thumbnail is encrypted with.
                var (_, owner) = info.Value;
                if (encryption.KeyForUser(owner) is { } key)
                    EncryptedFile.EncryptInPlace(destination, key, owner.GetValueOrDefault());
            }
            return true;
        }
        catch (Exception)
        {
            return false;   // the phone falls back to the full file
        }
    }
}
