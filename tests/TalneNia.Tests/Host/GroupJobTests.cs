/*
 * Tests the group jobs through Core's group client against the shared host, checking each step
 * against the group's chat and its drive space. SpaceRole reads a member's role on the group's
 * space from that member's own root drive listing, so space access is checked as the member sees
 * it. The tests cover who may create groups, the open, request and invite join modes, adding,
 * promoting and removing people, handing on the admin role, changing settings, and archiving.
 */
using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>The groups' jobs, through Core's GroupApi against the host as CompanyHost runs it.</summary>
[Collection("host")]
public sealed class GroupJobTests(HostFixture f)
{

    /// <summary>
    /// Returns null when the space is missing from the member's root listing, which the tests read
    /// as having no access.
    /// </summary>
    static async Task<string?> SpaceRole(HostFixture.Member m, GroupInfo g) =>
        (await m.Drive.ListAsync(0)).SingleOrDefault(n => n.Id == g.SpaceId)?.Role;

    [Fact]
    public async Task Only_admins_say_who_may_create_groups()
    {
        var owner = await f.OwnerAsync();
        var bo = await f.JoinAsync(1);
        // A member cannot change the setting (403); the owner can. It is reset to "everyone" in
        // finally, so a failure here cannot leave later tests unable to create groups.
        Assert.Equal(403, await HostFixture.Status(() => bo.Groups.SetWhoMayCreateAsync("admins")));
        await owner.Groups.SetWhoMayCreateAsync("admins");
        try
        {
            Assert.Equal("admins", await bo.Groups.WhoMayCreateAsync());
            Assert.False((await bo.Groups.MineAsync()).canCreate);
            Assert.Equal(403, await HostFixture.Status(() => bo.Groups.CreateAsync(HostFixture.Unique("Mine"), "")));
        }
        finally { await owner.Groups.SetWhoMayCreateAsync("everyone"); }
        Assert.True((await bo.Groups.MineAsync()).canCreate);
    }

    [Fact]
    public async Task An_open_group_is_made_with_its_space_found_and_joined_and_its_chat_is_for_members()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var g = await bo.Groups.CreateAsync(HostFixture.Unique("Open"), "anyone", joinMode: "open");
        // The creator becomes group admin and manager of the space.
        Assert.Equal(("admin", "manager"), (g.MyRole, await SpaceRole(bo, g)));
        Assert.Contains((await bo.Groups.MineAsync()).mine, x => x.Id == g.Id);

        // Before joining, cy cannot post (403) and browsing shows state "none". Joining an open
        // group answers "joined" at once and gives editor on the space.
        Assert.Equal(403, await HostFixture.Status(() => cy.Chat.SendAsync(g.Convo, "may I?")));
        Assert.Equal("none", (await cy.Groups.BrowseAsync(g.Name)).Single().State);
        Assert.Equal("joined", await cy.Groups.JoinAsync(g.Id));
        Assert.Equal("editor", await SpaceRole(cy, g));
        await cy.Chat.SendAsync(g.Convo, "hello group");
        Assert.Contains(await bo.Chat.MessagesAsync(g.Convo), m => m.Body == "hello group");

