using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TalneNia.Engine;

/// <summary>
/// everything the chat remembers: who is in it, and what has been said.
///
/// two kinds of conversation live here. the family chat is one room the whole household shares —
/// it has no id, the client just names it. a direct chat is named by the two people in it, in
/// ascending order, so there is exactly one direct chat between any two people and no way to spell
/// it two ways.
///
/// a message stores its own copy of the sender's name. people keep their phone number as their
/// name on the other end; letting Connect change it later would rename history, which is worse.
///
/// delivered_at and seen_at are per recipient, not per message — in a two-person chat they are
/// two ticks under the one you sent ("delivered", then "seen"), and in a family of four they are
/// the three you are used to from Telegram.
/// </summary>
public sealed partial class ChatStore
{
    /// <summary>
    /// the family chat's id. InConversation lets every active person into it, and Participants
    /// returns all of them.
    /// </summary>
    public const string Family = "family";

    /// <summary>what one message carries at most; longer text is clipped.</summary>
    public const int MaxTextLength = 8000;

    private readonly string _file;
    private readonly Func<DbKeyChoice> _dbKeys;
    /// <summary>
    /// the key that opened the file. OpenRaw passes it only when _fileEncrypted is set, so a plain
    /// file opens without it even when this holds a key.
    /// </summary>
    private string _keyHex;
    private bool _fileEncrypted;

    /// <summary>
    /// ReadMessage reads these by position (deleted is 11, pinned_by is 15), so a new column goes
    /// at the end or ReadMessage has to be renumbered.
    /// </summary>
    private const string MessageColumns =
        "id, convo, sender_user, sender_name, kind, body, file_name, file_size, sent_at, client_id, " +
        "reply_to, deleted, forwarded, edited_at, pinned_at, pinned_by";

    private void InitClearSchema(SqliteConnection db)
    {
        // one row per viewer and chat. up_to is the highest message id that viewer no longer sees.
        // hidden keeps an empty direct chat out of their list.
        Run(db, @"CREATE TABLE IF NOT EXISTS clears(
    user_id INTEGER NOT NULL,
    convo   TEXT NOT NULL,
    up_to   INTEGER NOT NULL,
    hidden  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (user_id, convo));");
    }

