/*
 * Stores group chats, whose conversation ids are "g" followed by a number, together with their
 * members, join requests and settings. It also keeps per-person extras: starred messages, pinned
 * messages and pinned chats, mutes, do-not-disturb, mentions and profile details. Group changes
 * validate their input, check the actor through NeedGroupAdmin or role rules, and report refusals
 * by throwing GroupException with a status code. Member lists and member counts include only
 * people marked active in the people table. EnsureAdmin and GroupsAfterPeopleChanged stop a group
 * that still has members from being left without an admin. Message operations use CanSee and
 * Participants from the core store, so each viewer's clear point hides older messages.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TalneNia.Engine;

public sealed partial class ChatStore
{
    // ---------- groups ----------

    public const int MaxGroupName = 80;
    public const int MaxGroupDescription = 300;
    /// <summary>
    /// Caps pinned messages per chat: PinMessage refuses a new pin once this many are pinned, and
    /// Pinned returns at most this many.
    /// </summary>
    public const int MaxPinned = 10;
    /// <summary>
    /// Applies to designation, department and employee id; company mail has its own limit of 120 in
    /// SetDetails.
    /// </summary>
    public const int MaxDetailLength = 80;

    /// <summary>
    /// Allowed join_mode values, checked by Pick: open adds the person at once, request queues a
    /// request, and invite makes JoinGroup refuse.
    /// </summary>
    private static readonly string[] JoinModes = { "open", "request", "invite" };
    /// <summary>
    /// Allowed invite_by values; AddToGroup lets ordinary members add people only under "members".
    /// </summary>
    private static readonly string[] InviteBys = { "admins", "members" };
    /// <summary>
    /// Allowed post_by values; CanPost lets only admins post under "admins".
    /// </summary>
    private static readonly string[] PostBys = { "everyone", "admins" };

    /// <summary>
    /// Invariant culture keeps the digits plain ASCII, so group 42 is always "g42".
    /// </summary>
    public static string GroupConvo(long id) => "g" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the final round-trip comparison rejects
    /// other spellings. For example, "g042" parses to 42, but GroupConvo(42) is "g42", so it fails;
    /// "g0" fails on id &gt; 0.
    /// </summary>
    public static bool TryParseGroup(string convo, out long id)
    {
        id = 0;
        return convo != null && convo.Length > 1 && convo[0] == 'g'
               && long.TryParse(convo.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out id)
               && id > 0 && convo == GroupConvo(id);
    }

    /// <summary>
    /// Twelve columns, in the order ReadGroup reads them; the last one counts only active members,
    /// so people gone from the company drop out of the count.
    /// </summary>
    private const string GroupColumns =
        "g.id, g.name, g.description, g.listed, g.join_mode, g.invite_by, g.post_by, g.created_by, " +
        "g.created_at, g.archived, g.space_id,\n" +
        "(SELECT COUNT(*) FROM group_members m JOIN people p ON p.user_id = m.user_id AND p.active = 1 WHERE m.group_id = g.id)";

    void InitGroupSchema(SqliteConnection db)
    {
        // name_key is unique and holds the upper-cased trimmed name from KeyOf, so two groups
        // cannot differ only in case or outer spaces.
        Run(db, @"CREATE TABLE IF NOT EXISTS chat_groups(
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    name_key    TEXT NOT NULL UNIQUE,
    description TEXT NOT NULL DEFAULT '',
    listed      INTEGER NOT NULL DEFAULT 1,
    join_mode   TEXT NOT NULL DEFAULT 'request',
    invite_by   TEXT NOT NULL DEFAULT 'admins',
    post_by     TEXT NOT NULL DEFAULT 'everyone',
    created_by  INTEGER NOT NULL,
    created_at  TEXT NOT NULL,
    archived    INTEGER NOT NULL DEFAULT 0,
    space_id    INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS group_members(
    group_id  INTEGER NOT NULL,
    user_id   INTEGER NOT NULL,
    role      TEXT NOT NULL,
    joined_at TEXT NOT NULL,
    PRIMARY KEY (group_id, user_id));
CREATE INDEX IF NOT EXISTS idx_gm_user ON group_members(user_id);
CREATE TABLE IF NOT EXISTS group_requests(
    group_id     INTEGER NOT NULL,
    user_id      INTEGER NOT NULL,
    requested_at TEXT NOT NULL,
    PRIMARY KEY (group_id, user_id));
CREATE TABLE IF NOT EXISTS chat_settings(k TEXT PRIMARY KEY, v TEXT NOT NULL);");
    }

    /// <summary>
    /// Column indices follow GroupColumns; BrowseGroups adds a thirteenth column, which it reads on
    /// its own.
    /// </summary>
    static ChatGroup ReadGroup(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) != 0,
        r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7), r.GetString(8),
        r.GetInt64(9) != 0, r.GetInt64(10), (int)r.GetInt64(11));

    public ChatGroup GetGroup(long id)
    {
        using var db = Open();
        return GroupOf(db, id);
    }

    static ChatGroup GroupOf(SqliteConnection db, long id)
    {
        using var q = db.CreateCommand();
        q.CommandText = "SELECT " + GroupColumns + " FROM chat_groups g WHERE g.id = $i";
        q.Parameters.AddWithValue("$i", id);
        using var r = q.ExecuteReader();
        // Null when no group has this id; LiveGroup turns that null into a 404.
        return r.Read() ? ReadGroup(r) : null;
    }

    /// <summary>the groups this user is in that are not archived, by name</summary>
    public List<ChatGroup> GroupsOf(long user)
    {
        using var db = Open();
        var list = new List<ChatGroup>();
        using var q = db.CreateCommand();
        // The viewer's own membership is joined without checking whether they are still active;
        // archived groups are left out.
        q.CommandText = "SELECT " + GroupColumns + @" FROM chat_groups g
JOIN group_members m ON m.group_id = g.id AND m.user_id = $u WHERE g.archived = 0 ORDER BY g.name COLLATE NOCASE";
        q.Parameters.AddWithValue("$u", user);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(ReadGroup(r));
        return list;
    }

    /// <summary>the ids of every group this user is in, at once — one query instead of one
    /// per message</summary>
    HashSet<long> GroupIdsOf(long user)
    {
        using var db = Open();
        var ids = new HashSet<long>();
        using var q = db.CreateCommand();
        // Archived groups are included, unlike in GroupsOf, so InConversation still admits the
        // user to messages of an archived group they belong to.
        q.CommandText = @"SELECT group_id FROM group_members WHERE user_id = $u";
        q.Parameters.AddWithValue("$u", user);
        using var r = q.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    public string GroupRole(long groupId, long user)
    {
        using var db = Open();
        return RoleIn(db, groupId, user);
    }

    /// <summary>
    /// Null when the user has no row in the group; callers test membership by comparing this to
    /// null.
    /// </summary>
    static string RoleIn(SqliteConnection db, long groupId, long user) => Scalar(db,
        "SELECT role FROM group_members WHERE group_id = $g AND user_id = $u",
        ("$g", groupId), ("$u", user)) as string;

    public List<GroupMember> GroupMembers(long groupId)
    {
        using var db = Open();
        var list = new List<GroupMember>();
        using var q = db.CreateCommand();
        // Members no longer active are left out; admins come first, then names case-insensitively.
        q.CommandText = @"SELECT m.user_id, p.name, m.role, m.joined_at FROM group_members m
JOIN people p ON p.user_id = m.user_id AND p.active = 1
WHERE m.group_id = $g ORDER BY (m.role = 'admin') DESC, p.name COLLATE NOCASE";
        q.Parameters.AddWithValue("$g", groupId);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(new GroupMember(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>groups whose name matches, with the viewer's standing in each ("member",
    /// "requested" or "none"); an unlisted group shows only to its members, those who asked to
    /// join, and company admins.</summary>
    public List<(ChatGroup Group, string State)> BrowseGroups(long viewer, string query, bool companyAdmin)
    {
        using var db = Open();
        var list = new List<(ChatGroup, string)>();
        // LIKE wildcards in the query are escaped with "!", so "50%_off" becomes "%50!%!_off%"; an
        // empty or null query gives "%%" and matches every name.
        var pattern = "%" + (query ?? "").Trim().Replace("!", "!!").Replace("%", "!%")
            .Replace("_", "!_") + "%";
        using var q = db.CreateCommand();
        q.CommandText = @"SELECT g.id, g.name, g.description, g.listed, g.join_mode, g.invite_by, g.post_by, g.created_by,
g.created_at, g.archived, g.space_id,
(SELECT COUNT(*) FROM group_members m JOIN people p ON p.user_id = m.user_id AND p.active = 1 WHERE m.group_id = g.id),
       CASE WHEN EXISTS (SELECT 1 FROM group_members m WHERE m.group_id = g.id AND m.user_id = $u) THEN 'member'
            WHEN EXISTS (SELECT 1 FROM group_requests q WHERE q.group_id = g.id AND q.user_id = $u) THEN 'requested' ELSE 'none' END
FROM chat_groups g
WHERE g.name LIKE $q ESCAPE '!' AND (g.archived = 0 OR EXISTS (SELECT 1 FROM group_members m WHERE m.group_id = g.id AND m.user_id = $u))
ORDER BY g.name COLLATE NOCASE LIMIT 200";
        q.Parameters.AddWithValue("$u", viewer);
        q.Parameters.AddWithValue("$q", pattern);
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            var group = ReadGroup(r);
            // Column 12 is the CASE standing: member wins over requested, and "none" covers the
            // rest.
            var state = r.GetString(12);
            // The unlisted rule is applied here rather than in SQL, after the 200-row limit: a row
            // is kept when the group is listed, the viewer is a member or has asked to join, or
            // the viewer is a company admin.
            if (group.Listed || state != "none" || companyAdmin) list.Add((group, state));
        }
        return list;
    }

    public List<GroupRequest> GroupRequests(long groupId)
    {
        using var db = Open();
        var list = new List<GroupRequest>();
        using var q = db.CreateCommand();
        q.CommandText = @"SELECT q.user_id, p.name, q.requested_at FROM group_requests q
JOIN people p ON p.user_id = q.user_id AND p.active = 1 WHERE q.group_id = $g ORDER BY q.requested_at";
        q.Parameters.AddWithValue("$g", groupId);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(new GroupRequest(r.GetInt64(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    public string Setting(string key, string fallback)
    {
        using var db = Open();
        // The fallback is returned when the key has no row.
        return Scalar(db, "SELECT v FROM chat_settings WHERE k = $k", ("$k", key)) as string ?? fallback;
    }

    public void SetSetting(string key, string value)
    {
        using var db = Open();
        Run(db, "INSERT INTO chat_settings(k, v) VALUES($k, $v) ON CONFLICT(k) DO UPDATE SET v = $v",
            ("$k", key), ("$v", value));
    }

    /// <summary>
    /// groups_create defaults to "everyone"; any other stored value limits group creation to
    /// company admins.
    /// </summary>
    public bool MayCreateGroups(bool companyAdmin) => companyAdmin || Setting("groups_create", "everyone") == "everyone";

    // ---------- mutations ----------

    static string KeyOf(string name) => name.Trim().ToUpperInvariant();

    static string CleanGroupName(string name)
    {
        // Null is treated as empty and outer spaces are removed, so "  Team  " is kept as "Team",
        // and a name of only spaces is rejected.
        var n = (name ?? "").Trim();
        if (n.Length == 0 || n.Length > MaxGroupName)
            throw new GroupException($"A group name must be 1 to {MaxGroupName} characters.");
        if (n.Any(char.IsControl))
            throw new GroupException("A group name cannot contain control characters.");
        return n;
    }

    static string Pick(string value, string[] allowed, string what)
    {
        // The match is exact and case-sensitive, so "Open" fails where "open" passes.
        if (value == null || !allowed.Contains(value))
            throw new GroupException(what + " must be one of: " + string.Join(", ", allowed) + ".");
        return value;
    }

    static void NeedGroupAdmin(SqliteConnection db, long groupId, long actor, bool companyAdmin)
    {
        // Company admins pass even when they are not members of the group.
        if (companyAdmin) return;
        if (RoleIn(db, groupId, actor) != "admin")
            throw new GroupException("Only an admin of the group can do that.", 403);
    }

    static ChatGroup LiveGroup(SqliteConnection db, long groupId, bool allowArchived = false)
    {
        var g = GroupOf(db, groupId) ?? throw new GroupException("No such group.", 404);
        // Only RemoveFromGroup and ArchiveGroup pass allowArchived, so an archived group can still
        // lose members and be unarchived.
        if (g.Archived && !allowArchived) throw new GroupException("That group is archived.", 409);
        return g;
    }

    /// <summary>a group always has at least one admin while it has any members at all</summary>
    static void EnsureAdmin(SqliteConnection db, long groupId)
    {
        // A group with no members at all needs no admin.
        if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM group_members WHERE group_id = $g",
                ("$g", groupId))) == 0) return;
        // Any admin row counts here, including one whose person is no longer active;
        // GroupsAfterPeopleChanged counts only active admins. If no active member is left, the
        // subquery finds no row and nobody is promoted.
        if (Convert.ToInt64(Scalar(db,
                "SELECT COUNT(*) FROM group_members WHERE group_id = $g AND role = 'admin'",
                ("$g", groupId))) > 0) return;
        // the earliest-joined member still active in the company is promoted, since joined_at sorts
        // as text in time order. This runs only when no admin at all is left.
        Run(db, @"UPDATE group_members SET role = 'admin' WHERE rowid = (SELECT rowid FROM group_members
WHERE group_id = $g AND user_id IN (SELECT user_id FROM people WHERE active = 1) ORDER BY joined_at LIMIT 1)", ("$g", groupId));
    }

    /// <summary>only people still active in the company count</summary>
    bool IsActivePerson(SqliteConnection db, long user) => Convert.ToInt64(Scalar(db,
        "SELECT COUNT(*) FROM people WHERE user_id = $u AND active = 1", ("$u", user))) > 0;

    /// <returns>the new group's id</returns>
    public long CreateGroup(long creator, bool companyAdmin, string name, string description,
        bool listed, string joinMode, string inviteBy, string postBy)
    {
        // Permission is checked first, then every field, all before the database is opened.
        if (!MayCreateGroups(companyAdmin))
            throw new GroupException("Only the company's admins can make groups here.", 403);
        name = CleanGroupName(name);
        description = (description ?? "").Trim();
        if (description.Length > MaxGroupDescription)
            throw new GroupException($"A description can be {MaxGroupDescription} characters at most.");
        joinMode = Pick(joinMode, JoinModes, "join_mode");
        inviteBy = Pick(inviteBy, InviteBys, "invite_by");
        postBy = Pick(postBy, PostBys, "post_by");

        using var db = Open();
        // Only someone active in the people table may create a group.
        if (!IsActivePerson(db, creator)) throw new GroupException("You are not in this company.", 403);
        // Duplicates are found by key, so "Team" is refused when "TEAM" exists.
        if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM chat_groups WHERE name_key = $k",
                ("$k", KeyOf(name)))) > 0)
            throw new GroupException("A group with that name already exists.", 409);
        // The group row and its creator's admin row are written between BeginTransaction and
        // Commit.
        using var tx = db.BeginTransaction();
        Run(db, @"INSERT INTO chat_groups(name, name_key, description, listed, join_mode, invite_by,
post_by, created_by, created_at) VALUES($n, $k, $d, $l, $j, $i, $p, $c, $t)",
            ("$n", name), ("$k", KeyOf(name)), ("$d", description), ("$l", listed ? 1 : 0),
            ("$j", joinMode), ("$i", inviteBy), ("$p", postBy), ("$c", creator), ("$t", Now()));
        // The id of the chat_groups row just inserted becomes the new group's id.
        var id = Convert.ToInt64(Scalar(db, "SELECT last_insert_rowid()"));
        // The creator is the group's first member and first admin.
        Run(db, @"INSERT INTO group_members(group_id, user_id, role, joined_at) VALUES($g, $u, 'admin', $t)",
            ("$g", id), ("$u", creator), ("$t", Now()));
        tx.Commit();
        return id;
    }

    /// <summary>the chat folder a group sits in — 0 is none</summary>
    public void SetGroupSpace(long groupId, long spaceId)
    {
        using var db = Open();
        // spaceId is stored as given; 0 means the group sits in no folder.
        Run(db, "UPDATE chat_groups SET space_id = $s WHERE id = $g", ("$s", spaceId), ("$g", groupId));
    }

    /// <returns>"joined" or "requested"</returns>
    public string JoinGroup(long user, bool companyAdmin, long groupId)
    {
        using var db = Open();
        var g = GroupOf(db, groupId);
        // A missing group, an archived group and an inactive caller all get the same 404.
        if (g == null || g.Archived || !IsActivePerson(db, user)) throw new GroupException("No such group.", 404);
        var existing = RoleIn(db, groupId, user);
        if (existing != null) throw new GroupException("You are already in that group.", 409);
        // An unlisted group answers as if it were missing, unless the caller is a company admin.
        if (!g.Listed && !companyAdmin) throw new GroupException("No such group.", 404);
        switch (g.JoinMode)
        {
            case "open":
                // Joining an open group also drops any earlier request from the same person.
                Run(db, @"INSERT OR IGNORE INTO group_members(group_id, user_id, role, joined_at)
VALUES($g, $u, 'member', $t)", ("$g", groupId), ("$u", user), ("$t", Now()));
                Run(db, "DELETE FROM group_requests WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", user));
                return "joined";
            case "request":
                // A repeated request is ignored, so the first requested_at is kept.
                Run(db, @"INSERT OR IGNORE INTO group_requests(group_id, user_id, requested_at)
VALUES($g, $u, $t)", ("$g", groupId), ("$u", user), ("$t", Now()));
                return "requested";
            default:
                // "invite" is the only other value Pick allows, so only invite-only groups reach
                // this branch.
                throw new GroupException("That group is invite-only. Ask one of its members to add you.", 403);
        }
    }

    public void CancelRequest(long user, long groupId)
    {
        using var db = Open();
        // Nothing happens when there is no such request.
        Run(db, "DELETE FROM group_requests WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", user));
    }

    public void AddToGroup(long actor, bool companyAdmin, long groupId, long target)
    {
        using var db = Open();
        var g = LiveGroup(db, groupId);
        var actorRole = RoleIn(db, groupId, actor);
        // An actor may add people if they are a company admin or a group admin, or any member when
        // invite_by is "members". A plain member of an "admins" group gets a 403.
        var allowed = companyAdmin || actorRole == "admin" || (g.InviteBy == "members" && actorRole != null);
        if (!allowed) throw new GroupException(
            g.InviteBy == "members" ? "Only people in the group can add others." : "Only an admin of the group can add people.", 403);
        if (!IsActivePerson(db, target)) throw new GroupException("That person is not in the company.", 404);
        // The target must not already be in the group, whatever their role.
        if (RoleIn(db, groupId, target) != null) throw new GroupException("That person is already in the group.", 409);
        Run(db, @"INSERT INTO group_members(group_id, user_id, role, joined_at) VALUES($g, $u, 'member', $t)",
            ("$g", groupId), ("$u", target), ("$t", Now()));
        // A pending request from the target becomes moot once they are added, so it is dropped.
        Run(db, "DELETE FROM group_requests WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", target));
    }

    public void AnswerGroupRequest(long actor, bool companyAdmin, long groupId, long target, bool accept)
    {
        using var db = Open();
        // The returned group is not used; the call only rejects a missing or archived group.
        LiveGroup(db, groupId);
        NeedGroupAdmin(db, groupId, actor, companyAdmin);
        if (Convert.ToInt64(Scalar(db,
                "SELECT COUNT(*) FROM group_requests WHERE group_id = $g AND user_id = $u",
                ("$g", groupId), ("$u", target))) == 0)
            throw new GroupException("There is no request from that person.", 404);
        // The request is removed whether it is accepted or declined.
        Run(db, "DELETE FROM group_requests WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", target));
        // An accepted request from someone no longer active only removes the request and adds
        // nobody.
        if (accept && IsActivePerson(db, target))
            Run(db, @"INSERT OR IGNORE INTO group_members(group_id, user_id, role, joined_at)
VALUES($g, $u, 'member', $t)", ("$g", groupId), ("$u", target), ("$t", Now()));
    }

    public void RemoveFromGroup(long actor, bool companyAdmin, long groupId, long target)
    {
        using var db = Open();
        // Archived groups are allowed here, so members can still be removed from them.
        LiveGroup(db, groupId, true);
        NeedGroupAdmin(db, groupId, actor, companyAdmin);
        if (RoleIn(db, groupId, target) == null) throw new GroupException("That person is not in the group.", 404);
        Run(db, "DELETE FROM group_members WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", target));
        // removing the last admin promotes the earliest-joined active member.
        EnsureAdmin(db, groupId);
    }

    public void LeaveGroup(long user, long groupId)
    {
        using var db = Open();
        // Leaving needs no admin check and works on archived groups too.
        if (RoleIn(db, groupId, user) == null) throw new GroupException("You are not in that group.", 404);
        Run(db, "DELETE FROM group_members WHERE group_id = $g AND user_id = $u", ("$g", groupId), ("$u", user));
        // Runs after the delete, so a last admin who leaves hands the role on.
        EnsureAdmin(db, groupId);
    }

    public void SetGroupRole(long actor, bool companyAdmin, long groupId, long target, string role)
    {
        using var db = Open();
        LiveGroup(db, groupId);
        NeedGroupAdmin(db, groupId, actor, companyAdmin);
        // Only "admin" and "member" are valid roles.
        role = Pick(role, new[] { "admin", "member" }, "role");
        if (RoleIn(db, groupId, target) == null) throw new GroupException("That person is not in the group.", 404);
        Run(db, "UPDATE group_members SET role = $r WHERE group_id = $g AND user_id = $u",
            ("$r", role), ("$g", groupId), ("$u", target));
        // if the only admin is demoted, EnsureAdmin promotes the earliest-joined active member, who may
        // be that same person.
        EnsureAdmin(db, groupId);
    }

    public ChatGroup UpdateGroup(long actor, bool companyAdmin, long groupId, GroupChanges c)
    {
        using var db = Open();
        var g = LiveGroup(db, groupId);
        NeedGroupAdmin(db, groupId, actor, companyAdmin);
        // A null field in the changes keeps the group's current value; given values go through the
        // same checks as CreateGroup.
        var name = c.Name == null ? g.Name : CleanGroupName(c.Name);
        // A description that is given is trimmed; a description that is kept is used as stored.
        var description = c.Description == null ? g.Description : c.Description.Trim();
        if (description.Length > MaxGroupDescription)
            throw new GroupException($"A description can be {MaxGroupDescription} characters at most.");
        var joinMode = c.JoinMode == null ? g.JoinMode : Pick(c.JoinMode, JoinModes, "join_mode");
        var inviteBy = c.InviteBy == null ? g.InviteBy : Pick(c.InviteBy, InviteBys, "invite_by");
        var postBy = c.PostBy == null ? g.PostBy : Pick(c.PostBy, PostBys, "post_by");
        // The duplicate check runs only when the key changes, so renaming "team" to "Team" is
        // allowed.
        if (KeyOf(name) != KeyOf(g.Name) && Convert.ToInt64(Scalar(db,
                "SELECT COUNT(*) FROM chat_groups WHERE name_key = $k AND id <> $g",
                ("$k", KeyOf(name)), ("$g", groupId))) > 0)
            throw new GroupException("A group with that name already exists.", 409);
        // Listed is nullable in the changes; null keeps the current flag.
        Run(db, @"UPDATE chat_groups SET name = $n, name_key = $k, description = $d, listed = $l,
join_mode = $j, invite_by = $i, post_by = $p WHERE id = $g",
            ("$n", name), ("$k", KeyOf(name)), ("$d", description), ("$l", (c.Listed ?? g.Listed) ? 1 : 0),
            ("$j", joinMode), ("$i", inviteBy), ("$p", postBy), ("$g", groupId));
        // The row is read again, so the caller gets the stored values and a fresh member count.
        return GroupOf(db, groupId);
    }

    public void ArchiveGroup(long actor, bool companyAdmin, long groupId, bool archived)
    {
        using var db = Open();
        // Archived groups are allowed here, which is what makes unarchiving possible.
        LiveGroup(db, groupId, true);
        NeedGroupAdmin(db, groupId, actor, companyAdmin);
        Run(db, "UPDATE chat_groups SET archived = $a WHERE id = $g", ("$a", archived ? 1 : 0), ("$g", groupId));
        // Archiving drops pending requests, and unarchiving does not bring them back.
        if (archived) Run(db, "DELETE FROM group_requests WHERE group_id = $g", ("$g", groupId));
    }

    /// <summary>may this person send into this conversation right now</summary>
    public bool CanPost(string convo, long sender)
    {
        // Family and direct chats are never refused here; Add checks membership of those through
        // Participants.
        if (!TryParseGroup(convo, out var id)) return true;
        using var db = Open();
        var g = GroupOf(db, id);
        // A missing or archived group takes no posts.
        if (g == null || g.Archived) return false;
        var role = RoleIn(db, id, sender);
        // The sender must be a member; for example, with post_by "admins", a member whose role is
        // "member" gets false.
        return role != null && (g.PostBy == "everyone" || role == "admin");
    }

    /// <summary>called whenever the people behind Connect change: a group whose admins are all
    /// gone still has to have an admin among its active members, or it can never change again</summary>
    public void GroupsAfterPeopleChanged()
    {
        using var db = Open();
        var ids = new List<long>();
        using (var q = db.CreateCommand())
        {
            // Only groups with at least one active member are checked.
            q.CommandText = "SELECT DISTINCT group_id FROM group_members m JOIN people p ON p.user_id = m.user_id AND p.active = 1";
            using var r = q.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        // Only active admins count here, so a group whose admins are all inactive gets its
        // earliest-joined active member promoted. The inactive admins keep their role.
        foreach (var id in ids)
            if (Convert.ToInt64(Scalar(db,
                    "SELECT COUNT(*) FROM group_members m JOIN people p ON p.user_id = m.user_id AND p.active = 1 WHERE m.group_id = $g AND m.role = 'admin'",
                    ("$g", id))) == 0)
                Run(db, @"UPDATE group_members SET role = 'admin' WHERE group_id = $g AND user_id = (
SELECT m.user_id FROM group_members m JOIN people p ON p.user_id = m.user_id AND p.active = 1 WHERE m.group_id = $g ORDER BY m.joined_at LIMIT 1)",
                    ("$g", id));
    }

    // ---------- starred messages ----------

    void InitMarksSchema(SqliteConnection db)
    {
        // One star per person per message; the (user_id, at) index serves the per-viewer ordering
        // used by Starred.
        Run(db, @"CREATE TABLE IF NOT EXISTS stars(
    user_id INTEGER NOT NULL,
    msg_id  INTEGER NOT NULL,
    at      TEXT NOT NULL,
    PRIMARY KEY (user_id, msg_id));
CREATE INDEX IF NOT EXISTS idx_stars_user ON stars(user_id, at);");
    }

    // ---------- editing and pinning ----------

    public (string Convo, List<long> Participants, string EditedAt, string Text)? Edit(
        long id, long viewer, string text, out string problem)
    {
        // This default problem is returned for a message that is missing, deleted or no longer
        // visible to the viewer.
        problem = "That message is not there any more.";
        // Null and all-space text both end up empty and are refused; longer text is then clipped
        // like a new message.
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) { problem = "A message cannot be empty."; return null; }
        if (text.Length > MaxTextLength) text = text[..MaxTextLength];
        using var db = Open();
        string convo; string kind;
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT convo, sender_user, kind, deleted FROM messages WHERE id = $id";
            q.Parameters.AddWithValue("$id", id);
            using var r = q.ExecuteReader();
            // A missing or deleted message gives the default problem.
            if (!r.Read() || r.GetInt64(3) != 0) return null;
            if (r.GetInt64(1) != viewer) { problem = "You can only edit your own messages."; return null; }
            convo = r.GetString(0); kind = r.GetString(2);
        }
        if (kind != "text") { problem = "Only text messages can be edited."; return null; }
        var participants = Participants(convo);
        // A sender no longer in the chat, for example after leaving the group, cannot edit.
        if (!participants.Contains(viewer)) return null;
        // A chat with any external participant refuses edits.
        if (participants.Any(IsExternal)) { problem = "Messages to people of other companies cannot be edited yet."; return null; }
        // The same timestamp is stored and returned, so callers can pass on exactly the stored
        // value.
        var at = Now();
        Run(db, "UPDATE messages SET body = $b, edited_at = $at WHERE id = $id",
            ("$b", text), ("$at", at), ("$id", id));
        return (convo, participants, at, text);
    }

    public (string Convo, List<long> Participants, string PinnedAt)? PinMessage(
        long id, long viewer, bool on, out string problem)
    {
        problem = "That message is not there any more.";
        // CanSee rejects deleted messages, non-participants and messages the viewer has cleared.
        if (!CanSee(viewer, id)) return null;
        using var db = Open();
        var convo = (string)Scalar(db, "SELECT convo FROM messages WHERE id = $id", ("$id", id));
        var participants = Participants(convo);
        if (on)
        {
            // A message that is already pinned can be pinned again even at the cap. For example,
            // with 10 pinned, re-pinning one of them passes, while pinning an eleventh is refused.
            var wasPinned = Scalar(db, "SELECT pinned_at FROM messages WHERE id = $id", ("$id", id)) is string;
            var count = Convert.ToInt64(Scalar(db,
                "SELECT COUNT(*) FROM messages WHERE convo = $c AND pinned_at IS NOT NULL AND deleted = 0",
                ("$c", convo)));
            if (!wasPinned && count >= MaxPinned)
            {
                problem = $"A chat can have {MaxPinned} pinned messages. Unpin one first.";
                return null;
            }
            var at = Now();
            // COALESCE keeps the first pin time and pinner when the message is pinned again.
            Run(db, "UPDATE messages SET pinned_at = COALESCE(pinned_at, $at), pinned_by = COALESCE(pinned_by, $u) WHERE id = $id",
                ("$at", at), ("$u", viewer), ("$id", id));
            // Reads back what is stored, which is the original time when the message was already
            // pinned.
            var pinned = Scalar(db, "SELECT pinned_at FROM messages WHERE id = $id", ("$id", id)) as string;
            return (convo, participants, pinned);
        }
        // Any participant who can see the message may unpin it, and no pin time is returned.
        Run(db, "UPDATE messages SET pinned_at = NULL, pinned_by = NULL WHERE id = $id", ("$id", id));
        return (convo, participants, null);
    }

    /// <summary>Pins a chat to the top of the viewer's list, until they unpin it or hide the
    /// chat.</summary>
    public void SetPinned(long viewer, string convo, bool pinned)
    {
        using var db = Open();
        // pinned_at here is UTC ticks stored as an integer, unlike the text times elsewhere.
        // Pinning again moves the chat to the current time, and Conversations orders pinned chats
        // by that number.
        if (pinned)
            Run(db, @"INSERT INTO pins(user_id, convo, pinned_at) VALUES($u, $c, $t)
ON CONFLICT(user_id, convo) DO UPDATE SET pinned_at = excluded.pinned_at",
                ("$u", viewer), ("$c", convo), ("$t", DateTime.UtcNow.Ticks));
        else Run(db, "DELETE FROM pins WHERE user_id = $u AND convo = $c", ("$u", viewer), ("$c", convo));
    }

    /// <summary>Whether the viewer may see this message: it is not deleted, the viewer is in its
    /// chat, and they have not cleared past it.</summary>
    public bool CanSee(long viewer, long id)
    {
        using var db = Open();
        // A deleted message counts as not there.
        var convo = Scalar(db, "SELECT convo FROM messages WHERE id = $id AND deleted = 0",
            ("$id", id)) as string;
        if (convo == null) return false;
        if (!Participants(convo).Contains(viewer)) return false;
        // The clear point defaults to 0. With up_to 120, message 120 is hidden and 121 is visible.
        var upTo = Convert.ToInt64(Scalar(db,
            "SELECT COALESCE(MAX(up_to), 0) FROM clears WHERE user_id = $u AND convo = $c",
            ("$u", viewer), ("$c", convo)));
        return id > upTo;
    }

    Dictionary<string, long> PinsOf(long viewer)
    {
        var pins = new Dictionary<string, long>();
        using var db = Open();
        using var q = db.CreateCommand();
        // Maps each pinned chat to its pin time in ticks, for Conversations to sort by.
        q.CommandText = "SELECT convo, pinned_at FROM pins WHERE user_id = $u";
        q.Parameters.AddWithValue("$u", viewer);
        using var r = q.ExecuteReader();
        while (r.Read()) pins[r.GetString(0)] = r.GetInt64(1);
        return pins;
    }

    public List<ChatMessage> Pinned(long viewer, string convo)
    {
        var list = new List<ChatMessage>();
        using var db = Open();
        using var q = db.CreateCommand();
        // Newest pin first; messages at or below the viewer's clear point and deleted messages are
        // left out.
        q.CommandText = $@"SELECT {MessageColumns} FROM messages WHERE convo = $c
AND pinned_at IS NOT NULL AND deleted = 0
AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = $c), 0)
ORDER BY pinned_at DESC LIMIT $n";
        q.Parameters.AddWithValue("$c", convo);
        q.Parameters.AddWithValue("$v", viewer);
        q.Parameters.AddWithValue("$n", MaxPinned);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(ReadMessage(r));
        return WithStatus(list, viewer);
    }

    public bool Star(long id, long viewer, bool on)
    {
        // False when the viewer may not see the message; starring or unstarring otherwise returns
        // true.
        if (!CanSee(viewer, id)) return false;
        using var db = Open();
        // Starring twice keeps the first star time.
        if (on) Run(db, @"INSERT INTO stars(user_id, msg_id, at) VALUES($u, $m, $at)
ON CONFLICT(user_id, msg_id) DO NOTHING", ("$u", viewer), ("$m", id), ("$at", Now()));
        else Run(db, "DELETE FROM stars WHERE user_id = $u AND msg_id = $m", ("$u", viewer), ("$m", id));
        return true;
    }

    /// <summary>oldest star first would hide the thing you starred most recently, which is
    /// almost always the one you are looking for right now</summary>
    public List<ChatMessage> Starred(long viewer, string convo, int limit = 200)
    {
        // The active people and the viewer's group ids are loaded once and reused for every row's
        // InConversation test.
        var active = People().Select(p => p.UserId).ToHashSet();
        var groups = GroupIdsOf(viewer);
        var list = new List<ChatMessage>();
        using (var db = Open())
        using (var q = db.CreateCommand())
        {
            // Stars are ordered by the time each was made, newest first.
            q.CommandText = $@"SELECT {MessageColumns} FROM messages
WHERE deleted = 0 AND ($c IS NULL OR convo = $c)
AND id IN (SELECT msg_id FROM stars WHERE user_id = $v)
AND id > COALESCE((SELECT c.up_to FROM clears c WHERE c.user_id = $v AND c.convo = messages.convo), 0)
ORDER BY (SELECT at FROM stars s WHERE s.user_id = $v AND s.msg_id = messages.id) DESC LIMIT $n";
            q.Parameters.AddWithValue("$c", (object)convo ?? DBNull.Value);
            q.Parameters.AddWithValue("$v", viewer);
            // Twice the limit is read because rows from chats the viewer is not in are dropped
            // below; with limit 200, up to 400 rows are read.
            q.Parameters.AddWithValue("$n", limit * 2);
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

    static bool IsStarred(SqliteConnection db, long viewer, long id)
    {
        // A viewer of 0 or below, which is Decorate's default, never reads as having starred
        // anything.
        if (viewer <= 0) return false;
        return Scalar(db, "SELECT 1 FROM stars WHERE user_id = $u AND msg_id = $m",
            ("$u", viewer), ("$m", id)) != null;
    }

    // ---------- notifications ----------

    void InitNotifySchema(SqliteConnection db)
    {
        // kept per person, not per device
        Run(db, @"CREATE TABLE IF NOT EXISTS mutes(
    user_id INTEGER NOT NULL,
    convo   TEXT    NOT NULL,
    PRIMARY KEY (user_id, convo));
CREATE TABLE IF NOT EXISTS dnd(
    user_id INTEGER PRIMARY KEY,
    until   TEXT);
CREATE TABLE IF NOT EXISTS message_mentions(
    msg_id  INTEGER NOT NULL,
    user_id INTEGER NOT NULL,
    PRIMARY KEY (msg_id, user_id));
CREATE INDEX IF NOT EXISTS idx_mentions_user ON message_mentions(user_id);");
    }

    public void SetMuted(long user, string convo, bool muted)
    {
        using var db = Open();
        // Muting twice or unmuting an unmuted chat changes nothing.
        if (muted) Run(db, "INSERT INTO mutes(user_id, convo) VALUES($u, $c) ON CONFLICT(user_id, convo) DO NOTHING", ("$u", user), ("$c", convo));
        else Run(db, "DELETE FROM mutes WHERE user_id = $u AND convo = $c", ("$u", user), ("$c", convo));
    }

    public HashSet<string> MutedConvos(long user)
    {
        var set = new HashSet<string>();
        using var db = Open();
        using var q = db.CreateCommand();
        q.CommandText = "SELECT convo FROM mutes WHERE user_id = $u";
        q.Parameters.AddWithValue("$u", user);
        using var r = q.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>
    /// Each call reads the user's whole mute set to answer for one chat.
    /// </summary>
    public bool IsMuted(long user, string convo) => MutedConvos(user).Contains(convo);

    /// <summary>Null turns do-not-disturb off; otherwise it lasts until the given time.</summary>
    public void SetDnd(long user, DateTimeOffset? until)
    {
        using var db = Open();
        if (until == null) Run(db, "DELETE FROM dnd WHERE user_id = $u", ("$u", user));
        else Run(db, @"INSERT INTO dnd(user_id, until) VALUES($u, $t) ON CONFLICT(user_id)
DO UPDATE SET until = $t", ("$u", user), ("$t", until.Value.UtcDateTime.ToString("o")));
    }

    public DateTimeOffset? DndUntil(long user)
    {
        using var db = Open();
        using var q = db.CreateCommand();
        q.CommandText = "SELECT until FROM dnd WHERE user_id = $u";
        q.Parameters.AddWithValue("$u", user);
        var value = q.ExecuteScalar() as string;
        // An unparsable or past end time reads as off, for example an end of 10:00 checked at
        // 10:05. The stale row stays in the table.
        if (value == null || !DateTimeOffset.TryParse(value, out var until) || until <= DateTimeOffset.UtcNow) return null;
        return until;
    }

    /// <summary>the people this text mentions with "@" and their name — longest names first, so
    /// a longer name is looked at before a shorter one it starts with</summary>
    public static List<long> ComputeMentions(string text, IEnumerable<(long UserId, string Name)> roster)
    {
        var found = new List<long>();
        // Null or empty text mentions nobody.
        if (string.IsNullOrEmpty(text)) return found;
        // Blank names are skipped; longer names are tried first, and matching ignores case.
        foreach (var (id, name) in roster.Where(p => !string.IsNullOrWhiteSpace(p.Name)).OrderByDescending(p => p.Name.Length))
        {
            var needle = "@" + name;
            // each occurrence of the name in the text is tested, until one counts.
            for (var at = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(needle, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                // a match only counts at a word boundary, so a short name does not match inside a longer one
                var end = at + needle.Length;
                // Given "Anna" and "Ann" and the text "@Anna hi", "@Anna" is followed by a space
                // and counts. "@Ann" at the same place is followed by "a" and is skipped, so only
                // Anna is found.
                if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '@')) continue;
                // One match is enough for a person; later occurrences are not checked.
                found.Add(id);
                break;
            }
        }
        return found;
    }

    public void SetMentions(long msgId, IEnumerable<long> userIds)
    {
        using var db = Open();
        // Distinct and ON CONFLICT together store each mention once, even when a roster repeats a
        // user.
        foreach (var u in userIds.Distinct())
            Run(db, "INSERT INTO message_mentions(msg_id, user_id) VALUES($m, $u) ON CONFLICT(msg_id, user_id) DO NOTHING",
                ("$m", msgId), ("$u", u));
    }

    // ---------- pinned conversations ----------

    void InitPinSchema(SqliteConnection db)
    {
        // pinned_at is an integer number of ticks, written by SetPinned.
        Run(db, @"CREATE TABLE IF NOT EXISTS pins(
    user_id   INTEGER NOT NULL,
    convo     TEXT NOT NULL,
    pinned_at INTEGER NOT NULL,
    PRIMARY KEY (user_id, convo));");
    }

    // ---------- profiles ----------

    void InitProfilesSchema(SqliteConnection db)
    {
        // Every detail defaults to an empty string, so a row never holds nulls.
        Run(db, @"CREATE TABLE IF NOT EXISTS profiles(
    user_id      INTEGER PRIMARY KEY,
    designation  TEXT NOT NULL DEFAULT '',
    department   TEXT NOT NULL DEFAULT '',
    employee_id  TEXT NOT NULL DEFAULT '',
    company_mail TEXT NOT NULL DEFAULT '');");
    }

    public Dictionary<long, PersonDetails> AllDetails()
    {
        var ret = new Dictionary<long, PersonDetails>();
        using var db = Open();
        using var q = db.CreateCommand();
        // The whole profiles table is read and keyed by user id.
        q.CommandText = "SELECT user_id, designation, department, employee_id, company_mail FROM profiles";
        using var r = q.ExecuteReader();
        while (r.Read())
            ret[r.GetInt64(0)] = new PersonDetails(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4));
        return ret;
    }

    /// <summary>
    /// Reads every profile to pick out one; a user with no row gets blank details.
    /// </summary>
    public PersonDetails DetailsOf(long user) =>
        AllDetails().GetValueOrDefault(user) ?? new PersonDetails(user, "", "", "", "");

    /// <returns>null on success, or a message that should be shown to the person</returns>
    public string SetDetails(PersonDetails d)
    {
        // Null details are treated as empty and outer spaces are removed before the checks.
        var designation = (d.Designation ?? "").Trim();
        var department = (d.Department ?? "").Trim();
        var employeeId = (d.EmployeeId ?? "").Trim();
        var mail = (d.CompanyMail ?? "").Trim();
        // Mail has a limit of 120, but the message names only MaxDetailLength.
        if (designation.Length > MaxDetailLength || department.Length > MaxDetailLength
            || employeeId.Length > MaxDetailLength || mail.Length > 120)
            return $"Each detail may have at most {MaxDetailLength} letters.";
        if (mail.Length > 0)
        {
            // Non-empty mail needs exactly one "@", not at either end, and no space. "a@b" passes,
            // while "a@@b" and "@b" fail; an empty mail skips the check.
            if (mail.Count(c => c == '@') != 1
                || mail.StartsWith('@') || mail.EndsWith('@') || mail.Contains(' '))
                return "The company mail does not look like an email address.";
        }
        using var db = Open();
        // The upsert replaces all four details at once, so a blank field clears what was stored
        // before.
        Run(db, @"INSERT INTO profiles(user_id, designation, department, employee_id, company_mail)
VALUES($u, $d, $p, $e, $m) ON CONFLICT(user_id) DO UPDATE SET designation = $d,
department = $p, employee_id = $e, company_mail = $m",
            ("$u", d.UserId), ("$d", designation), ("$p", department), ("$e", employeeId), ("$m", mail));
        // Null means the details were saved.
        return null;
    }
}