        // Leaving removes the space from cy's listing and hides the chat, so reading it answers
        // 404.
        await cy.Groups.LeaveAsync(g.Id);
        Assert.Null(await SpaceRole(cy, g));
        Assert.Equal(404, await HostFixture.Status(() => cy.Chat.MessagesAsync(g.Convo)));
    }

    [Fact]
    public async Task A_request_to_join_is_cancelled_or_answered_by_an_admin()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var g = await bo.Groups.CreateAsync(HostFixture.Unique("Asked"), "", joinMode: "request");
        // In request mode, joining answers "requested". Cancelling puts the state back to "none",
        // and a second request is then listed for the admin.
        Assert.Equal("requested", await cy.Groups.JoinAsync(g.Id));
        await cy.Groups.CancelRequestAsync(g.Id);
        Assert.Equal("none", (await cy.Groups.BrowseAsync(g.Name)).Single().State);

        await cy.Groups.JoinAsync(g.Id);
        Assert.Equal(cy.Site.UserId, Assert.Single((await bo.Groups.DetailAsync(g.Id)).Requests!).UserId);
        // cy, still only a requester, sees no Members list and cannot answer requests (403). The
        // admin's approval makes cy a member.
        Assert.Null((await cy.Groups.DetailAsync(g.Id)).Members);
        Assert.Equal(403, await HostFixture.Status(() => cy.Groups.AnswerAsync(g.Id, cy.Site.UserId, true)));
        await bo.Groups.AnswerAsync(g.Id, cy.Site.UserId, true);
        Assert.Equal("member", (await cy.Groups.DetailAsync(g.Id)).Group.State);
    }

    [Fact]
    public async Task Admins_add_promote_and_remove_people_and_their_space_roles_follow()
    {
        var bo = await f.JoinAsync(1);
        var dee = await f.JoinAsync(3);
        var g = await bo.Groups.CreateAsync(HostFixture.Unique("Team"), "", joinMode: "invite");
        // An invite-only group refuses a self-join with 403, so the admin adds people instead.
        Assert.Equal(403, await HostFixture.Status(() => dee.Groups.JoinAsync(g.Id)));
        await bo.Groups.AddAsync(g.Id, dee.Site.UserId);
        Assert.Equal("editor", await SpaceRole(dee, g));
        // Space roles follow group roles: a member is editor, an admin is manager, and removal
        // takes the space away.
        await bo.Groups.SetRoleAsync(g.Id, dee.Site.UserId, "admin");
        Assert.Equal("manager", await SpaceRole(dee, g));
        Assert.Contains((await dee.Groups.DetailAsync(g.Id)).Members!, m => m.UserId == dee.Site.UserId && m.Role == "admin");
        await bo.Groups.RemoveAsync(g.Id, dee.Site.UserId);
        Assert.Null(await SpaceRole(dee, g));
    }

    [Fact]
    public async Task The_last_admin_leaving_makes_the_earliest_joined_active_member_admin()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var dee = await f.JoinAsync(3);
        var g = await bo.Groups.CreateAsync(HostFixture.Unique("Heirs"), "", joinMode: "invite");
        await bo.Groups.AddAsync(g.Id, dee.Site.UserId);
        await bo.Groups.AddAsync(g.Id, cy.Site.UserId);
        // dee leaves the company and a sync runs, so dee, though added first, is no longer active.
        // When bo, the only admin, leaves, the admin role passes to cy.
        await dee.Site.LeaveAsync(f.Settings.CompanyId);
        await f.Host.SyncOnceAsync();
        await bo.Groups.LeaveAsync(g.Id);
        Assert.Contains((await cy.Groups.DetailAsync(g.Id)).Members!, m => m.UserId == cy.Site.UserId && m.Role == "admin");
    }

    [Fact]
    public async Task Settings_change_and_an_archived_group_is_read_only_until_brought_back()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var g = await bo.Groups.CreateAsync(HostFixture.Unique("Draft"), "", joinMode: "open");
        await cy.Groups.JoinAsync(g.Id);
        // Only admins may change settings. The update sets name, description, listing, join mode,
        // who may invite and who may post. The space name follows the new group name, and with
        // posting limited to admins, cy's message is refused.
        Assert.Equal(403, await HostFixture.Status(() => cy.Groups.UpdateAsync(g.Id, "Mine", "", true, "open", "admins", "everyone")));
        var renamed = await bo.Groups.UpdateAsync(g.Id, g.Name + " final", "the real one", false, "request", "members", "admins");
        Assert.Equal((g.Name + " final", "the real one", false, "request", "members", "admins"),
            (renamed.Name, renamed.Description, renamed.Listed, renamed.JoinMode, renamed.InviteBy, renamed.PostBy));
        Assert.Equal(renamed.Name, (await bo.Drive.ListAsync(0)).Single(n => n.Id == g.SpaceId).Name);
        Assert.Equal(403, await HostFixture.Status(() => cy.Chat.SendAsync(g.Convo, "members may not post now")));

        // Archiving drops everyone on the space to viewer, the admin included, and blocks posting
        // even for the admin. Unarchiving gives back manager and the right to post.
        await bo.Groups.ArchiveAsync(g.Id, true);
        Assert.True((await bo.Groups.DetailAsync(g.Id)).Group.Archived);
        Assert.Equal(("viewer", "viewer"), (await SpaceRole(bo, g), await SpaceRole(cy, g)));
        Assert.Equal(403, await HostFixture.Status(() => bo.Chat.SendAsync(g.Convo, "still there?")));
        await bo.Groups.ArchiveAsync(g.Id, false);
        Assert.Equal("manager", await SpaceRole(bo, g));
        await bo.Chat.SendAsync(g.Convo, "back again");
    }
}