    /// <summary>
    /// delete every message of this chat up to now, for one viewer. clearing is a per-person tidying
    /// gesture, not an agreement, so clearing a direct chat in yours does not touch the other one's —
    /// this is the one place a message actually goes away, because a person asked it gone.
    /// </summary>
    public List<(long Id, string FilePath)> ClearFor(long viewer, string convo, bool hide)
    {
        using var db = Open();
        // the clear mark is the newest id in the chat right now. For an empty chat it is 0, so
        // nothing disappears but the hide flag is still stored.
        var upTo = Convert.ToInt64(Scalar(db, "SELECT COALESCE(MAX(id), 0) FROM messages WHERE convo = $c",
            ("$c", convo)));
        // clearing again moves the mark forward and replaces the hide flag; it never adds a second
        // row.
        Run(db, @"INSERT INTO clears(user_id, convo, up_to, hidden) VALUES($u, $c, $m, $h)
ON CONFLICT(user_id, convo) DO UPDATE SET up_to = excluded.up_to, hidden = excluded.hidden",
            ("$u", viewer), ("$c", convo), ("$m", upTo), ("$h", hide ? 1 : 0));
        // hiding a chat also drops its pin; this is the second way a pin ends, besides unpinning.
        if (hide) Run(db, "DELETE FROM pins WHERE user_id = $u AND convo = $c", ("$u", viewer), ("$c", convo));
        // an unread count that points at a message you will never see again just sticks around
        Run(db, @"UPDATE receipts SET seen_at = COALESCE(seen_at, $now) WHERE user_id = $u
AND msg_id IN (SELECT id FROM messages WHERE convo = $c AND id <= $m)",
            ("$now", Now()), ("$u", viewer), ("$c", convo), ("$m", upTo));

        // Participants opens its own connection. An empty list, as for an unknown id or a direct
        // chat whose other side is gone, means nothing is removed for good.
        var participants = Participants(convo);
        if (participants.Count == 0) return new List<(long, string)>();
        // messages go for good only up to the point every participant has cleared
        long freeUpTo = long.MaxValue;
        foreach (var p in participants)
        {
            var cleared = Scalar(db, "SELECT up_to FROM clears WHERE user_id = $u AND convo = $c",
                ("$u", p), ("$c", convo));
            // a participant with no clear row counts as 0, so nothing goes for good until everyone
            // has cleared at least once.
            freeUpTo = Math.Min(freeUpTo, cleared == null ? 0 : Convert.ToInt64(cleared));
        }
        var files = new List<(long, string)>();
        if (freeUpTo <= 0) return files;

        // the file paths are read before the rows go, so the caller can remove the files. FilePath
        // is null for a message without a file.
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT id, file_path FROM messages WHERE convo = $c AND id <= $f";
            q.Parameters.AddWithValue("$c", convo);
            q.Parameters.AddWithValue("$f", freeUpTo);
            using var r = q.ExecuteReader();
            while (r.Read()) files.Add((r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1)));
        }
        // receipts and reactions hang off the message id, so they go with it
        Run(db, "DELETE FROM receipts WHERE msg_id IN (SELECT id FROM messages WHERE convo = $c AND id <= $f)",
            ("$c", convo), ("$f", freeUpTo));
        Run(db, "DELETE FROM reactions WHERE msg_id IN (SELECT id FROM messages WHERE convo = $c AND id <= $f)",
            ("$c", convo), ("$f", freeUpTo));
        // messages go last, because the two deletes above find their rows through messages and
        // would match nothing once these rows are gone.
        Run(db, "DELETE FROM messages WHERE convo = $c AND id <= $f",
            ("$c", convo), ("$f", freeUpTo));
        return files;
    }

    /// <summary>
    /// with no clear row, MAX gives NULL and COALESCE turns it into 0, so a chat that was never
    /// cleared is not hidden.
    /// </summary>
    private bool IsHiddenFor(long viewer, string convo)
    {
        using var db = Open();
        return Convert.ToInt64(Scalar(db,
            "SELECT COALESCE(MAX(hidden), 0) FROM clears WHERE user_id = $u AND convo = $c",
            ("$u", viewer), ("$c", convo))) != 0;
    }

    /// <summary>was the chat readable, or could it only be found?</summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// keeps TryReady and SealAtExit from overlapping, since both read and set _keyHex and
    /// _fileEncrypted.
    /// </summary>
    private readonly object _readyLock = new();
    /// <summary>
    /// guards the two caches below. LoadExternal swaps in whole new collections under this lock, so
    /// a reader sees the old set or the new one, never a half-filled one.
    /// </summary>
    private readonly object _xGate = new();
    private Dictionary<long, ExternalPeer> _xPeers = new();
    private HashSet<(long Member, long Peer)> _xPairs = new();

    public static string GroupTitle { get; set; } = "Family";

    /// <summary>
    /// Whether a picked key can open the chat's file — and whether that key is to stay, which
    /// is the only thing worth remembering about it. See EncryptedDb.FindWorkingKey.
    /// </summary>
    public bool TryReady()
    {
        lock (_readyLock)
        {
            if (IsReady) return true;
            var choice = _dbKeys?.Invoke();
            // a zero-length file counts as no file and is set up like a new one.
            var exists = File.Exists(_file) && new FileInfo(_file).Length > 0;
            // an existing encrypted file opens only with a key that works on it. With no key
            // choice, or none that fits, the store stays locked, and Open tries again on its next
            // call.
            if (exists && !EncryptedDb.IsPlainFile(_file))
            {
                _keyHex = choice == null ? null : EncryptedDb.FindWorkingKey(_file, choice, "chat");
                if (_keyHex == null) return false;
                _fileEncrypted = true;
            }
            else if (!exists && choice is { Encrypt: true, AccountKeys: { Count: > 0 } })
            {
                // a new file is created encrypted only when encryption is asked for and an account
                // key exists; the first key is used.
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "chat");
                _fileEncrypted = true;
            }
            else if (choice is { AccountKeys: { Count: > 0 } })
            {
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "chat");
            }
            // InitSchema must use OpenRaw. Open would see IsReady still false and call TryReady
            // again, and this lock is reentrant on the same thread, so it would not stop the
            // recursion.
            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>
    /// At quit, if the account's state differs from this file's: returns the file's new copy, which
    /// has to replace the original before anyone can open the account with the chosen key. (What
    /// else is encrypted does not matter — this file is either the chat or nothing.)
    /// </summary>
    public string SealAtExit(DbKeyChoice choice)
    {
        lock (_readyLock)
        {
            // null means there is nothing to convert: the store is not open, there is no account
            // key, or the file already matches choice.Encrypt.
            if (!IsReady || choice.AccountKeys.Count == 0) return null;
            // plain to encrypted uses the first account key, the same key TryReady uses for a new
            // file.
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null, EncryptedDb.KeyHex(choice.AccountKeys[0], "chat"));
            // encrypted to plain needs the key the file is open with now.
            if (_fileEncrypted && !choice.Encrypt && _keyHex != null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    public ChatStore(string dbFile, Func<DbKeyChoice> dbKeys = null)
    {
        // dbFile must include a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
        _file = dbFile;
        _dbKeys = dbKeys;
        // the constructor can leave the store locked when no key fits. Every call then goes
        // through Open, which throws StoreLockedException until TryReady succeeds.
        TryReady();
    }

    private void InitSchema()
    {
        using var db = OpenRaw();
        Run(db, @"CREATE TABLE IF NOT EXISTS people(
    user_id INTEGER PRIMARY KEY,
    name    TEXT NOT NULL,
    active  INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS messages(
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    convo       TEXT NOT NULL,
    sender_user INTEGER NOT NULL,
    sender_name TEXT NOT NULL,
    kind        TEXT NOT NULL,
    body        TEXT,
    file_name   TEXT,
    file_size   INTEGER,
    file_path   TEXT,
    sent_at     TEXT NOT NULL,
    client_id   TEXT NOT NULL,
    UNIQUE(sender_user, client_id));
CREATE INDEX IF NOT EXISTS idx_messages_convo ON messages(convo, id);
CREATE TABLE IF NOT EXISTS receipts(
    msg_id       INTEGER NOT NULL,
    user_id      INTEGER NOT NULL,
    delivered_at TEXT,
    seen_at      TEXT,
    PRIMARY KEY (msg_id, user_id));
CREATE INDEX IF NOT EXISTS idx_receipts_user ON receipts(user_id, seen_at);
CREATE TABLE IF NOT EXISTS reactions(
    msg_id  INTEGER NOT NULL,
    user_id INTEGER NOT NULL,
    emoji   TEXT NOT NULL,
    PRIMARY KEY (msg_id, user_id));");
        var cols = new HashSet<string>();
        using (var q = db.CreateCommand())
        {
            q.CommandText = "PRAGMA table_info(messages)";
            using var r = q.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
        }
        if (!cols.Contains("reply_to")) Run(db, "ALTER TABLE messages ADD COLUMN reply_to INTEGER");
        if (!cols.Contains("deleted")) Run(db, "ALTER TABLE messages ADD COLUMN deleted INTEGER NOT NULL DEFAULT 0");
        if (!cols.Contains("forwarded")) Run(db, "ALTER TABLE messages ADD COLUMN forwarded INTEGER NOT NULL DEFAULT 0");
        if (!cols.Contains("edited_at")) Run(db, "ALTER TABLE messages ADD COLUMN edited_at TEXT");
        if (!cols.Contains("pinned_at")) Run(db, "ALTER TABLE messages ADD COLUMN pinned_at TEXT");
        if (!cols.Contains("pinned_by")) Run(db, "ALTER TABLE messages ADD COLUMN pinned_by INTEGER");
        // each Init step only creates what is missing. InitExternalSchema also fills the peer
        // caches from the file.
        InitGroupSchema(db);
        InitClearSchema(db);
        InitPinSchema(db);
        InitMarksSchema(db);
        InitProfilesSchema(db);
        InitNotifySchema(db);
        InitExternalSchema(db);
    }

    private SqliteConnection Open()
    {
        if (!IsReady && !TryReady()) throw new StoreLockedException();
        return OpenRaw();
    }

    private SqliteConnection OpenRaw()
    {
        return EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
    }

    private static int Run(SqliteConnection db, string sql, params (string, object)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // a C# null is bound as SQL NULL. Every value in this class reaches SQL through a
        // parameter like this.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    private static object Scalar(SqliteConnection db, string sql, params (string, object)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// UTC round-trip text has a fixed width, so these strings sort as text in time order. The
    /// ORDER BY on joined_at, requested_at and pinned_at depends on that.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    // ---------- people

    public void RememberPeople(IEnumerable<ChatPerson> people)
    {
        // a person listed twice keeps the name from the first entry.
        var list = people.GroupBy(p => p.UserId).Select(g => g.First()).ToList();
        using var db = Open();
        foreach (var p in list)
            Run(db, @"INSERT INTO people(user_id, name, active) VALUES($i, $n, 1)
ON CONFLICT(user_id) DO UPDATE SET name = $n, active = 1",
                ("$i", p.UserId), ("$n", p.Name));
        if (list.Count == 0)
        {
            // Connect handed us nobody — deactivate everyone rather than leaving a stale snapshot
            // marked active when Connect's answer should be authoritative.
            Run(db, "UPDATE people SET active = 0");
            return;
        }
        // the list is not empty here; an empty one would give "NOT IN ()", which SQLite rejects,
        // hence the return above. The ids are numbers, so the text is only digits and commas, e.g.
        // "NOT IN (3,7)".
        Run(db, $"UPDATE people SET active = 0 WHERE user_id NOT IN ({string.Join(",", list.Select(p => p.UserId))})");
    }

    public List<ChatPerson> People()
    {
        var list = new List<ChatPerson>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // inactive people keep their rows, since messages and groups still point at them, but they
        // drop out of every list built from here.
        cmd.CommandText = "SELECT user_id, name FROM people WHERE active = 1 ORDER BY name COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new ChatPerson(r.GetInt64(0), r.GetString(1)));
        return list;
    }

    // ---------- conversations

    public static string DirectId(long a, long b) => $"u{Math.Min(a, b)}-u{Math.Max(a, b)}";

    /// <summary>
    /// because DirectId orders the pair, DirectId(9, 4) and DirectId(4, 9) both give "u4-u9".
    /// </summary>
    [GeneratedRegex(@"^u(\d+)-u(\d+)$")]
    private static partial Regex DirectPattern();

    private static bool TryParseDirect(string convo, out long a, out long b)
    {
        a = b = 0;
        var m = DirectPattern().Match(convo);
        // a < b rejects the reversed spelling and also a chat with oneself.
        return m.Success && long.TryParse(m.Groups[1].Value, out a)
            && long.TryParse(m.Groups[2].Value, out b) && a < b;
    }

    /// <summary>may this person be read or written in this conversation?</summary>
    private bool InConversation(string convo, long user, HashSet<long> active,
        HashSet<long> groups = null)
    {
        // active must hold only active people, and anyone outside it is out of every chat. groups
        // may be passed in precomputed, which saves one query per message.
        if (!active.Contains(user)) return false;
        if (convo == Family) return true;
        if (TryParseGroup(convo, out var group)) return (groups ?? GroupIdsOf(user)).Contains(group);
        if (TryParseDirect(convo, out var a, out var b) && (a == user || b == user))
            // an external peer counts while the two are paired, either way round
            return DirectAllowed(a, b, active);
        return false;
    }

    /// <summary>who is in this conversation — the whole house for the family chat, everyone in the
    /// group for a group, the two of them for a direct chat.</summary>
    public List<long> Participants(string convo)
    {
        var active = People().Select(p => p.UserId).ToHashSet();
        if (convo == Family) return active.ToList();
        if (TryParseGroup(convo, out var group))
            return GroupMembers(group).Select(m => m.UserId).Where(active.Contains).ToList();
        if (TryParseDirect(convo, out var a, out var b) && DirectAllowed(a, b, active))
            return new List<long> { a, b };
        // an unknown or malformed id has no participants, which makes Add, React and Edit refuse
        // it.
        return new List<long>();
    }

    // ---------- messages

    private static ChatMessage ReadMessage(SqliteDataReader r)
    {
        // a deleted message keeps its row, but none of what it carried
        var deleted = r.GetInt64(11) != 0;
        // positions follow MessageColumns. Status, the reply preview, reactions, star and mentions
        // are left empty for Decorate and WithStatus to fill in.
        return new(
            Id: r.GetInt64(0),
            Convo: r.GetString(1),
            SenderUser: r.GetInt64(2),
            SenderName: r.GetString(3),
            Kind: r.GetString(4),
            Body: deleted || r.IsDBNull(5) ? null : r.GetString(5),
            FileName: deleted || r.IsDBNull(6) ? null : r.GetString(6),
            FileSize: deleted || r.IsDBNull(7) ? null : r.GetInt64(7),
            SentAt: r.GetString(8),
            ClientId: r.GetString(9),
            Status: null,
            ReplyTo: r.IsDBNull(10) ? null : r.GetInt64(10),
            ReplyName: null,
            ReplyText: null,
            Deleted: deleted,
            Reactions: null,
            Forwarded: r.GetInt64(12) != 0,
            EditedAt: r.IsDBNull(13) ? null : r.GetString(13),
            PinnedAt: deleted || r.IsDBNull(14) ? null : r.GetString(14),
            PinnedBy: deleted || r.IsDBNull(15) ? null : r.GetInt64(15),
            Starred: false,
            Mentions: null);
    }

    /// <summary>fill in what a bare message row does not carry: who the message it answers was,
    /// how many of each reaction sit under it, and who it mentions.</summary>
    private static ChatMessage Decorate(SqliteConnection db, ChatMessage m, long viewer = 0)
    {
        // a reply whose target row is gone, because it was cleared for good, still shows, as
        // "Deleted message" with no name.
        if (m.ReplyTo is { } target)
        {
            using var q = db.CreateCommand();
            q.CommandText = "SELECT sender_name, kind, body, file_name, deleted FROM messages WHERE id = $id";
            q.Parameters.AddWithValue("$id", target);
            using var r = q.ExecuteReader();
            if (r.Read())
            {
                var deleted = r.GetInt64(4) != 0;
                var text = deleted ? "Deleted message"
                    : r.GetString(1) switch
                    {
                        "image" => "Photo",
                        "video" => "Video",
                        "audio" => "Voice message",
                        "file" => r.IsDBNull(3) ? "File" : r.GetString(3),
                        _ => r.IsDBNull(2) ? "" : r.GetString(2),
                    };
                // e.g. a 150-character body shows as its first 120 characters followed by "…".
                if (text.Length > 120) text = text[..120] + "…";
                m = m with { ReplyName = r.GetString(0), ReplyText = text };
            }
            else m = m with { ReplyName = "", ReplyText = "Deleted message" };
        }
        var reactions = new List<ChatReaction>();
        using (var q = db.CreateCommand())
        {
            // rowid order is the order people first reacted. Changing an emoji updates the row in
            // place, so it keeps its position.
            q.CommandText = "SELECT user_id, emoji FROM reactions WHERE msg_id = $id ORDER BY rowid";
            q.Parameters.AddWithValue("$id", m.Id);
            using var r = q.ExecuteReader();
            while (r.Read()) reactions.Add(new ChatReaction(r.GetInt64(0), r.GetString(1)));
        }
        var mentions = new List<long>();
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT user_id FROM message_mentions WHERE msg_id = $id";
            q.Parameters.AddWithValue("$id", m.Id);
            using var r = q.ExecuteReader();
            while (r.Read()) mentions.Add(r.GetInt64(0));
        }
        // with the default viewer 0, IsStarred returns false without a query.
        return m with
        {
            Reactions = reactions,
            Starred = IsStarred(db, viewer, m.Id),
            Mentions = mentions,
        };
    }

    /// <summary>aggregate, not per person: one tick is "sent", one half of two ticks is
    /// "delivered" and the rest is "seen"</summary>
    private static string StatusOf(SqliteConnection db, long messageId)
    {
        using var q = db.CreateCommand();
        q.CommandText = @"SELECT COUNT(*), COALESCE(SUM(delivered_at IS NOT NULL), 0),
       COALESCE(SUM(seen_at IS NOT NULL), 0) FROM receipts WHERE msg_id = $id";
        q.Parameters.AddWithValue("$id", messageId);
        using var r = q.ExecuteReader();
        r.Read();
        var total = r.GetInt64(0);
        var delivered = r.GetInt64(1);
        var seen = r.GetInt64(2);
        // a message with no receipts at all, because it had no other participants, stays "sent".
        if (total == 0) return "sent";
        // worked: with 3 recipients, 3 delivered and 1 seen gives "delivered", and 2 delivered
        // gives "sent".
        if (seen == total) return "seen";
        if (delivered == total) return "delivered";
        return "sent";
    }

    // lists of messages a viewer reads pass through here: the viewer's own messages get their
    // status, and every message its reply, reactions, star and mentions.
    private List<ChatMessage> WithStatus(List<ChatMessage> messages, long viewer)
    {
        using var db = Open();
        // status is set only on the viewer's own messages; on everyone else's it stays null.
        return messages.Select(m =>
            Decorate(db, m.SenderUser == viewer ? m with { Status = StatusOf(db, m.Id) } : m, viewer))
        .ToList();
    }

    public ChatMessage Get(long id, long viewer)
    {
        using var db = Open();
        using var q = db.CreateCommand();
        q.CommandText = $"SELECT {MessageColumns} FROM messages WHERE id = $id";
        q.Parameters.AddWithValue("$id", id);
        using var r = q.ExecuteReader();
        if (!r.Read()) return null;
        var m = ReadMessage(r);
        // the reader is closed before Decorate and StatusOf run their own commands on this
        // connection.
        r.Close();
        return Decorate(db, m.SenderUser == viewer ? m with { Status = StatusOf(db, id) } : m,
            viewer);
    }

    /// <summary>returns the saved message, and whether it was new (false = a retry of one already
    /// saved) — the caller only announces new ones</summary>
    public (ChatMessage Message, bool New, List<long> Inform)? Add(string convo, long sender,
        string senderName, string kind, string body, string fileName, long? fileSize,
        string filePath, string clientId, long? replyTo = null, bool forwarded = false,
        IEnumerable<(long UserId, string Name)> roster = null)
    {
        var participants = Participants(convo);
        // returns null when the sender is not a participant, the client id is empty or longer than
        // 64, or the group does not let them post.
        if (!participants.Contains(sender) || clientId.Length is 0 or > 64) return null;
        // a group may allow only its admins to post
        if (!CanPost(convo, sender)) return null;
        if (body != null && body.Length > MaxTextLength) body = body[..MaxTextLength];
        var others = participants.Where(u => u != sender).ToList();
        using (var db = Open())
        {
            // one sender and client id is one message, backed by the UNIQUE in the schema. A retry
            // returns the stored copy with New false and inserts nothing.
            var existing = Scalar(db,
                "SELECT id FROM messages WHERE sender_user = $s AND client_id = $c",
                ("$s", sender), ("$c", clientId));
            if (existing != null) return (Get(Convert.ToInt64(existing), sender), false, others);
            // if the reply target does not exist or is in another chat, the message is saved as a
            // plain one.
            if (replyTo is { } target && Convert.ToInt64(Scalar(db,
                    "SELECT COUNT(*) FROM messages WHERE id = $id AND convo = $c",
                    ("$id", target), ("$c", convo))) == 0)
                replyTo = null;

            Run(db, @"INSERT INTO messages(convo, sender_user, sender_name, kind, body, file_name,
                                    file_size, file_path, sent_at, client_id, reply_to, forwarded)
VALUES($convo, $s, $n, $k, $b, $fn, $fs, $fp, $at, $c, $re, $fw)",
                ("$convo", convo), ("$s", sender), ("$n", senderName), ("$k", kind),
                ("$b", body), ("$fn", fileName), ("$fs", fileSize), ("$fp", filePath),
                ("$at", Now()), ("$c", clientId), ("$re", replyTo), ("$fw", forwarded ? 1 : 0));
            var id = Convert.ToInt64(Scalar(db, "SELECT last_insert_rowid()"));
            // one receipt goes to each other participant at the time of sending. Someone who joins
            // later has no receipt, so the message never counts as unread for them.
            foreach (var u in others)
                Run(db, "INSERT INTO receipts(msg_id, user_id) VALUES($m, $u)", ("$m", id), ("$u", u));
            // mentions are worked out only when a roster is given.
            if (body != null && roster != null) SetMentions(id, ComputeMentions(body, roster));
            return (Get(id, sender), true, others);
        }
    }

    /// <summary>newest first page, for the thread view</summary>
    public List<ChatMessage> Messages(string convo, long viewer, long? before, int limit)
    {
        var list = new List<ChatMessage>();
        using (var db = Open())
        using (var q = db.CreateCommand())
        {
            // before is exclusive, and null means starting from the newest. Rows at or below the
            // viewer's clear mark are left out. Rows are read newest first so LIMIT keeps the
            // newest, then reversed below to oldest first.
            q.CommandText = $@"SELECT {MessageColumns} FROM messages WHERE convo = $c
AND ($b IS NULL OR id < $b)
AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = $c), 0)
ORDER BY id DESC LIMIT $n";
            q.Parameters.AddWithValue("$c", convo);
            q.Parameters.AddWithValue("$v", viewer);
            q.Parameters.AddWithValue("$b", (object)before ?? DBNull.Value);
            // limit is held to 1..200, so 500 becomes 200 and 0 becomes 1.
            q.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
            using var r = q.ExecuteReader();
            while (r.Read()) list.Add(ReadMessage(r));
        }
        list.Reverse();
        return WithStatus(list, viewer);
    }

    /// <summary>all messages after a point, for the poll: everything new across every chat the
    /// viewer is in, oldest first so the client renders in order</summary>
    public List<ChatMessage> MessagesAfter(long viewer, long afterId, int limit = 1000)
    {
        var active = People().Select(p => p.UserId).ToHashSet();
        var groups = GroupIdsOf(viewer);
        var list = new List<ChatMessage>();
        using (var db = Open())
        using (var q = db.CreateCommand())
        {
            // rows from chats the viewer is not in are skipped below, so read more than the limit
            q.CommandText = $@"SELECT {MessageColumns} FROM messages WHERE id > $a
AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = messages.convo), 0)
ORDER BY id LIMIT $n";
            q.Parameters.AddWithValue("$a", afterId);
            q.Parameters.AddWithValue("$v", viewer);
            // the read stops at three times the limit, so a page can come back short while later
            // visible messages still exist.
            q.Parameters.AddWithValue("$n", limit * 3);
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                var m = ReadMessage(r);
                if (InConversation(m.Convo, viewer, active, groups)) list.Add(m);
                if (list.Count >= limit) break;
            }
        }
        return WithStatus(list, viewer);
    }

    /// <summary>every conversation the viewer is in, newest activity first; the family chat is
    /// always there (empty until someone sends), and there is no direct chat with yourself</summary>
    public List<ChatConversation> Conversations(long viewer, string show = null)
    {
        var people = People();
        // someone who is not among the active people gets no chats at all.
        if (people.All(p => p.UserId != viewer)) return new List<ChatConversation>();

        var chats = new List<ChatConversation>();
        // every other active person gets a direct chat entry, even with no messages yet.
        foreach (var p in people.Where(p => p.UserId != viewer))
        {
            var convo = DirectId(viewer, p.UserId);
            chats.Add(new ChatConversation(convo, "direct", p.Name, p.UserId,
                LastMessage(convo, viewer), UnreadIn(convo, viewer)));
        }
        // every external peer this person is paired with has a direct chat too
        foreach (var p in ExternalPeersOf(viewer))
        {
            var convo = DirectId(viewer, p.UserId);
            chats.Add(new ChatConversation(convo, "direct", p.Name, p.UserId,
                LastMessage(convo, viewer), UnreadIn(convo, viewer)));
        }
        // the family chat appears only once there are two active people.
        if (people.Count >= 2)
            chats.Add(new ChatConversation(Family, "group", GroupTitle, null,
                LastMessage(Family, viewer), UnreadIn(Family, viewer)));
        foreach (var g in GroupsOf(viewer))
            chats.Add(new ChatConversation(GroupConvo(g.Id), "group", g.Name, null,
                LastMessage(GroupConvo(g.Id), viewer), UnreadIn(GroupConvo(g.Id), viewer)));

        // an empty direct chat the viewer has hidden stays out of the list, unless it is the one
        // being opened
        chats.RemoveAll(c => c.Last == null && c.Id != show && c.Type == "direct" && IsHiddenFor(viewer, c.Id));

        var pins = PinsOf(viewer);
        chats = chats.Select(c => pins.ContainsKey(c.Id) ? c with { Pinned = true } : c).ToList();
        // pinned chats come first, newest pin first by ticks. The rest follow by newest message
        // id, then by title. pins[c.Id] is read only for pinned chats, so the lookup cannot miss.
        return chats.OrderBy(c => c.Pinned ? 0 : 1).ThenByDescending(c => c.Pinned ? pins[c.Id] : 0)
            .ThenByDescending(c => c.Last?.Id ?? 0).ThenBy(c => c.Title,
                StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>the newest message of a chat that the viewer has not cleared</summary>
    private ChatMessage LastMessage(string convo, long viewer)
    {
        using var db = Open();
        using (var q = db.CreateCommand())
        {
            // this uses the same clear mark as Messages, so the preview never shows a message the
            // viewer cleared.
            q.CommandText = $@"SELECT {MessageColumns} FROM messages WHERE convo = $c
                       AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = $c), 0)
                       ORDER BY id DESC LIMIT 1";
            q.Parameters.AddWithValue("$c", convo);
            q.Parameters.AddWithValue("$v", viewer);
            using var r = q.ExecuteReader();
            if (!r.Read()) return null;
            var m = ReadMessage(r);
            r.Close();
            return Decorate(db, m.SenderUser == viewer ? m with { Status = StatusOf(db, m.Id) } : m, viewer);
        }
    }

    public int UnreadIn(string convo, long viewer)
    {
        using var db = Open();
        // unread means the viewer has a receipt with no seen time. Senders have no receipt on
        // their own messages, so those never count, and neither do deleted or cleared ones.
        return Convert.ToInt32(Scalar(db,
            @"SELECT COUNT(*) FROM receipts r JOIN messages m ON m.id = r.msg_id
WHERE r.user_id = $u AND r.seen_at IS NULL AND m.convo = $c AND m.deleted = 0
  AND m.id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $u AND c.convo = $c), 0)",
            ("$u", viewer), ("$c", convo)));
    }

    /// <summary>unread messages across everything the viewer is in — drives the icon badge</summary>
    public int UnreadTotal(long viewer)
    {
        using var db = Open();
        return Convert.ToInt32(Scalar(db,
            @"SELECT COUNT(*) FROM receipts r JOIN messages m ON m.id = r.msg_id
WHERE r.user_id = $u AND r.seen_at IS NULL AND m.deleted = 0
  AND m.id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $u AND c.convo = m.convo), 0)",
            ("$u", viewer)));
    }

    /// <summary>the viewer got these messages onto their device, but has not looked — one tick</summary>
    public List<ChatDelivery> MarkDelivered(long viewer, IEnumerable<long> messageIds)
    {
        var changed = new List<ChatDelivery>();
        using var db = Open();
        foreach (var id in messageIds)
        {
            // only the first delivery is stamped. A repeat report changes no row and adds nothing
            // to the result, so it raises no new events. Ids without a receipt for this viewer are
            // ignored.
            if (Run(db, @"UPDATE receipts SET delivered_at = $t WHERE msg_id = $m AND user_id = $u
AND delivered_at IS NULL", ("$t", Now()), ("$m", id), ("$u", viewer)) != 0)
                changed.Add(DeliveryOf(db, id));
        }
        return changed;
    }

    /// <summary>the viewer opened this chat and everything in it up to upTo is read</summary>
    public List<ChatDelivery> MarkSeen(long viewer, string convo, long upTo)
    {
        var ids = new List<long>();
        using var db = Open();
        using (var q = db.CreateCommand())
        {
            // upTo is inclusive.
            q.CommandText = @"SELECT r.msg_id FROM receipts r JOIN messages m ON m.id = r.msg_id
WHERE r.user_id = $u AND r.seen_at IS NULL AND m.convo = $c AND m.id <= $up";
            q.Parameters.AddWithValue("$u", viewer);
            q.Parameters.AddWithValue("$c", convo);
            q.Parameters.AddWithValue("$up", upTo);
            using var r = q.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        var changed = new List<ChatDelivery>();
        foreach (var id in ids)
        {
            // seen also fills delivered_at when it was never set, so a seen receipt is always a
            // delivered one too.
            Run(db, @"UPDATE receipts SET seen_at = $t, delivered_at = COALESCE(delivered_at, $t)
WHERE msg_id = $m AND user_id = $u", ("$t", Now()), ("$m", id), ("$u", viewer));
            changed.Add(DeliveryOf(db, id));
        }
        return changed;
    }

    /// <summary>
    /// called only for ids whose receipt was just updated, so the message row is expected to exist.
    /// </summary>
    private static ChatDelivery DeliveryOf(SqliteConnection db, long id)
    {
        using var q = db.CreateCommand();
        q.CommandText = "SELECT convo, sender_user FROM messages WHERE id = $id";
        q.Parameters.AddWithValue("$id", id);
        using var r = q.ExecuteReader();
        r.Read();
        var convo = r.GetString(0);
        var sender = r.GetInt64(1);
        r.Close();
        return new ChatDelivery(id, convo, sender, StatusOf(db, id));
    }

    /// <summary>
    /// Removes the text, the file and the reactions — the row stays, so the conversation keeps
    /// its shape. Only the sender may do this.
    /// </summary>
    public (string Convo, List<long> Participants, string FilePath)? Delete(long id, long viewer)
    {
        using var db = Open();
        string convo, filePath;
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT convo, sender_user, file_path, deleted FROM messages WHERE id = $id";
            q.Parameters.AddWithValue("$id", id);
            using var r = q.ExecuteReader();
            // returns null when the message is missing, not the viewer's, or already deleted, so a
            // second delete does nothing.
            if (!r.Read() || r.GetInt64(1) != viewer || r.GetInt64(3) != 0) return null;
            convo = r.GetString(0);
            filePath = r.IsDBNull(2) ? null : r.GetString(2);
        }
        // kind, sender, sent_at and client_id stay. Reply previews then show "Deleted message",
        // and a retried send with the same client id still finds the row.
        Run(db, @"UPDATE messages SET deleted = 1, body = NULL, file_name = NULL, file_size = NULL,
                           file_path = NULL, pinned_at = NULL, pinned_by = NULL, edited_at = NULL WHERE id = $id", ("$id", id));
        Run(db, "DELETE FROM reactions WHERE msg_id = $id", ("$id", id));
        Run(db, "DELETE FROM stars WHERE msg_id = $id", ("$id", id));
        // the file path read before the update is returned, so the caller can remove the file.
        return (convo, Participants(convo), filePath);
    }

    /// <summary>null emoji removes it. One reaction per person per message: reacting again changes
    /// which emoji, it never stacks.</summary>
    public (string Convo, List<long> Participants, List<ChatReaction> Reactions)? React(
        long id, long viewer, string emoji)
    {
        using var db = Open();
        var convo = Scalar(db, "SELECT convo FROM messages WHERE id = $id AND deleted = 0",
            ("$id", id)) as string;
        if (convo == null) return null;
        var people = Participants(convo);
        if (!people.Contains(viewer)) return null;
        // a null, empty or blank emoji removes the viewer's reaction.
        if (string.IsNullOrWhiteSpace(emoji))
            Run(db, "DELETE FROM reactions WHERE msg_id = $m AND user_id = $u", ("$m", id), ("$u", viewer));
        else
        {
            emoji = emoji.Trim();
            // the limit is 16 UTF-16 units after trimming, and each unit of a multi-part emoji
            // counts.
            if (emoji.Length > 16) return null;
            Run(db, @"INSERT INTO reactions(msg_id, user_id, emoji) VALUES($m, $u, $e)
ON CONFLICT(msg_id, user_id) DO UPDATE SET emoji = $e", ("$m", id), ("$u", viewer), ("$e", emoji));
        }
        // a placeholder message, used only to reuse Decorate's reaction query. ReplyTo null skips
        // the reply lookup and viewer 0 skips the star lookup.
        var reactions = Decorate(db, new ChatMessage(id, convo, 0, "", "text", null, null, null,
            "", "", null, null, null, null, false, null, false, null, null, null, false, null)).Reactions ?? new();
        return (convo, people, reactions);
    }

    /// <summary>messages across the viewer's chats whose words mention the query</summary>
    public List<ChatMessage> Search(long viewer, string query, string convo, int limit = 50)
    {
        query = query.Trim();
        if (query.Length == 0) return new();
        var active = People().Select(p => p.UserId).ToHashSet();
        var groups = GroupIdsOf(viewer);
        // "!" is the LIKE escape and is doubled first; doubling it later would double the escapes
        // just added. Worked: "50%_a" becomes "%50!%!_a%".
        var pattern = "%" + query.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";
        var list = new List<ChatMessage>();
        using (var db = Open())
        using (var q = db.CreateCommand())
        {
            q.CommandText = $@"SELECT {MessageColumns} FROM messages WHERE deleted = 0
AND ($c IS NULL OR convo = $c)
AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = messages.convo), 0)
AND (body LIKE $q ESCAPE '!' OR file_name LIKE $q ESCAPE '!') ORDER BY id DESC LIMIT $n";
            q.Parameters.AddWithValue("$c", (object)convo ?? DBNull.Value);
            q.Parameters.AddWithValue("$v", viewer);
            q.Parameters.AddWithValue("$q", pattern);
            // four times the limit is read, because chats the viewer is not in are skipped
            // afterwards.
            q.Parameters.AddWithValue("$n", limit * 4);
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                var m = ReadMessage(r);
                if (InConversation(m.Convo, viewer, active, groups)) list.Add(m);
                if (list.Count >= limit) break;
            }
        }
        return WithStatus(list, viewer);
    }

    /// <summary>per-recipient detail under a message — aggregate status hides who is actually
    /// behind. Only the sender sees this.</summary>
    public List<ChatReceipt> Receipts(long id, long viewer)
    {
        using var db = Open();
        // returns null, not an empty list, when the message is missing or is not the viewer's.
        if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM messages WHERE id = $id AND sender_user = $u",
                ("$id", id), ("$u", viewer))) == 0) return null;
        var list = new List<ChatReceipt>();
        using var q = db.CreateCommand();
        // the LEFT JOIN keeps receipts of people who are not in the people table, such as an
        // external peer, with an empty name.
        q.CommandText = @"SELECT r.user_id, COALESCE(p.name, ''), r.delivered_at, r.seen_at
