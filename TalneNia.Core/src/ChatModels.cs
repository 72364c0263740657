/*
 * Builds chat message records from JSON objects. Required fields are read directly and throw when
 * absent or of the wrong kind, while optional fields fall back to null or false. The message
 * record can also tell whether a given user sent it or is mentioned in it.
 */
using System.Text.Json;

namespace TalneNia.Core;

public sealed record ChatMessage(
    long Id, string Convo, long SenderUser, string SenderName,
    string Kind, string? Body, string? FileName, long? FileSize,
    DateTime SentAt, string ClientId, string? Status, bool Deleted,
    long? ReplyTo = null, string? ReplyName = null, string? ReplyText = null,
    bool Forwarded = false, string? EditedAt = null, string? PinnedAt = null,
    long? PinnedBy = null, bool Starred = false, List<long>? Mentions = null)
{
    public bool Mine(long me) => SenderUser == me;
    /// <summary>
    /// A null Mentions list yields false, because a null result compared with true is false.
    /// </summary>
    public bool MentionsMe(long me) => Mentions?.Contains(me) == true;

    /// <summary>
    /// GetProperty throws KeyNotFoundException when a required property is missing. The ??
    /// fallbacks only cover a JSON null value.
    /// </summary>
    public static ChatMessage From(JsonElement e)
    {
        long id = e.GetProperty("id").GetInt64();
        string convo = e.GetProperty("convo").GetString() ?? "";
        long sender = e.GetProperty("sender_user").GetInt64();
        string sname = e.GetProperty("sender_name").GetString() ?? "";
        string kind = e.GetProperty("kind").GetString() ?? "text";
        string? body = Str(e, "body");
        string? fname = Str(e, "file_name");
        long? fsize = e.TryGetProperty("file_size", out var fs) && fs.ValueKind == JsonValueKind.Number ? fs.GetInt64() : null;
        // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts from the correct
        // zone. A null sent_at makes Parse throw.
        var sent = DateTime.Parse(e.GetProperty("sent_at").GetString()!,
            null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        string cid = e.GetProperty("client_id").GetString() ?? "";
        string? status = Str(e, "status");
        // Only a JSON true counts. A string "true" or the number 1 gives false.
        bool deleted = e.TryGetProperty("deleted", out var d) && d.ValueKind == JsonValueKind.True;
        long? replyTo = e.TryGetProperty("reply_to", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : null;
        string? replyName = Str(e, "reply_name"), replyText = Str(e, "reply_text");
        bool forwarded = e.TryGetProperty("forwarded", out var fw) && fw.ValueKind == JsonValueKind.True;
        string? editedAt = Str(e, "edited_at");
        string? pinnedAt = Str(e, "pinned_at");
        long? pinnedBy = e.TryGetProperty("pinned_by", out var pb) && pb.ValueKind == JsonValueKind.Number ? pb.GetInt64() : null;
        bool starred = e.TryGetProperty("starred", out var st) && st.ValueKind == JsonValueKind.True;
        // Every array item must be a number that fits in Int64, or GetInt64 throws during ToList.
        List<long>? mentions = e.TryGetProperty("mentions", out var mn) && mn.ValueKind == JsonValueKind.Array
            ? mn.EnumerateArray().Select(x => x.GetInt64()).ToList() : null;
        return new ChatMessage(id, convo, sender, sname, kind, body, fname, fsize, sent, cid, status, deleted,
            replyTo, replyName, replyText, forwarded, editedAt, pinnedAt, pinnedBy, starred, mentions);
    }

    /// <summary>
    /// Returns null for a missing property, a JSON null or a non-string value, so a number in
    /// "body" becomes null rather than throwing.
    /// </summary>
    static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}

/// <summary>An entry in the conversation list.</summary>
public sealed record Conversation(
    string Id, string Type, string Title, int Unread, bool Online, ChatMessage? Last,
    bool Pinned = false, bool Muted = false);
