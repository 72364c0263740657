using System.Text.Json;
using System.Threading.Channels;

namespace TalneNia.Engine;

/// <summary>
/// Internal chat. A change made by one person appears live on every open chat screen of
/// the people it concerns, using Server-Sent Events: each open screen holds a channel and
/// receives every event addressed to its user.
/// </summary>
public sealed class ChatService
{
    private readonly object _lock = new();
    private readonly Dictionary<long, List<Channel<string>>> _subscribers = [];

    public ChatStore Store { get; }
    private readonly Func<string> _chatFolder;
    private readonly Func<IEnumerable<(long UserId, string Name)>>? _roster;

    public ChatService(ChatStore store, Func<string> chatFolder, Func<IEnumerable<(long UserId, string Name)>>? roster = null)
    {
        Store = store;
        _chatFolder = chatFolder;
        _roster = roster;
    }

    /// <summary>Where chat files live, read each time so a moved folder takes effect at once.</summary>
    public string ChatFolder => _chatFolder();

    /// <summary>
    /// Message properties go out in snake case, for example SenderUser becomes sender_user. This
    /// matches the anonymous payloads, which are already written that way.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // -- Change notification ------------------------------------------------------------

    /// <summary>One listener per open screen, so two tabs each get every change.</summary>
    public sealed class Subscription : IDisposable
    {
        private readonly Action _remove;
        public ChannelReader<string> Reader { get; }
        internal Subscription(ChannelReader<string> reader, Action remove) { Reader = reader; _remove = remove; }
        public void Dispose() => _remove();
    }

    public Subscription Subscribe(long userId)
    {
        // A slow screen never makes Publish wait or drop an event; its events queue in memory
        // until read.
        var channel = Channel.CreateUnbounded<string>();
        lock (_lock)
        {
            if (!_subscribers.TryGetValue(userId, out var list)) _subscribers[userId] = list = [];
            list.Add(channel);
        }
        return new Subscription(channel.Reader, () =>
        {
            lock (_lock)
            {
                if (_subscribers.TryGetValue(userId, out var list))
                {
                    list.Remove(channel);
                    // Dropping the empty list keeps IsOnline meaning "at least one screen open".
                    if (list.Count == 0) _subscribers.Remove(userId);
                }
            }
            // The reader is completed after the lock is released, which ends that screen's read
            // loop. A second Dispose finds nothing to remove, and TryComplete simply returns
            // false.
            channel.Writer.TryComplete();
        });
    }

    /// <summary>Whether a person currently has their chat screen open.</summary>
    public bool IsOnline(long userId)
    {
        lock (_lock) return _subscribers.ContainsKey(userId);
    }

    /// <summary>Raised after every published event.</summary>
    public event Action? Activity;

    /// <summary>Sends one event to every open screen of one person.</summary>
    public void PublishTo(long userId, string eventName, object payload) => Publish(userId, eventName, payload);

    /// <summary>
    /// Writes one Server-Sent Event to every open screen of this person, then raises
    /// <see cref="Activity"/>.
    /// </summary>
    private void Publish(long userId, string eventName, object payload)
    {
        // One Server-Sent Event frame is an event line, a data line and a blank line. The
        // serializer writes JSON unindented and escapes newlines inside strings, so the payload
        // never splits the frame.
        var data = $"event: {eventName}\ndata: {JsonSerializer.Serialize(payload, Json)}\n\n";
        // The channels are unbounded, so TryWrite never blocks while the lock is held. A removed
        // screen is taken out of the list before its writer is completed, so nothing here writes
        // to a closed channel.
        lock (_lock)
        {
            if (_subscribers.TryGetValue(userId, out var list))
                foreach (var c in list) c.Writer.TryWrite(data);
        }
        // This is raised outside the lock, and raised even when no screen of this person was open.
        Activity?.Invoke();
    }

    // -- Sending ------------------------------------------------------------------------

    /// <summary>
    /// Raised for each recipient of a new message who is external, with the message and
    /// that recipient's id, so whatever owns the outbound link can carry it further.
    /// </summary>
    public event Action<ChatMessage, long>? Outbound;

    /// <summary>
    /// Shows a message that arrived from elsewhere on the recipients' screens, and marks it
    /// delivered for everyone who has a screen open.
    /// </summary>
    public void DeliverIncoming(ChatMessage message, List<long> recipients)
    {
        foreach (var u in recipients)
        {
            // Recipients get the message with Status cleared. Only the sender's copy carries it.
            Publish(u, "message", message with { Status = null });
            // A screen that is not open gets its delivered mark later, in Fetched.
            if (IsOnline(u)) PublishReceipts(Store.MarkDelivered(u, [message.Id]));
        }
    }

    /// <summary>Returns null when there is nothing to send.</summary>
    public ChatMessage? SendText(long sender, string senderName, string convo, string clientId, string text, long? replyTo = null)
    {
        // A text that is only whitespace counts as nothing to send.
        text = text.Trim();
        if (text.Length == 0) return null;
        return Dispatch(Store.Add(convo, sender, senderName, "text", text, null, null, null, clientId, replyTo,
                                  roster: _roster?.Invoke()));
    }

