/*
 * Caches external peers and which local members are paired with them, both in tables and in an
 * in-memory dictionary and set guarded by _xGate. SetExternalPeers rewrites the tables and
 * LoadExternal rebuilds the memory copy. IsExternal, MayWrite, ExternalPeersOf and DirectAllowed
 * read only that memory copy. AddIncoming stores a message arriving from a peer for one member.
 * The xout table queues outgoing message ids with a try counter: QueueOut adds, TriedOut counts,
 * DoneOut removes and PendingOut reads. The xstate table holds the mailbox cursor.
 */
using Microsoft.Data.Sqlite;

namespace TalneNia.Engine;

public sealed partial class ChatStore
{
    /// <summary>
    /// Called from InitSchema; it fills the in-memory peer cache straight after creating the
    /// tables, so the cache matches the file from the moment the store is ready.
    /// </summary>
    void InitExternalSchema(SqliteConnection db)
    {
        // everything the peer card says and who it speaks as, cached for the same reason the
        // people table is: the chat keeps working when Connect is not there to ask.
        Run(db, @"CREATE TABLE IF NOT EXISTS xpeers(user_id INTEGER PRIMARY KEY, name TEXT NOT NULL,
                     host_key TEXT NOT NULL, host_device INTEGER NOT NULL);
                  CREATE TABLE IF NOT EXISTS xpairs(member INTEGER NOT NULL, peer INTEGER NOT NULL,
                     PRIMARY KEY (member, peer));
                  CREATE TABLE IF NOT EXISTS xout(msg_id INTEGER PRIMARY KEY, to_user INTEGER NOT NULL,
                     tries INTEGER NOT NULL DEFAULT 0);
                  CREATE TABLE IF NOT EXISTS xstate(k TEXT PRIMARY KEY, v TEXT NOT NULL);");
        LoadExternal(db);
    }

