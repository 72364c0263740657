using TalneNia.Engine;
using Microsoft.Data.Sqlite;

namespace TalneNia.Host.Drive;

/// <summary>
/// One node in the tree - a folder or a file.
/// </summary>
public sealed record DriveNode(
    long Id,
    long ParentId,
    string Name,
    bool IsDir,
    long Size,
    string Sha256,
    long Version,
    string Mtime,
    long ModifiedBy,
    bool Deleted,
    long Seq);

/// <summary>One prior version of a file's contents.</summary>
public sealed record FileVersion(long NodeId, long Version, long Size, string Sha256, string Mtime, long ModifiedBy, string StoredAt);

/// <summary>A change the caller broke a rule about - carries the HTTP status it should surface as.</summary>
public sealed class DriveException(string message, int status = 400, string? code = null) : Exception(message)
{
    /// <summary>
    /// Status defaults to 400 when the thrower passes none. Code is an optional extra tag alongside
    /// it and may be null.
    /// </summary>
    public int Status { get; } = status;
    public string? Code { get; } = code;
}

/// <summary>One entry of the change feed. Denied when the viewer may not see the node.</summary>
public sealed record DriveChange(DriveNode Node, DriveRole Role, bool Denied);

/// <summary>
/// The shared drive: the tree of folders and files in SQLite, each file's contents a blob named
/// by its hash under the blob folder, encrypted at rest like the chat's files.
///
/// Every change takes the next number of one global sequence and stamps it on each node it
/// touched, so the change feed is "the nodes stamped after N", one entry per node. A delete stamps
/// the whole subtree it moves to the bin; a change of access or place stamps the subtree below,
/// since who may see those nodes has changed.
///
/// Access: roles None &lt; Viewer &lt; Editor &lt; Manager, granted on a node (user 0 is everyone, node
/// 0 the root) and inherited down the tree; the highest grant on the way up counts. The company's
/// owner and admins are managers everywhere. A group's space is a top-level folder whose grants
/// GroupService keeps equal to the group's members; its name follows the group's.
/// </summary>
public sealed class DriveIndex
{
    private const string Columns =
        "id, parent_id, name, is_dir, size, sha256, version, mtime, modified_by, deleted, seq";

    private readonly string _file;
    private readonly string? _keyHex;
    private readonly string _blobs;
    private readonly EncryptionManager _keys;
    private readonly Roster _roster;
    /// <summary>One change at a time, so a stamp is never taken twice.</summary>
    private readonly object _gate = new();

