/*
 * Drives NetworkApi against the WebsiteFixture, signing in accounts by index and checking company
 * registration and joining, e-mail invitations and contact requests from both sides. Each test
 * uses its own pair of accounts (0–1, 2–3, 4–5), so the shared fixture state never adds items to
 * another test's Single assertions.
 */
using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Website;

/// <summary>Companies, invitations and contacts, through NetworkApi against the stand-in.</summary>
public sealed class NetworkTests(WebsiteFixture web) : IClassFixture<WebsiteFixture>
{
    /// <summary>
    /// Signs in fixture account n and wraps its session in a NetworkApi.
    /// </summary>
    async Task<NetworkApi> As(int n) => new(await web.SignInAsync(n));

    [Fact]
    public async Task An_open_company_is_registered_found_and_joined()
    {
        var ana = await As(0);
        var id = await ana.RegisterAsync("Open Works", open: true);
        var mine = Assert.Single(await ana.CompaniesAsync());
        // A new company has its creator as owner, the open join rule and one member, and with no
        // host it has no HostSeenAgo.
        Assert.Equal((id, "owner", "open", 1, false, null), (mine.Id, mine.Role, mine.JoinRule, mine.Members, mine.HasHost, mine.HostSeenAgo));

        var bo = await As(1);
        // A lower-case fragment of "Open Works" finds the company, which is not yet joined.
        var found = Assert.Single(await bo.BrowseAsync("open w"));
        Assert.Equal((id, false), (found.Id, found.Joined));
        await bo.JoinOpenAsync(id);
        var joined = Assert.Single(await bo.CompaniesAsync());
        Assert.Equal((id, "member"), (joined.Id, joined.Role));
        var after = Assert.Single(await bo.BrowseAsync(""));
        // After joining, the company shows two members and is marked joined.
        Assert.Equal((2, true), (after.Members, after.Joined));
    }

    [Fact]
    public async Task An_invitation_by_e_mail_is_listed_then_accepted()
    {
        var cy = await As(2);
        var id = await cy.RegisterAsync("Quiet Ltd");
        // Inviting by e-mail returns the invitee's account name.
        Assert.Equal(web.Accounts[3].Name, await cy.InviteByEmailAsync(id, web.Accounts[3].Email));

        var dee = await As(3);
        var invitation = Assert.Single(await dee.InvitationsAsync());
        Assert.Equal((id, "Quiet Ltd", "member", web.Accounts[2].Name),
            (invitation.CompanyId, invitation.CompanyName, invitation.Role, invitation.InvitedBy));
        await dee.AnswerInvitationAsync(invitation.InviteId, accept: true);
        // Accepting removes the invitation from the list and adds the company to the account's
        // companies.
        Assert.Empty(await dee.InvitationsAsync());
        Assert.Equal(id, Assert.Single(await dee.CompaniesAsync()).Id);
    }

    [Fact]
    public async Task A_contact_goes_from_request_to_accepted()
    {
        var (eli, fay) = (await As(4), await As(5));
        var (eliId, fayMail) = (web.Accounts[4].Id, web.Accounts[5].Email);
        Assert.Equal((web.Accounts[5].Id, web.Accounts[5].Name), await eli.FindByEmailAsync(fayMail));
        Assert.Equal("pending", await eli.AskContactAsync(fayMail));
        // While the request is pending, the asker sees it as outgoing and the other side sees it
        // as incoming.
        Assert.Equal(("outgoing", "incoming"), (Assert.Single(await eli.ContactsAsync()).Status, Assert.Single(await fay.ContactsAsync()).Status));

        await fay.AcceptContactAsync(eliId);
        // Fay accepts by Eli's user id, and the contact then shows as accepted on Eli's side.
        Assert.Equal("accepted", Assert.Single(await eli.ContactsAsync()).Status);
    }
}