    void LoadExternal(SqliteConnection db)
    {
        // New collections are built off to the side and only swapped in at the end, so a reader
        // never sees a half-filled cache.
        var peers = new Dictionary<long, ExternalPeer>();
        var pairs = new HashSet<(long Member, long Peer)>();
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT user_id, name, host_key, host_device FROM xpeers";
            using var r = q.ExecuteReader();
            while (r.Read()) peers[r.GetInt64(0)] = new ExternalPeer(r.GetInt64(0), r.GetString(1),
                r.GetString(2), r.GetInt64(3));
        }
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT member, peer FROM xpairs";
            using var r = q.ExecuteReader();
            while (r.Read()) pairs.Add((r.GetInt64(0), r.GetInt64(1)));
        }
        // Both references are replaced under the same lock, so peers and pairs always come from
        // the same load.
        lock (_xGate) { _xPeers = peers; _xPairs = pairs; }
    }

    /// <summary>replaces the external-peer picture wholesale: Connect's directory is only ever
    /// returned in full, and a person who stopped sharing with us must stop being one of ours.</summary>
    public void SetExternalPeers(IEnumerable<(long Member, ExternalPeer Peer)> list)
    {
        // The input is read once up front, before the tables are emptied.
        var all = list.ToList();
        using var db = Open();
        // Both tables are emptied first, so a peer or pairing absent from the new list is gone
        // afterwards.
        Run(db, "DELETE FROM xpeers");
        Run(db, "DELETE FROM xpairs");
        foreach (var (member, p) in all)
        {
            // One peer may be listed once for each member it is paired with; the upsert keeps a
            // single card, with the values from its last listing.
            Run(db, @"INSERT INTO xpeers(user_id, name, host_key, host_device) VALUES($u, $n, $k, $d)
ON CONFLICT(user_id) DO UPDATE SET name = $n, host_key = $k, host_device = $d",
                ("$u", p.UserId), ("$n", p.Name), ("$k", p.HostKey), ("$d", p.HostDevice));
            // A repeated (member, peer) entry is ignored rather than failing the primary key.
            Run(db, "INSERT OR IGNORE INTO xpairs(member, peer) VALUES($m, $p)", ("$m", member), ("$p", p.UserId));
        }
        // The memory cache is rebuilt from the rewritten tables.
        LoadExternal(db);
    }

    public bool IsExternal(long user) { lock (_xGate) return _xPeers.ContainsKey(user); }

    public ExternalPeer ExternalPeerOf(long user) { lock (_xGate) return _xPeers.GetValueOrDefault(user); }

    /// <summary>
    /// Pairs are directional: (member, peer) is looked up as given, and the reverse order is not
    /// tried.
    /// </summary>
    public bool MayWrite(long member, long peer) { lock (_xGate) return _xPairs.Contains((member, peer)); }

    /// <summary>
    /// Each pair's peer card was written in the same SetExternalPeers loop as the pair, so the
    /// dictionary lookup has an entry for it.
    /// </summary>
    List<ExternalPeer> ExternalPeersOf(long member)
    {
        lock (_xGate)
            return _xPairs.Where(p => p.Member == member).Select(p => _xPeers[p.Peer]).ToList();
    }

    /// <summary>two active people, always. one active person and one external peer, when that
    /// person is paired with the peer.</summary>
    bool DirectAllowed(long a, long b, HashSet<long> active)
    {
        // Two active people pass without the lock. Otherwise the active side must be the member of
        // a stored pair: with a=3 active, b=9 external and pair (3,9) stored, the first branch
        // holds.
        if (active.Contains(a) && active.Contains(b)) return true;
        lock (_xGate)
            return (active.Contains(a) && _xPairs.Contains((a, b)))
                || (active.Contains(b) && _xPairs.Contains((b, a)));
    }

    /// <summary>returns the local message, or null when it was already there (the same sender and
    /// client id arriving twice)</summary>
    public (ChatMessage Message, List<long> Inform)? AddIncoming(long from, string fromName,
        long member, string clientId, string text, DateTime sentAt)
    {
        // DirectId orders the two ids, so the message lands in the same direct chat whichever side
        // sent it.
        var convo = DirectId(from, member);
        using var db = Open();
        // A second arrival with the same sender and client id is reported as a duplicate instead
        // of hitting the UNIQUE(sender_user, client_id) constraint.
        if (Scalar(db, "SELECT id FROM messages WHERE sender_user = $s AND client_id = $c",
            ("$s", from), ("$c", clientId)) != null) return null;
        // Text is clipped to the same limit as local messages.
        if (text.Length > MaxTextLength) text = text[..MaxTextLength];
        Run(db, @"INSERT INTO messages(convo, sender_user, sender_name, kind, body, sent_at, client_id)
VALUES($convo, $s, $n, 'text', $b, $at, $c)",
            ("$convo", convo), ("$s", from), ("$n", fromName), ("$b", text),
            ("$at", sentAt.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
            ("$c", clientId));
        // last_insert_rowid is per connection, so it returns the row just inserted on this db.
        var id = Convert.ToInt64(Scalar(db, "SELECT last_insert_rowid()"));
        // the local member gets a receipt, so the message counts as unread for them
        Run(db, "INSERT INTO receipts(msg_id, user_id) VALUES($m, $u)", ("$m", id), ("$u", member));
        // The message is read back with the member as viewer; the member is not the sender, so no
        // send status is added.
        var m = Get(id, member);
        return (m, new List<long> { member });
    }

    public void QueueOut(long messageId, long toUser)
    {
        using var db = Open();
        // A message already in the queue keeps its row and its try count.
        Run(db, "INSERT OR IGNORE INTO xout(msg_id, to_user) VALUES($m, $u)",
            ("$m", messageId), ("$u", toUser));
    }

    public void DoneOut(long messageId)
    {
        using var db = Open();
        Run(db, "DELETE FROM xout WHERE msg_id = $m", ("$m", messageId));
    }

    public void TriedOut(long messageId)
    {
        using var db = Open();
        // The counter only grows; the row leaves the queue only through DoneOut.
        Run(db, "UPDATE xout SET tries = tries + 1 WHERE msg_id = $m", ("$m", messageId));
    }

    public List<(ChatMessage Message, long To, int Tries)> PendingOut()
    {
        var pending = new List<(long id, long to, int tries)>();
        using var db = Open();
        using (var q = db.CreateCommand())
        {
            // At most the 50 oldest queued messages are returned, oldest first by message id.
            q.CommandText = "SELECT msg_id, to_user, tries FROM xout ORDER BY msg_id LIMIT 50";
            using var r = q.ExecuteReader();
            while (r.Read()) pending.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt32(2)));
        }
        var list = new List<(ChatMessage, long, int)>();
        foreach (var (id, to, tries) in pending)
        {
            using var q = db.CreateCommand();
            q.CommandText = @"SELECT id, convo, sender_user, sender_name, kind, body, file_name, file_size,
                    sent_at, client_id, reply_to, deleted, forwarded, edited_at, pinned_at, pinned_by FROM messages WHERE id = $id";
            q.Parameters.AddWithValue("$id", id);
            using var r = q.ExecuteReader();
            // A queued id whose message row no longer exists is left out of the returned list.
            if (r.Read()) list.Add((ReadMessage(r), to, tries));
        }
        return list;
    }

    public long MailboxCursor()
    {
        using var db = Open();
        // The cursor is stored as text and reads as 0 when it has never been set.
        return Convert.ToInt64(Scalar(db, "SELECT COALESCE((SELECT v FROM xstate WHERE k = 'after'), '0')"));
    }

    public void SetMailboxCursor(long after)
    {
        using var db = Open();
        // Upsert on the single 'after' key, so there is only ever one cursor row.
        Run(db, "INSERT INTO xstate(k, v) VALUES('after', $v) ON CONFLICT(k) DO UPDATE SET v = $v",
            ("$v", after.ToString()));
    }
}