    /// <summary>An attachment can only live where there is a file to put it in, so it is
    /// refused for a conversation with a customer, who has no data folder at all.</summary>
    public ChatMessage? SendAttachment(long sender, string senderName, string convo, string clientId,
                                       string kind, string? caption, string fileName, long fileSize, string relativePath,
                                       long? replyTo = null)
    {
        var cap = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        // One external participant is enough to refuse an attachment.
        if (Store.Participants(convo).Any(Store.IsExternal)) return null;
        return Dispatch(Store.Add(convo, sender, senderName, kind, cap, fileName, fileSize, relativePath, clientId, replyTo,
                                  roster: _roster?.Invoke()));
    }

    /// <summary>
    /// A null here means the store refused the message.
    /// </summary>
    private ChatMessage? Dispatch((ChatMessage Message, bool Inserted, List<long> Recipients)? added)
    {
        if (added is null) return null;
        var (message, inserted, recipients) = added.Value;
        // A retry of a send that already landed gets the message back untouched and goes
        // nowhere, so a network blip in the middle of sending cannot make the same message
        // appear twice at the other end.
        if (!inserted) return message;

        // Handed on for anyone in the chat without an office here.
        foreach (var u in recipients.Where(Store.IsExternal)) Outbound?.Invoke(message, u);

        // Every open screen of the sender gets the full message, including their other tabs.
        Publish(message.SenderUser, "message", message);                                 // the sender's own screen
        foreach (var u in recipients)
        {
            Publish(u, "message", message with { Status = null });
            if (IsOnline(u)) PublishReceipts(Store.MarkDelivered(u, [message.Id]));
        }
        // Re-read for the sender so the line they see is the one that actually stored,
        // rather than one we reconstructed from the argument list.
        return Store.Get(message.Id, message.SenderUser);
    }

