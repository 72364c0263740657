using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TalneNia.Core;
using TalneNia.Website;
using Xunit;

namespace TalneNia.Tests;

/// <summary>
/// The website stand-in (stubs/website) started in this process on a free loopback port, with
/// a fresh state and the accounts of its seed file, for as long as the test class that takes it.
/// </summary>
public sealed class WebsiteFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>The site's address, as WebsiteClient and HostSettings.SiteUrl take it.</summary>
    public string Site { get; private set; } = "";

    public IReadOnlyList<Account> Accounts { get; private set; } = [];

    public async Task InitializeAsync()
    {
        _app = TalneNia.Website.Site.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        Site = _app.Urls.First();
        Accounts = _app.Services.GetRequiredService<State>().Accounts;
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>Signs the n-th seeded account in, as a new device of the given kind.</summary>
    public async Task<WebsiteClient> SignInAsync(int n, string kind = "windows", DeviceKey? key = null)
    {
        var site = new WebsiteClient(Site);
        await site.LoginAsync(Accounts[n].Email, Accounts[n].Password, kind, kind + " of " + Accounts[n].Name, (key ?? new DeviceKey()).PublicKey);
        return site;
    }
}