FROM receipts r LEFT JOIN people p ON p.user_id = r.user_id WHERE r.msg_id = $id
ORDER BY p.name COLLATE NOCASE";
        q.Parameters.AddWithValue("$id", id);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(new ChatReceipt(r.GetInt64(0), r.GetString(1),
            r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
        return list;
    }

    /// <summary>every message of this sender that carries a file, and where that file lives</summary>
    public List<(long Id, string FilePath)> AttachmentsOfSender(long sender)
    {
        var list = new List<(long Id, string FilePath)>();
        using var db = Open();
        using var q = db.CreateCommand();
        // deleting a message clears its file_path, so deleted messages are not listed. There is no
        // viewer check here.
        q.CommandText = "SELECT id, file_path FROM messages WHERE sender_user = $u AND file_path IS NOT NULL";
        q.Parameters.AddWithValue("$u", sender);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1)));
        return list;
    }

    /// <summary>the file behind one message, if the viewer may see that message</summary>
    public (string FilePath, string FileName)? Attachment(long messageId, long viewer)
    {
        string convo, path, name;
        using (var db = Open())
        using (var q = db.CreateCommand())
        {
            q.CommandText = @"SELECT convo, file_path, file_name FROM messages
WHERE id = $id AND file_path IS NOT NULL AND deleted = 0";
            q.Parameters.AddWithValue("$id", messageId);
            using var r = q.ExecuteReader();
            if (!r.Read()) return null;
            convo = r.GetString(0);
            path = r.GetString(1);
            // when no file name is stored, the last part of the path is offered instead.
            name = r.IsDBNull(2) ? Path.GetFileName(path) : r.GetString(2);
        }
        var active = People().Select(p => p.UserId).ToHashSet();
        // membership is checked against the active people as they are now.
        return InConversation(convo, viewer, active) ? (path, name) : null;
    }
}