    public bool Delete(long viewer, long messageId)
    {
        var removed = Store.Delete(messageId, viewer);
        if (removed is null) return false;

        var (convo, participants, filePath) = removed.Value;
        if (filePath is not null)
        {
            try
            {
                // GetFullPath folds any ".." segments in the stored name before the prefix test,
                // so a name cannot step out of the chat folder.
                var folder = Path.GetFullPath(ChatFolder);
                var full = Path.GetFullPath(Path.Combine(folder, filePath));
                // The check adds a trailing separator so a sibling folder sharing the prefix is
                // refused. With a folder of C:\data\chat, a plain prefix test would also accept
                // C:\data\chatter\x.
                if (full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
                    File.Delete(full);
                // The thumbnail is named by message id, so it is removed without the path check. A
                // missing file does not throw, and a missing .thumbs folder raises an IOException
                // that the catch below swallows.
                File.Delete(Path.Combine(folder, ".thumbs", $"{messageId}.jpg"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        foreach (var t in participants) Publish(t, "deleted", new { msg_id = messageId, convo });
        return true;
    }

    public (ChatMessage? Message, string? Error) Forward(long viewer, string viewerName, long messageId, string targetConvo)
    {
        // Both a message this person cannot see and a missing one get the same answer, so the
        // reply does not show whether a hidden message exists.
        if (!Store.CanSee(viewer, messageId)) return (null, "That message is not there any more.");
        var original = Store.Get(messageId, viewer);
        if (original is null || original.Deleted) return (null, "That message is not there any more.");

        var participants = Store.Participants(targetConvo);
        if (!participants.Contains(viewer)) return (null, "You are not in that chat.");

        // A forward of a photo or a file gets its own copy on disk, or deleting or
        // rotating one would take it out of both the chats at once.
        string? newPath = null;
        if (original.Kind != "text")
        {
            // Checked before the source file is resolved: a forward into a customer's chat
            // is refused even when the original file is gone.
            if (participants.Any(Store.IsExternal))
                return (null, "Photos and files cannot go to people of other companies yet.");
            var source = Store.Attachment(messageId, viewer);
            if (source is null) return (null, "That file is not there any more.");
            var (sourcePath, sourceName) = source.Value;

            var folder = Path.GetFullPath(ChatFolder);
            var src = Path.GetFullPath(Path.Combine(folder, sourcePath));
            if (!src.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase) || !File.Exists(src))
                return (null, "That file is not there any more.");

            // A new folder per forward keeps two copies with the same name apart, so File.Copy,
            // which does not overwrite, never collides. GetFileName drops any folder parts from
            // the stored name.
            newPath = Path.Combine("forwarded", Guid.NewGuid().ToString("N"), Path.GetFileName(sourceName));
            var dst = Path.Combine(folder, newPath);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            try { File.Copy(src, dst); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return (null, "The file could not be copied."); }
        }

        // Each forward gets a fresh client id, so the store never mistakes it for a retry of an
        // earlier send.
        var added = Store.Add(targetConvo, viewer, viewerName, original.Kind, original.Body,
                              original.FileName, original.FileSize, newPath, $"fwd-{Guid.NewGuid():N}", forwarded: true);
        if (added is null)
        {
            // The copy is removed when the store refuses the message, so no file is left with no
            // message pointing at it. A failed delete is ignored.
            if (newPath is not null) try { File.Delete(Path.Combine(Path.GetFullPath(ChatFolder), newPath)); } catch { }
            return (null, "You cannot write in that chat.");
        }
        return (Dispatch(added), null);
    }

    /// <summary>Pin or unpin a conversation in this person's list. Sent to nobody else, since
    /// pinning is a fact about one viewer, not about the chat.</summary>
    public bool Pin(long viewer, string convo, bool pinned)
    {
        if (!Store.Participants(convo).Contains(viewer)) return false;
        Store.SetPinned(viewer, convo, pinned);
        return true;
    }

    /// <summary>
    /// Empty a chat, from this person's side only. `hide` also takes it out of their list,
    /// which is "delete chat"; without it the list row stays but has nothing under it. The
    /// other people in the chat are untouched, since this is a fact about one viewer, not
    /// about the conversation - the same reason pinning is sent to nobody else.
    /// </summary>
    public bool Clear(long viewer, string convo, bool hide)
    {
        if (!Store.Participants(convo).Contains(viewer)) return false;

        // ClearFor returns the id and stored path of each attachment to remove. A null path still
        // has its thumbnail removed by id.
        var attachments = Store.ClearFor(viewer, convo, hide);

        var folder = Path.GetFullPath(ChatFolder);
        foreach (var (id, path) in attachments)
        {
            try
            {
                if (path is not null)
                {
                    var full = Path.GetFullPath(Path.Combine(folder, path));
                    if (full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                        StringComparison.OrdinalIgnoreCase))
                        File.Delete(full);
                }
                File.Delete(Path.Combine(folder, ".thumbs", $"{id}.jpg"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Only this person's own screens are told. The other people in the chat see no change.
        Publish(viewer, "cleared", new { convo, hidden = hide });
        return true;
    }

    public (bool Ok, string Error) Edit(long viewer, long messageId, string text)
    {
        var result = Store.Edit(messageId, viewer, text, out var error);
        if (result is null) return (false, error!);
        var (convo, targets, editedAt, body) = result.Value;
        foreach (var t in targets) Publish(t, "edited", new { msg_id = messageId, convo, body, edited_at = editedAt });
        return (true, "");
    }

    public (bool Ok, string Error) PinMessage(long viewer, long messageId, bool on)
    {
        var result = Store.PinMessage(messageId, viewer, on, out var error);
        if (result is null) return (false, error!);
        var (convo, targets, pinnedAt) = result.Value;
        foreach (var t in targets)
            Publish(t, "pinned", new { msg_id = messageId, convo, pinned_at = pinnedAt, pinned_by = on ? viewer : (long?)null });
        return (true, "");
    }

    public bool Star(long viewer, long messageId, bool on)
    {
        if (!Store.Star(messageId, viewer, on)) return false;
        Publish(viewer, "starred", new { msg_id = messageId, on });
        return true;
    }

    public bool React(long viewer, long messageId, string emoji)
    {
        var result = Store.React(messageId, viewer, emoji);
        if (result is null) return false;
        var (convo, targets, reactions) = result.Value;
        foreach (var u in targets)
            Publish(u, "reaction", new { msg_id = messageId, convo, reactions });
        return true;
    }

    public void Fetched(long viewer, IEnumerable<ChatMessage> messages)
    {
        // Messages someone else sent count as delivered once this viewer has fetched them.
        PublishReceipts(Store.MarkDelivered(viewer, messages.Where(m => m.SenderUser != viewer).Select(m => m.Id)));
    }

    public void Seen(long viewer, string convo, long upTo)
    {
        var advanced = Store.MarkSeen(viewer, convo, upTo);
        // Returning here when nothing advanced keeps other devices from getting a seen_sync that
        // changes nothing.
        if (advanced.Count == 0) return;   // Nothing new was marked seen.
        PublishReceipts(advanced);
        // And to that person's other devices, so the badge clears everywhere rather than
        // only on this one.
        Publish(viewer, "seen_sync", new { convo, up_to = upTo });
    }

    private void PublishReceipts(List<ChatDelivery> changes)
    {
        foreach (var c in changes)
            Publish(c.SenderUser, "receipt", new { msg_id = c.MessageId, convo = c.Convo, status = c.Status });
    }

    // -- Files --------------------------------------------------------------------------

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".3gp" };
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".m4a", ".aac", ".ogg", ".opus", ".mp3", ".wav", ".amr" };

    /// <summary>What a file should be shown as, decided from its extension.</summary>
    public static string KindFor(string fileName)
    {
        // GetExtension includes the dot, and the sets ignore case, so "IMG.JPG" gives "image". A
        // name with no extension gives "file".
        var ext = Path.GetExtension(fileName);
        return ImageExtensions.Contains(ext) ? "image"
             : VideoExtensions.Contains(ext) ? "video"
             : AudioExtensions.Contains(ext) ? "audio"
             : "file";
    }
}
