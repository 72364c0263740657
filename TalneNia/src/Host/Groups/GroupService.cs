using TalneNia.Engine;
using TalneNia.Host.Drive;

namespace TalneNia.Host.Groups;

/// <summary>
/// Groups, over the wire: holds the lock, and tells the people who should hear about what changed
/// - live, on the same server push their chats and calls use. The store it writes has the rules
/// (admin and membership checks, the join ladder, the archive freeze); this owns who is told what,
/// and the one group that exists for every active person.
/// </summary>
public sealed class GroupService(ChatService chat, DriveIndex drive, Roster roster)
{
    /// <summary>
    /// One lock covers every group change, so the store write, the space sync and the notices that
    /// follow it run as a single step and never interleave with another change.
    /// </summary>
    private readonly object _gate = new();
    private ChatStore Store => chat.Store;

    public bool CompanyAdmin(long user) => Roster.IsAdmin(roster.Get(user));

    /// <summary>Mirror a group's people into its space's roster, so its files and its chat share one list.</summary>
    private void SyncSpace(long groupId)
    {
        var g = Store.GetGroup(groupId);
        // A missing group, or one with no space yet (SpaceId 0), has no roster to mirror.
        if (g is null || g.SpaceId == 0)
        {
            return;
        }
        var want = new Dictionary<long, string>();
        foreach (var m in Store.GroupMembers(groupId))
        {
            // Archiving turns everyone into a viewer, group admins included. Otherwise a group
            // admin maps to manager and anyone else to editor.
            want[m.UserId] = g.Archived ? "viewer" : m.Role == "admin" ? "manager" : "editor";
        }
        var have = drive.SpaceRoles(g.SpaceId);
        foreach (var (user, role) in want)
        {
            // Only roles that differ are written, so a sync with nothing changed makes no drive
            // writes.
            if (!have.TryGetValue(user, out var r) || r != role)
            {
                drive.SetSpaceRole(g.SpaceId, user, role);
            }
        }
        // Anyone holding a space role who is not a group member loses it (null role), including
        // people given a role in the space some other way.
        foreach (var user in have.Keys)
        {
            if (!want.ContainsKey(user))
            {
                drive.SetSpaceRole(g.SpaceId, user, null);
            }
        }
    }

    /// <summary>Call this after anything changes who the company's people are, so the right group exists for everyone.</summary>
    public void AfterPeopleChanged()
    {
        lock (_gate)
        {
            Store.GroupsAfterPeopleChanged();
            // Every group is resynced, hidden ones included, because a change in people can alter
            // membership in any of them.
            foreach (var (g, _) in Store.BrowseGroups(0, null, companyAdmin: true)) SyncSpace(g.Id);
        }
    }

    private void Tell(IEnumerable<long> users, string kind, long groupId, object? extra = null)
    {
        // Distinct stops one call from notifying the same person twice. Separate calls can still
        // reach the same person.
        foreach (var user in users.Distinct())
        {
            chat.PublishTo(user, "group", new
            {
                kind,
                group_id = groupId,
                convo = ChatStore.GroupConvo(groupId),
                extra,
            });
        }
    }

    private IEnumerable<long> MembersOf(long groupId) => Store.GroupMembers(groupId).Select(m => m.UserId);

    private IEnumerable<long> AdminsOf(long groupId) =>
        Store.GroupMembers(groupId).Where(m => m.Role == "admin").Select(m => m.UserId);

    public object Describe(ChatGroup g, long viewer, string? state = null) => new
    {
        id = g.Id,
        convo = ChatStore.GroupConvo(g.Id),
        name = g.Name,
        description = g.Description,
        listed = g.Listed,
        join_mode = g.JoinMode,
        invite_by = g.InviteBy,
        post_by = g.PostBy,
        archived = g.Archived,
        members = g.Members,
        space_id = g.SpaceId,
        created_by = g.CreatedBy,
        created_at = g.CreatedAt,
        my_role = Store.GroupRole(g.Id, viewer),
        state = state ?? (Store.GroupRole(g.Id, viewer) is null ? "none" : "member"),
    };

    public List<object> Mine(long viewer) => Store.GroupsOf(viewer).Select(g => Describe(g, viewer)).ToList();