    public DriveIndex(string dbFile, string blobFolder, EncryptionManager keys, Roster roster)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbFile))!);
        _file = dbFile;
        _blobs = blobFolder;
        _keys = keys;
        _roster = roster;
        // As the chat's file: an encrypted file opens with the key that fits it, a new one is
        // created encrypted, and a plain one stays plain.
        var choice = keys.DbKeys();
        if (File.Exists(dbFile) && new FileInfo(dbFile).Length > 0)
        {
            if (!EncryptedDb.IsPlainFile(dbFile))
                _keyHex = EncryptedDb.FindWorkingKey(dbFile, choice, "drive") ?? throw new StoreLockedException();
        }
        else if (choice is { Encrypt: true, AccountKeys.Count: > 0 })
            _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "drive");

        using var db = Open();
        // binned_with is the node whose delete took this one to the bin, so a restore brings back
        // exactly what went with it. space marks a group's folder.
        Run(db, @"CREATE TABLE IF NOT EXISTS nodes(
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    parent_id   INTEGER NOT NULL,
    name        TEXT NOT NULL COLLATE NOCASE,
    is_dir      INTEGER NOT NULL,
    size        INTEGER NOT NULL DEFAULT 0,
    sha256      TEXT NOT NULL DEFAULT '',
    version     INTEGER NOT NULL DEFAULT 0,
    mtime       TEXT NOT NULL,
    modified_by INTEGER NOT NULL,
    deleted     INTEGER NOT NULL DEFAULT 0,
    binned_with INTEGER NOT NULL DEFAULT 0,
    space       INTEGER NOT NULL DEFAULT 0,
    seq         INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS idx_nodes_name ON nodes(parent_id, name) WHERE deleted = 0;
CREATE INDEX IF NOT EXISTS idx_nodes_seq ON nodes(seq);
CREATE TABLE IF NOT EXISTS versions(
    node_id     INTEGER NOT NULL,
    version     INTEGER NOT NULL,
    size        INTEGER NOT NULL,
    sha256      TEXT NOT NULL,
    mtime       TEXT NOT NULL,
    modified_by INTEGER NOT NULL,
    stored_at   TEXT NOT NULL,
    PRIMARY KEY (node_id, version));
CREATE TABLE IF NOT EXISTS acl(
    node_id INTEGER NOT NULL,
    user_id INTEGER NOT NULL,
    role    INTEGER NOT NULL,
    PRIMARY KEY (node_id, user_id));");
    }

    // ---- plumbing ------------------------------------------------------------

    private SqliteConnection Open() => EncryptedDb.OpenFile(_file, _keyHex);

    private static int Run(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    private static long Long(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    private static List<DriveNode> Nodes(SqliteConnection db, string where, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM nodes WHERE {where}";
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<DriveNode>();
        while (r.Read())
            list.Add(new DriveNode(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3) != 0,
                r.GetInt64(4), r.GetString(5), r.GetInt64(6), r.GetString(7), r.GetInt64(8),
                r.GetInt64(9) != 0, r.GetInt64(10)));
        return list;
    }

    private static DriveNode? Node(SqliteConnection db, long id) =>
        Nodes(db, "id = $id", ("$id", id)).FirstOrDefault();

    private static string Now() =>
        DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    private static long Seq(SqliteConnection db) => Long(db, "SELECT COALESCE(MAX(seq), 0) FROM nodes");

    /// <summary>Gives the node the next number of the sequence and returns it.</summary>
    private static long Stamp(SqliteConnection db, long id)
    {
        var seq = Seq(db) + 1;
        Run(db, "UPDATE nodes SET seq = $s WHERE id = $id", ("$s", seq), ("$id", id));
        return seq;
    }

    /// <summary>The node and everything under it (for the root, every node); live ones only if asked.</summary>
    private static List<long> Subtree(SqliteConnection db, long id, bool liveOnly)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"WITH RECURSIVE t(id) AS (SELECT $id UNION
SELECT n.id FROM nodes n JOIN t ON n.parent_id = t.id WHERE n.deleted = 0 OR $all)
SELECT id FROM t WHERE id != 0";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$all", liveOnly ? 0 : 1);
        using var r = cmd.ExecuteReader();
        var ids = new List<long>();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Stamps every node under this one, in one transaction; returns the last stamp.</summary>
    private static long StampTree(SqliteConnection db, long id)
    {
        Run(db, "BEGIN");
        foreach (var n in Subtree(db, id, liveOnly: false)) Stamp(db, n);
        Run(db, "COMMIT");
        return Seq(db);
    }

    /// <summary>The highest grant for this user or everyone on the node and its ancestors.</summary>
    private DriveRole Role(SqliteConnection db, long me, long id)
    {
        if (Roster.IsAdmin(_roster.Get(me))) return DriveRole.Manager;
        return (DriveRole)Long(db, @"WITH RECURSIVE up(id) AS (SELECT $id UNION
SELECT n.parent_id FROM nodes n JOIN up ON n.id = up.id)
SELECT COALESCE(MAX(a.role), 0) FROM acl a JOIN up ON a.node_id = up.id WHERE a.user_id IN (0, $u)",
            ("$id", id), ("$u", me));
    }

    /// <summary>
    /// The live node (null for the root) if the user holds at least this role on it. A node they
    /// may not see is not found; one they see but may not change is forbidden.
    /// </summary>
    private DriveNode? Need(SqliteConnection db, long me, long id, DriveRole least, bool folder = false)
    {
        var node = id == 0 ? null : Node(db, id);
        if (id != 0 && (node is null || node.Deleted)) throw new DriveException("Not found.", 404);
        var role = Role(db, me, id);
        if (id != 0 && role == DriveRole.None) throw new DriveException("Not found.", 404);
        if (role < least) throw new DriveException("You may not change this.", 403);
        if (folder && node is { IsDir: false }) throw new DriveException("Not a folder.", 400);
        return node;
    }

    /// <summary>As Need, for a node that must not be the root.</summary>
    private DriveNode Item(SqliteConnection db, long me, long id, DriveRole least) =>
        Need(db, me, id, least) ?? throw new DriveException("Not found.", 404);

    private static void NotSpace(SqliteConnection db, long id)
    {
        if (Long(db, "SELECT space FROM nodes WHERE id = $id", ("$id", id)) != 0)
            throw new DriveException("A group's folder goes with its group.", 403);
    }

    /// <summary>
    /// Characters Windows refuses in a name are removed rather than refused, as the chat does
    /// with its file names; what is left must still be a name.
    /// </summary>
    private static string CleanName(string name)
    {
        var n = new string(name.Where(c => c >= ' ' && !"\"<>|:*?\\/".Contains(c)).ToArray()).Trim();
        if (n is "" or "." or "..") throw new DriveException("That name cannot be used.", 400);
        return n;
    }

    private static bool Taken(SqliteConnection db, long parent, string name, long except = 0) =>
        Long(db, "SELECT COUNT(*) FROM nodes WHERE parent_id = $p AND name = $n AND deleted = 0 AND id != $x",
            ("$p", parent), ("$n", name), ("$x", except)) > 0;

    /// <summary>
    /// A free name beside the taken one: "a (2).txt", "a (3).txt", or with a tag
    /// "a (conflict).txt", "a (conflict 2).txt". A folder's name has no extension.
    /// </summary>
    private static string FreeName(SqliteConnection db, long parent, string name, bool isDir, string? tag = null)
    {
        var stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
        var ext = isDir ? "" : Path.GetExtension(name);
        var n = tag is null ? name : $"{stem} ({tag}){ext}";
        for (int i = 2; Taken(db, parent, n); i++)
            n = tag is null ? $"{stem} ({i}){ext}" : $"{stem} ({tag} {i}){ext}";
        return n;
    }

    private static DriveNode Insert(SqliteConnection db, long parent, string name, bool isDir, long size,
                                    string sha256, string mtime, long by, bool space = false)
    {
        var id = Long(db, @"INSERT INTO nodes(parent_id, name, is_dir, size, sha256, version, mtime, modified_by, space, seq)
VALUES($p, $n, $d, $s, $h, $v, $m, $b, $sp, (SELECT COALESCE(MAX(seq), 0) + 1 FROM nodes)) RETURNING id",
            ("$p", parent), ("$n", name), ("$d", isDir ? 1 : 0), ("$s", size), ("$h", sha256),
            ("$v", isDir ? 0 : 1), ("$m", mtime), ("$b", by), ("$sp", space ? 1 : 0));
        if (!isDir) AddVersion(db, id, 1, size, sha256, mtime, by);
        return Node(db, id)!;
    }

    private static void AddVersion(SqliteConnection db, long id, long version, long size, string sha256,
                                   string mtime, long by) =>
        Run(db, @"INSERT INTO versions(node_id, version, size, sha256, mtime, modified_by, stored_at)
VALUES($id, $v, $s, $h, $m, $b, $at)", ("$id", id), ("$v", version), ("$s", size), ("$h", sha256),
            ("$m", mtime), ("$b", by), ("$at", Now()));

    /// <summary>New content for a file: the next version number, the older ones kept.</summary>
    private static DriveNode NewVersion(SqliteConnection db, DriveNode node, long size, string sha256,
                                        string mtime, long by)
    {
        var version = node.Version + 1;
        Run(db, @"UPDATE nodes SET size = $s, sha256 = $h, version = $v, mtime = $m, modified_by = $b
WHERE id = $id", ("$s", size), ("$h", sha256), ("$v", version), ("$m", mtime), ("$b", by), ("$id", node.Id));
        AddVersion(db, node.Id, version, size, sha256, mtime, by);
        Stamp(db, node.Id);
        return Node(db, node.Id)!;
    }

    private string BlobPath(string hash) => Path.Combine(_blobs, hash[..2], hash);

    // ---- the feed and the tree ---------------------------------------------------

    public long CurrentSeq()
    {
        lock (_gate) { using var db = Open(); return Seq(db); }
    }

    /// <summary>
    /// Up to limit nodes stamped after `after`, oldest stamp first, and the stamp the page reaches
    /// (the current one when nothing is left). Reset is set when `after` is past the current stamp, a
    /// position this index never gave out (as when the drive was set up again), so the client should
    /// start over from 0.
    /// </summary>
    public (long Seq, bool Reset, List<DriveChange> Nodes) Changes(long me, long after, int limit)
    {
        lock (_gate)
        {
            using var db = Open();
            var current = Seq(db);
            var items = Nodes(db, "seq > $a ORDER BY seq LIMIT $l", ("$a", after), ("$l", limit))
                .Select(n => (n, role: Role(db, me, n.Id)))
                .Select(x => new DriveChange(x.n, x.role, x.role == DriveRole.None)).ToList();
            return (items.Count > 0 ? items[^1].Node.Seq : current, after > current, items);
        }
    }

    public DriveRole RoleOf(long me, long id)
    {
        lock (_gate) { using var db = Open(); return Role(db, me, id); }
    }

    /// <summary>What the user may see in a folder; at the root, the top-level nodes granted to them.</summary>
    public List<DriveNode> Children(long me, long parent)
    {
        lock (_gate)
        {
            using var db = Open();
            if (parent != 0) Need(db, me, parent, DriveRole.Viewer, folder: true);
            return Nodes(db, "parent_id = $p AND deleted = 0 ORDER BY is_dir DESC, name", ("$p", parent))
                .Where(n => Role(db, me, n.Id) >= DriveRole.Viewer).ToList();
        }
    }

    public DriveNode CreateFolder(long me, long parentId, string name)
    {
        lock (_gate)
        {
            using var db = Open();
            Need(db, me, parentId, DriveRole.Editor, folder: true);
            name = CleanName(name);
            if (Taken(db, parentId, name)) throw new DriveException("That name is taken.", 409);
            return Insert(db, parentId, name, true, 0, "", Now(), me);
        }
    }

    public DriveNode Rename(long me, long id, string name)
    {
        lock (_gate)
        {
            using var db = Open();
            var node = Item(db, me, id, DriveRole.Editor);
            NotSpace(db, id);
            name = CleanName(name);
            if (Taken(db, node.ParentId, name, id)) throw new DriveException("That name is taken.", 409);
            Run(db, "UPDATE nodes SET name = $n WHERE id = $id", ("$n", name), ("$id", id));
            Stamp(db, id);
            return Node(db, id)!;
        }
    }

    /// <summary>To another folder, under a new name if one is given.</summary>
    public DriveNode Move(long me, long id, long parentId, string? name)
    {
        lock (_gate)
        {
            using var db = Open();
            var node = Item(db, me, id, DriveRole.Editor);
            NotSpace(db, id);
            Need(db, me, parentId, DriveRole.Editor, folder: true);
            for (var at = parentId; at != 0; at = Node(db, at)!.ParentId)
                if (at == id) throw new DriveException("A folder cannot go inside itself.", 400);
            name = name is null ? node.Name : CleanName(name);
            if (Taken(db, parentId, name, id)) throw new DriveException("That name is taken.", 409);
            Run(db, "UPDATE nodes SET parent_id = $p, name = $n WHERE id = $id",
                ("$p", parentId), ("$n", name), ("$id", id));
            StampTree(db, id);
            return Node(db, id)!;
        }
    }

    /// <summary>Moves the node and everything live under it to the bin; returns the last stamp.</summary>
    public long Delete(long me, long id)
    {
        lock (_gate)
        {
            using var db = Open();
            Item(db, me, id, DriveRole.Editor);
            NotSpace(db, id);
            Run(db, "BEGIN");
            foreach (var n in Subtree(db, id, liveOnly: true))
            {
                Run(db, "UPDATE nodes SET deleted = 1, binned_with = $b WHERE id = $id", ("$b", id), ("$id", n));
                Stamp(db, n);
            }
            Run(db, "COMMIT");
            return Seq(db);
        }
    }

    /// <summary>What was deleted, one entry per delete, newest first.</summary>
    public List<DriveNode> Bin(long me)
    {
        lock (_gate)
        {
            using var db = Open();
            return Nodes(db, "deleted = 1 AND binned_with = id ORDER BY seq DESC")
                .Where(n => Role(db, me, n.Id) >= DriveRole.Viewer).ToList();
        }
    }

    /// <summary>
    /// Brings back what one delete took, to where it was; beside a node that took its name since,
    /// it gets a free name.
    /// </summary>
    public DriveNode Restore(long me, long id)
    {
        lock (_gate)
        {
            using var db = Open();
            var node = Node(db, id);
            if (node is null || Long(db, "SELECT binned_with FROM nodes WHERE id = $id", ("$id", id)) != id)
                throw new DriveException("Not in the bin.", 404);
            var role = Role(db, me, id);
            if (role == DriveRole.None) throw new DriveException("Not in the bin.", 404);
            if (role < DriveRole.Editor) throw new DriveException("You may not change this.", 403);
            if (node.ParentId != 0 && Node(db, node.ParentId) is not { Deleted: false })
                throw new DriveException("The folder it was in is in the bin; restore that first.", 409);
            var name = Taken(db, node.ParentId, node.Name) ? FreeName(db, node.ParentId, node.Name, node.IsDir) : node.Name;
            Run(db, "BEGIN");
            Run(db, "UPDATE nodes SET name = $n WHERE id = $id", ("$n", name), ("$id", id));
            foreach (var n in Nodes(db, "binned_with = $b", ("$b", id)))
            {
                Run(db, "UPDATE nodes SET deleted = 0, binned_with = 0 WHERE id = $id", ("$id", n.Id));
                Stamp(db, n.Id);
            }
            Run(db, "COMMIT");
            return Node(db, id)!;
        }
    }

    // ---- content -------------------------------------------------------------

    /// <summary>How many bytes of this content the host holds so far.</summary>
    public long PartialLength(string hash)
    {
        var part = ChatRoutes.PartPath(_blobs, hash);
        return File.Exists(part) ? new FileInfo(part).Length : 0;
    }

    /// <summary>
    /// Appends to the content's part, as the chat's uploads do. Returns "partial" to keep going,
    /// "offset" when the sender is not where the part ends, "nospace", or "stored" once the whole
    /// content has been checked against its hash, encrypted and kept as a blob. A wrong hash
    /// throws, and the sender starts over.
    /// </summary>
    public async Task<(string State, long Received)> ReceiveAsync(string hash, long offset, long total,
        Stream body, CancellationToken ct)
    {
        var (state, received, _) = await ChatRoutes.ReceiveAsync(_blobs, hash, offset, total, body, ct, part =>
        {
            // The same content is kept once; otherwise it is encrypted before it takes its name.
            var blob = BlobPath(hash);
            if (File.Exists(blob)) File.Delete(part);
            else
            {
                if (_keys.KeyForNewChatFile(0) is (var key, var owner))
                    EncryptedFile.EncryptInPlace(part, key, owner);
                Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
                File.Move(part, blob);
            }
            return blob;
        });
        if (state == "hash") throw new DriveException("Hash mismatch. Upload again from the start.", 422);
        return (state, received);
    }

    /// <summary>
    /// Files stored content: a new version of the node, or a new file in the folder. On a base
    /// version that is no longer the node's, or a name another node holds, it lands beside it as a
    /// conflict copy and ConflictWith is the node it lost to. Content the node already has makes
    /// no new version.
    /// </summary>
    public UploadResult Complete(long me, string hash, long parent, string name, long node,
                                 long baseVersion, string? mtime)
    {
        lock (_gate)
        {
            using var db = Open();
            var blob = BlobPath(hash);
            if (!File.Exists(blob)) throw new DriveException("The content has not been uploaded.", 409);
            long size;
            using (var content = EncryptedFile.Open(blob, _keys.Resolver)) size = content.Length;
            mtime ??= Now();

            if (node != 0)
            {
                var n = Item(db, me, node, DriveRole.Editor);
                if (n.IsDir) throw new DriveException("A folder has no content.", 400);
                if (n.Sha256 == hash) return new UploadResult(n, false, null);
                if (baseVersion == 0 || baseVersion == n.Version)
                    return new UploadResult(NewVersion(db, n, size, hash, mtime, me), false, null);
                Need(db, me, n.ParentId, DriveRole.Editor, folder: true);
                return new UploadResult(Insert(db, n.ParentId, FreeName(db, n.ParentId, n.Name, false, "conflict"),
                    false, size, hash, mtime, me), true, n);
            }

            Need(db, me, parent, DriveRole.Editor, folder: true);
            name = CleanName(name);
            if (Nodes(db, "parent_id = $p AND name = $n AND deleted = 0", ("$p", parent), ("$n", name))
                    .FirstOrDefault() is { } other)
                return new UploadResult(Insert(db, parent, FreeName(db, parent, name, false, "conflict"),
                    false, size, hash, mtime, me), true, other);
            return new UploadResult(Insert(db, parent, name, false, size, hash, mtime, me), false, null);
        }
    }

    /// <summary>A version's content (0 = the current one), the node, and the version served.</summary>
    public (Stream Stream, DriveNode Node, long Version) OpenFile(long me, long id, long version)
    {
        string hash;
        DriveNode node;
        lock (_gate)
        {
            using var db = Open();
            node = Item(db, me, id, DriveRole.Viewer);
            if (node.IsDir) throw new DriveException("A folder has no content.", 400);
            if (version == 0) version = node.Version;
            hash = Versions(db, id, "version = $v", ("$v", version)).FirstOrDefault()?.Sha256
                ?? throw new DriveException("No such version.", 404);
        }
        return (EncryptedFile.Open(BlobPath(hash), _keys.Resolver), node, version);
    }

    private static List<FileVersion> Versions(SqliteConnection db, long id, string where, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT node_id, version, size, sha256, mtime, modified_by, stored_at FROM versions " +
                          $"WHERE node_id = $id AND {where} ORDER BY version DESC";
        cmd.Parameters.AddWithValue("$id", id);
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<FileVersion>();
        while (r.Read())
            list.Add(new FileVersion(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3),
                r.GetString(4), r.GetInt64(5), r.GetString(6)));
        return list;
    }

    /// <summary>The file's earlier versions, newest first.</summary>
    public List<FileVersion> Versions(long me, long id)
    {
        lock (_gate)
        {
            using var db = Open();
            var node = Item(db, me, id, DriveRole.Viewer);
            if (node.IsDir) throw new DriveException("A folder has no versions.", 400);
            return Versions(db, id, "version < $v", ("$v", node.Version));
        }
    }

    /// <summary>An earlier version's content comes back as the newest version.</summary>
    public DriveNode RestoreVersion(long me, long id, long version)
    {
        lock (_gate)
        {
            using var db = Open();
            var node = Item(db, me, id, DriveRole.Editor);
            var v = Versions(db, id, "version = $v", ("$v", version)).FirstOrDefault()
                ?? throw new DriveException("No such version.", 404);
            if (v.Version == node.Version) return node;
            return NewVersion(db, node, v.Size, v.Sha256, Now(), me);
        }
    }

    // ---- access --------------------------------------------------------------

    /// <summary>The grants on this node itself (not the inherited ones); node 0 is the root.</summary>
    public List<(long UserId, string Role)> AclOf(long me, long id)
    {
        lock (_gate)
        {
            using var db = Open();
            Need(db, me, id, DriveRole.Viewer);
            return Grants(db, id).Select(g => (g.Key, g.Value)).ToList();
        }
    }

    private static Dictionary<long, string> Grants(SqliteConnection db, long id)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT user_id, role FROM acl WHERE node_id = $id ORDER BY user_id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        var grants = new Dictionary<long, string>();
        while (r.Read()) grants[r.GetInt64(0)] = ((DriveRole)r.GetInt64(1)).ToString().ToLowerInvariant();
        return grants;
    }

    /// <summary>Sets one user's grant on the node ("none" takes it away); a manager's job.</summary>
    public long SetAcl(long me, long id, long userId, string role)
    {
        lock (_gate)
        {
            using var db = Open();
            Need(db, me, id, DriveRole.Manager);
            if (!Enum.TryParse<DriveRole>(role, true, out var r) || !Enum.IsDefined(r))
                throw new DriveException("Unknown role.", 400);
            return Grant(db, id, userId, r);
        }
    }

    /// <summary>Writes the grant and stamps the subtree, whose access it changed.</summary>
    private static long Grant(SqliteConnection db, long id, long userId, DriveRole role)
    {
        if (role == DriveRole.None)
            Run(db, "DELETE FROM acl WHERE node_id = $id AND user_id = $u", ("$id", id), ("$u", userId));
        else
            Run(db, @"INSERT INTO acl(node_id, user_id, role) VALUES($id, $u, $r)
ON CONFLICT(node_id, user_id) DO UPDATE SET role = excluded.role", ("$id", id), ("$u", userId), ("$r", (long)role));
        return StampTree(db, id);
    }

    // ---- group spaces --------------------------------------------------------

    /// <summary>A top-level folder for a group, under the group's name or a free one beside it.</summary>
    public DriveNode CreateSpace(string name)
    {
        lock (_gate)
        {
            using var db = Open();
            return Insert(db, 0, FreeName(db, 0, CleanName(name), true), true, 0, "", Now(), 0, space: true);
        }
    }

    public void RenameSpace(long spaceId, string name)
    {
        lock (_gate)
        {
            using var db = Open();
            name = CleanName(name);
            if (Taken(db, 0, name, spaceId)) name = FreeName(db, 0, name, true);
            Run(db, "UPDATE nodes SET name = $n WHERE id = $id AND space = 1", ("$n", name), ("$id", spaceId));
            Stamp(db, spaceId);
        }
    }

    /// <summary>Who holds which role on the space itself, as lowercase text.</summary>
    public Dictionary<long, string> SpaceRoles(long spaceId)
    {
        lock (_gate) { using var db = Open(); return Grants(db, spaceId); }
    }

    /// <summary>Sets a member's role on the space; null takes it away.</summary>
    public void SetSpaceRole(long spaceId, long userId, string? role)
    {
        lock (_gate)
        {
            using var db = Open();
            Grant(db, spaceId, userId, role is null ? DriveRole.None : Enum.Parse<DriveRole>(role, true));
        }
    }
}
