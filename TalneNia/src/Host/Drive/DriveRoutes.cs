/*
 * Maps the drive's HTTP endpoints onto the web app, turning query strings, headers and JSON bodies
 * into calls on DriveIndex and writing the results as snake_case JSON. Each handler first resolves
 * the calling device to a user id and refuses unknown devices. A DriveException thrown by the
 * index becomes a JSON error with that exception's status. After a change, the handler pushes the
 * new sequence stamp to every roster member as "drive_changed", so clients can fetch /changes from
 * their last stamp. An upload is one or more PUTs that ReceiveAsync takes at an offset; the PUT
 * whose chunk lets it fall through the state checks ends in Complete, which creates or updates the
 * node.
 */
using System.Text.Json;
using TalneNia.Core;
using TalneNia.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace TalneNia.Host.Drive;

/// <summary>
/// The file-sharing (DRIVE) API surface, served under the /v1/drive2 paths.
/// </summary>
public static class DriveRoutes
{
    /// <summary>
    /// Names are written in snake_case, so ParentId goes out as parent_id and ModifiedBy as
    /// modified_by.
    /// </summary>
    private static readonly JsonSerializerOptions Out =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Request bodies bind snake_case names case-insensitively, so "parent_id" or "Parent_Id" both
    /// fill ParentId on the body records below.
    /// </summary>
    private static readonly JsonSerializerOptions In = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Picks a download's MIME type from its file name extension; an unknown extension yields null,
    /// and the caller falls back to application/octet-stream.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// Serializes with Out before building the text result, so every reply uses the snake_case
    /// policy; the status defaults to 200.
    /// </summary>
    private static IResult Reply(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Out), "application/json",
            System.Text.Encoding.UTF8, status);

    /// <summary>
    /// The HTTP status, message and code all come from the exception, so the index decides how each
    /// failure is reported.
    /// </summary>
    private static IResult Fail(DriveException ex) =>
        Reply(new { error = ex.Message, code = ex.Code }, ex.Status);

    /// <summary>
    /// Without a role, role is written as JSON null; a given enum value is lower-cased before it is
    /// written.
    /// </summary>
    private static object NodeJson(DriveNode n, DriveRole? role = null) => new
    {
        n.Id, n.ParentId, n.Name, n.IsDir, n.Size, n.Sha256, n.Version, n.Mtime,
        n.ModifiedBy, n.Deleted, n.Seq,
        role = role?.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Needs ctx.Items["device"] to hold a boxed long set earlier in the pipeline; returns null
    /// when TrustedPhones has no entry for that device, which every route treats as an unknown
    /// device.
    /// </summary>
    private static long? Me(HttpContext ctx) =>
        TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    public static void Map(WebApplication app, DriveIndex drive, ChatService chat, Roster roster)
    {
        // Sends only the stamp, to every roster member whether or not they can see the changed
        // node; clients then call /changes, which filters what each caller sees.
        void Publish(long seq)
        {
            foreach (var p in roster.All)
                chat.PublishTo(p.UserId, "drive_changed", new { seq });
        }

        // ---- Changes -------------------------------------------------------
        Get(app, "/v1/drive2/changes", (ctx, me) =>
        {
            // A missing or unparsable "after" stays 0. The limit defaults to 500 and is clamped to
            // 1..2000, so limit=0 becomes 1 and limit=5000 becomes 2000.
            long.TryParse(ctx.Request.Query["after"], out var after);
            if (!int.TryParse(ctx.Request.Query["limit"], out var limit))
                limit = 500;
            // Entries marked Denied go out with only id, seq, deleted and hidden, so the client
            // drops the node without learning its name or content details.
            var (seq, reset, nodes) = drive.Changes(me, after, Math.Clamp(limit, 1, 2000));
            return Reply(new
            {
                seq,
                // True when `after` is past the current stamp, a position the server never gave
                // out (as when the drive was set up again); the client should then start over
                // from 0 instead of trusting the partial delta.
                reset,
                current_seq = drive.CurrentSeq(),
                nodes = nodes.Select(i => i.Denied
                    ? new { id = i.Node.Id, deleted = true, hidden = true, seq = i.Node.Seq }
                    : NodeJson(i.Node, i.Role)).ToList(),
            });
        });

        // ---- Listing ---------------------------------------------------------
        Get(app, "/v1/drive2/list", (ctx, me) =>
        {
            // A missing or unparsable parent is passed as 0; each child's role is looked up with
            // its own RoleOf call.
            long.TryParse(ctx.Request.Query["parent"], out var parent);
            var nodes = drive.Children(me, parent);
            return Reply(new
            {
                nodes = nodes.Select(n => NodeJson(n, drive.RoleOf(me, n.Id))).ToList(),
            });
        });

        // ---- Folders / namespace -------------------------------------------
        Post<CreateFolder>(app, "/v1/drive2/folder", (me, r) =>
        {
            // A null name becomes an empty string, so checking the name is left to CreateFolder.
            var n = drive.CreateFolder(me, r.ParentId, r.Name ?? "");
            Publish(n.Seq);
            // Replies 201 with no role, so role is null in the body.
            return Reply(NodeJson(n), 201);
        });
        Post<RenameBody>(app, "/v1/drive2/rename", (me, r) =>
        {
            var n = drive.Rename(me, r.Id, r.Name ?? "");
            Publish(n.Seq);
            return Reply(NodeJson(n));
        });
        Post<MoveBody>(app, "/v1/drive2/move", (me, r) =>
        {
            // Unlike create and rename, the name is passed through as is, null included.
            var n = drive.Move(me, r.Id, r.ParentId, r.Name);
            Publish(n.Seq);
            return Reply(NodeJson(n));
        });
        // Deleted items go to the bin and can be restored from there.
        Post<IdBody>(app, "/v1/drive2/delete", (me, r) =>
        {
            // Delete returns the new stamp, which is published directly.
            Publish(drive.Delete(me, r.Id));
            return Reply(new { status = "ok" });
        });
        // Lists the caller's bin without roles.
        Get(app, "/v1/drive2/bin", (_, me) =>
            Reply(new { nodes = drive.Bin(me).Select(n => NodeJson(n)).ToList() }));
        Post<IdBody>(app, "/v1/drive2/restore", (me, r) =>
        {
            var n = drive.Restore(me, r.Id);
            // Publishes the drive's current stamp rather than the restored node's Seq.
            Publish(drive.CurrentSeq());
            return Reply(NodeJson(n));
        });

        // ---- Upload (resumable) --------------------------------------------
        // Reports how many bytes of this content the host already holds, so an upload
        // can resume from there.
        app.MapMethods("/v1/drive2/part/{hash}", ["HEAD"], (HttpContext ctx, string hash) =>
        {
            // Both an unknown device and a malformed hash give 400 with no body here, not the JSON
            // 403 used elsewhere.
            if (Me(ctx) is null || !Hashes.IsHash(hash)) return Results.BadRequest();
            ctx.Response.Headers["X-Received"] =
                drive.PartialLength(hash).ToString();
            return Results.Ok();
        });

        app.MapPut("/v1/drive2/upload", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Reply(new { error = "Unknown device." }, 403);
            long.TryParse(ctx.Request.Query["parent"], out var parent);
            // Unparsable query values fall back to 0, so a bad node id reads as a new file and a
            // bad base as a blind write.
            long.TryParse(ctx.Request.Query["node"], out var node);          // 0 = new file
            long.TryParse(ctx.Request.Query["base"], out var baseVersion);   // 0 = blind
            var name = ctx.Request.Query["name"].ToString();
            // The hash is lower-cased before the check, so upper-case hex in the header is
            // accepted.
            var hash = ctx.Request.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
            if (!Hashes.IsHash(hash))
                return Reply(new { error = "X-Content-Sha256 is required." }, 400);
            if (!long.TryParse(ctx.Request.Headers["X-Total-Size"].ToString(), out var total) ||
                total < 0)
                return Reply(new { error = "X-Total-Size is required." }, 400);
            // A missing X-Offset means 0, the start of the content.
            long.TryParse(ctx.Request.Headers["X-Offset"].ToString(), out var offset);
            var mtime = ctx.Request.Headers["X-Mtime"].ToString();
            // Either an existing node or a name for the file is needed.
            if (name.Length == 0 && node == 0)
                return Reply(new { error = "name or node is required." }, 400);

            try
            {
                // The request's abort token cancels the receive if the client disconnects
                // mid-chunk.
                var (state, received) = await drive.ReceiveAsync(
                    hash, offset, total, ctx.Request.Body, ctx.RequestAborted);
                ctx.Response.Headers["X-Received"] = received.ToString();
                // Only these three states return early; any other state goes on to Complete. For
                // instance, if the host holds 4000 bytes and the state is "offset", the reply is
                // 409 with received 4000, and the sender resends from byte 4000.
                switch (state)
                {
                    case "partial":
                        return Reply(new { status = state, received }, 202);
                    case "offset":
                        // On offset mismatch the host reports what it has, and the
                        // sender resumes from there.
                        return Reply(new { error = "Wrong offset.", received }, 409);
                    case "nospace":
                        return Reply(new { error = "Not enough free space on the host PC." }, 507);
                }

                // An empty X-Mtime is passed as null. The reply is 201 even when Complete reports
                // a conflict; conflict_with then carries the other node.
                var r = drive.Complete(me, hash, parent, name, node, baseVersion,
                                  string.IsNullOrEmpty(mtime) ? null : mtime);
                Publish(r.Node.Seq);
                return Reply(new
                {
                    node = NodeJson(r.Node),
                    conflict = r.Conflict,
                    conflict_with = r.ConflictWith is null ? null : NodeJson(r.ConflictWith),
                }, 201);
            }
            catch (DriveException ex) { return Fail(ex); }
        });

        // ---- Download ------------------------------------------------------
        // Served with Range support, so downloads can resume and video can seek. Routed
        // by id (not by path) so a rename doesn't invalidate it.
        app.MapGet("/v1/drive2/file/{id:long}", (HttpContext ctx, long id) =>
        {
            if (Me(ctx) is not { } me) return Reply(new { error = "Unknown device." }, 403);
            // A missing or unparsable version is 0, the current one; X-Version below tells the
            // client which version was actually served.
            long.TryParse(ctx.Request.Query["version"], out var version); // 0 = current
            try
            {
                var (stream, node, v) = drive.OpenFile(me, id, version);
                ContentTypes.TryGetContentType(node.Name, out var type);
                ctx.Response.Headers["X-Version"] = v.ToString();
                // Range processing lets a client ask for bytes from where it stopped; the download
                // name is the node's current name.
                return Results.File(stream, type ?? "application/octet-stream",
                    fileDownloadName: node.Name, enableRangeProcessing: true);
            }
            catch (DriveException ex) { return Fail(ex); }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A file that cannot be decrypted fails alone, with a plain message
                // instead of the decryptor's error.
                return Reply(new { error = "This file cannot be opened right now." }, 503);
            }
        });

        // ---- Versions + ACL --------------------------------------------------
        app.MapGet("/v1/drive2/versions/{id:long}", (HttpContext ctx, long id) =>
        {
            if (Me(ctx) is not { } me)
                return Reply(new { error = "Unknown device." }, 403);
            try
            {
                // modified_by_name is null when the roster has no entry for that user.
                var versions = drive.Versions(me, id);
                return Reply(new
                {
                    versions = versions.Select(v => new
                    {
                        version = v.Version,
                        size = v.Size,
                        sha256 = v.Sha256,
                        mtime = v.Mtime,
                        modified_by = v.ModifiedBy,
                        stored_at = v.StoredAt,
                        modified_by_name = roster.Get(v.ModifiedBy)?.Name,
                    }).ToList(),
                });
            }
            catch (DriveException ex) { return Fail(ex); }
        });
        Post<RestoreVersionBody>(app, "/v1/drive2/restore_version", (me, r) =>
        {
            var n = drive.RestoreVersion(me, r.Id, r.Version);
            Publish(n.Seq);
            return Reply(NodeJson(n));
        });
        Get(app, "/v1/drive2/acl", (ctx, me) =>
        {
            // A missing id is passed as 0.
            long.TryParse(ctx.Request.Query["id"], out var id);
            // An entry with user id 0 is shown as "Everyone"; other names come from the roster and
            // may be null.
            return Reply(new
            {
                entries = drive.AclOf(me, id).Select(e => new
                {
                    user_id = e.UserId, role = e.Role,
                    name = e.UserId == 0 ? "Everyone" : roster.Get(e.UserId)?.Name,
                }).ToList(),
            });
        });
        Post<AclBody>(app, "/v1/drive2/acl", (me, r) =>
        {
            // SetAcl returns the new stamp, and the role string goes to it unchecked.
            Publish(drive.SetAcl(me, r.Id, r.UserId, r.Role));
            return Reply(new { status = "ok" });
        });
    }

    // Shared JSON plumbing. The body is read only after the caller is identified, so an
    // unknown or revoked device is refused without reading the body.
    private static void Get(
        WebApplication app, string path, Func<HttpContext, long, IResult> handler)
    {
        // Only DriveException is turned into a JSON error; any other exception leaves the handler.
        app.MapGet(path, (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Reply(new { error = "Unknown device." }, 403);
            try { return handler(ctx, me); }
            catch (DriveException ex) { return Fail(ex); }
        });
    }

    /// <summary>
    /// T is constrained to a class so that a body of JSON null can be told apart and refused.
    /// </summary>
    private static void Post<T>(
        WebApplication app, string path, Func<long, T, IResult> handler) where T : class
    {
        app.MapPost(path, async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } me) return Reply(new { error = "Unknown device." }, 403);
            T? body;
            // Malformed JSON is treated like a null body, giving 400 "Bad request.".
            try { body = await ctx.Request.ReadFromJsonAsync<T>(In); }
            catch (JsonException) { body = null; }
            if (body is null) return Reply(new { error = "Bad request." }, 400);
            try { return handler(me, body); }
            catch (DriveException ex) { return Fail(ex); }
        });
    }

    /// <summary>
    /// Numeric fields left out of a request body bind as 0, and string fields as null.
    /// </summary>
    private sealed record CreateFolder(long ParentId, string? Name);
    private sealed record RenameBody(long Id, string? Name);
    private sealed record MoveBody(long Id, long ParentId, string? Name);
    private sealed record IdBody(long Id);
    private sealed record RestoreVersionBody(long Id, long Version);
    private sealed record AclBody(long Id, long UserId, string Role);
}