    public List<object> Browse(long viewer, string? query) =>
        Store.BrowseGroups(viewer, query, CompanyAdmin(viewer)).Select(x => Describe(x.Group, viewer, x.State)).ToList();

    /// <summary>A group the viewer belongs to, or can otherwise look into (a company admin, or a listed one publicly).</summary>
    public object Detail(long viewer, long groupId)
    {
        var g = Store.GetGroup(groupId) ?? throw new GroupException("No such group.", 404);
        var role = Store.GroupRole(groupId, viewer);
        bool admin = CompanyAdmin(viewer);
        // An unlisted group the viewer cannot see gets the same 404 as a missing one, so its
        // existence is not revealed.
        if (role is null && !admin && !g.Listed)
        {
            throw new GroupException("No such group.", 404);
        }
        // The member list goes only to members and company admins. Pending requests go only to
        // group admins and company admins.
        return new
        {
            group = Describe(g, viewer),
            members = (role is not null || admin) ? Store.GroupMembers(groupId).Select(m => new { user_id = m.UserId, name = m.Name, role = m.Role, joined_at = m.JoinedAt }).ToList() : null,
            requests = (role == "admin" || admin) ? Store.GroupRequests(groupId).Select(r => new { user_id = r.UserId, name = r.Name, requested_at = r.RequestedAt }).ToList() : null,
        };
    }

    /// <summary>Whether this person makes new groups themselves or needs a company admin to.</summary>
    public bool MayCreate(long user) => Store.MayCreateGroups(CompanyAdmin(user));

    public object Create(long creator, string name, string description, bool listed, string joinMode, string inviteBy, string postBy)
    {
        lock (_gate)
        {
            var id = Store.CreateGroup(creator, CompanyAdmin(creator), name, description, listed, joinMode, inviteBy, postBy);
            var group = Store.GetGroup(id)!;
            // The space must be attached before SyncSpace, which does nothing while SpaceId is 0.
            Store.SetGroupSpace(id, drive.CreateSpace(group.Name).Id);
            SyncSpace(id);
            Tell([creator], "added", id);
            if (listed)
            {
                // A listed group is announced to everyone else on the roster, not just its
                // members.
                Tell(roster.All.Select(p => p.UserId).Where(u => u != creator), "listed", id);
            }
            return Describe(Store.GetGroup(id)!, creator);
        }
    }

    /// <summary>
    /// A group for a call that has none, so it can be called into while it is on.
    /// Derived from the people on the call; if that name is taken, given a number on the end.
    /// </summary>
    public string? CreateForCall(long creator, IEnumerable<long> members)
    {
        // Duplicates are removed so nobody on the call is added twice.
        var people = members.Distinct().ToList();
        var names = people.Select(u => roster.Get(u)?.Name ?? "Someone").ToList();
        // For example, people A, B, C and D give "Call: A, B, C…".
        var title = "Call: " + string.Join(", ", names.Take(3)) + (names.Count > 3 ? "…" : "");
        lock (_gate)
        {
            // Tries the bare title, then "(2)" through "(6)". If all six are taken, it gives up
            // with null.
            for (int n = 1; n <= 6; n++)
            {
                var name = n == 1 ? title : $"{title} ({n})";
                try
                {
                    // Call groups are unlisted and invite-only. Only admins invite, and everyone
                    // may post.
                    var id = Store.CreateGroup(creator, CompanyAdmin(creator), name, "Made for a call", false, "invite", "admins", "everyone");
                    var group = Store.GetGroup(id)!;
                    Store.SetGroupSpace(id, drive.CreateSpace(group.Name).Id);
                    SyncSpace(id);
                    Tell([creator], "added", id);
                    foreach (var u in people.Where(u => u != creator))
                    {
                        // Add takes _gate again. A C# lock is re-entrant on the same thread, so
                        // this nested lock does not block. Someone who cannot be added, such as a
                        // meeting's guest, is left out: the group is made and is the call's chat.
                        try { Add(creator, id, u); }
                        catch (GroupException) { }
                    }
                    return ChatStore.GroupConvo(id);
                }
                catch (GroupException e) when (e.Message.Contains("already exists"))
                {
                    // A title taken - try the next number on the end.
                }
                catch (GroupException)
                {
                    return null;
                }
            }
            return null;
        }
    }

