using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Website;

/// <summary>Signing in, a hosted company and a code redeemed, through WebsiteClient against the stand-in.</summary>
public sealed class SignInTests(WebsiteFixture web) : IClassFixture<WebsiteFixture>
{
    [Fact]
    public async Task A_code_from_the_host_brings_a_member_who_then_sees_the_host()
    {
        using var key = new DeviceKey();
        var host = await web.SignInAsync(0, "host", key);
        var created = await host.CallAsync(new { action = "company_create", name = "Harbour", host_port = 47901 });
        var id = created.GetProperty("company").GetProperty("id").GetInt64();
        await host.CallAsync(new { action = "heartbeat", lan_hosts = new[] { "192.0.2.10" }, host_port = 47901, public_host = (string?)null });
        var code = await host.InviteAsync();

        var bo = await web.SignInAsync(1);
        Assert.Equal((web.Accounts[1].Id, web.Accounts[1].Name), (bo.UserId, bo.UserName));
        var joined = await bo.JoinAsync(code!);
        Assert.Equal((id, "Harbour", "member"), (joined.Id, joined.Name, joined.Role));

        var company = Assert.Single(await bo.HeartbeatAllAsync());
        var seen = company.Host!;
        Assert.Equal((id, host.DeviceId, key.PublicKey, 47901, "192.0.2.10"), (company.Id, seen.DeviceId, seen.PublicKey, seen.Port, Assert.Single(seen.LanHosts)));
        Assert.InRange(seen.SeenAgoSeconds!.Value, 0, 5);
    }

    [Fact]
    public async Task A_wrong_password_a_used_up_code_and_a_bad_token_are_refused()
    {
        var wrong = await Assert.ThrowsAsync<WebsiteException>(() =>
            new WebsiteClient(web.Site).LoginAsync(web.Accounts[2].Email, "wrong", "windows", "PC", new DeviceKey().PublicKey));
        Assert.Equal(401, wrong.Status);

        var cy = await web.SignInAsync(2);
        var code = await cy.InviteAsync(uses: 1, companyId: await new NetworkApi(cy).RegisterAsync("One Seat"));
        await (await web.SignInAsync(3)).JoinAsync(code!);
        var dee = await web.SignInAsync(4);
        Assert.Equal(410, (await Assert.ThrowsAsync<WebsiteException>(() => dee.JoinAsync(code!))).Status);
        Assert.Empty(await dee.HeartbeatAllAsync());

        var stale = await Assert.ThrowsAsync<WebsiteException>(() => new WebsiteClient(web.Site, "not-a-token").HeartbeatAllAsync());
        Assert.Equal(401, stale.Status);
    }
}