    public string Join(long user, long groupId)
    {
        lock (_gate)
        {
            var outcome = Store.JoinGroup(user, CompanyAdmin(user), groupId);
            // Any outcome other than "joined" is sent to the group's admins as a request.
            if (outcome == "joined")
            {
                SyncSpace(groupId);
                // Read after the join, so the joiner is among those told.
                Tell(MembersOf(groupId), "member_joined", groupId, new { user_id = user });
            }
            else
            {
                Tell(AdminsOf(groupId), "request", groupId, new { user_id = user });
            }
            return outcome;
        }
    }

    public void CancelRequest(long user, long groupId)
    {
        lock (_gate)
        {
            Store.CancelRequest(user, groupId);
        }
    }

    public void Add(long actor, long groupId, long target)
    {
        lock (_gate)
        {
            Store.AddToGroup(actor, CompanyAdmin(actor), groupId, target);
            SyncSpace(groupId);
            Tell([target], "added", groupId);
            // The target is a member by now, so they hear both "added" and "member_joined".
            Tell(MembersOf(groupId), "member_joined", groupId, new { user_id = target });
        }
    }

    public void Answer(long actor, long groupId, long target, bool accept)
    {
        lock (_gate)
        {
            Store.AnswerGroupRequest(actor, CompanyAdmin(actor), groupId, target, accept);
            SyncSpace(groupId);
            Tell([target], accept ? "added" : "declined", groupId);
            if (accept)
            {
                Tell(MembersOf(groupId), "member_joined", groupId, new { user_id = target });
            }
        }
    }

    public void Remove(long actor, long groupId, long target)
    {
        lock (_gate)
        {
            Store.RemoveFromGroup(actor, CompanyAdmin(actor), groupId, target);
            SyncSpace(groupId);
            Tell([target], "removed", groupId);
            // Read after the removal, so the removed person hears only "removed".
            Tell(MembersOf(groupId), "member_left", groupId, new { user_id = target });
        }
    }

    public void Leave(long user, long groupId)
    {
        lock (_gate)
        {
            Store.LeaveGroup(user, groupId);
            SyncSpace(groupId);
            Tell([user], "removed", groupId);
            Tell(MembersOf(groupId), "member_left", groupId, new { user_id = user });
        }
    }

    public void SetRole(long actor, long groupId, long target, string role)
    {
        lock (_gate)
        {
            Store.SetGroupRole(actor, CompanyAdmin(actor), groupId, target, role);
            SyncSpace(groupId);
            Tell(MembersOf(groupId), "updated", groupId);
        }
    }

    public object Update(long actor, long groupId, GroupChanges changes)
    {
        lock (_gate)
        {
            // Read before the update so a rename can be detected. The space is renamed only if the
            // name changed and a space exists.
            var before = Store.GetGroup(groupId);
            var g = Store.UpdateGroup(actor, CompanyAdmin(actor), groupId, changes);
            if (before is not null && before.Name != g.Name && g.SpaceId != 0)
            {
                drive.RenameSpace(g.SpaceId, g.Name);
            }
            Tell(MembersOf(groupId), "updated", groupId);
            return Describe(g, actor);
        }
    }

    public void Archive(long actor, long groupId, bool archived)
    {
        lock (_gate)
        {
            // The members are collected before the store call, so the notice goes to whoever
            // belonged at that moment.
            var people = MembersOf(groupId).ToList();
            Store.ArchiveGroup(actor, CompanyAdmin(actor), groupId, archived);
            SyncSpace(groupId);
            Tell(people, "updated", groupId);
        }
    }

    /// <summary>
    /// Falls back to "everyone" when no setting is stored.
    /// </summary>
    public string WhoMayCreate => Store.Setting("groups_create", "everyone");

    /// <summary>Whether everyone or only a company admin may make a group - an admin only, since it changes who may create groups.</summary>
    public void SetWhoMayCreate(long actor, string value)
    {
        if (!CompanyAdmin(actor))
        {
            throw new GroupException("Only the company's owner and admins can change that.", 403);
        }

        if (value is not ("everyone" or "admins"))
        {
            throw new GroupException("groups_create must be everyone or admins.", 400);
        }

        Store.SetSetting("groups_create", value);
    }
}
