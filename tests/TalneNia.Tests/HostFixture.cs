using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalneNia.Core;
using TalneNia.Host;
using Xunit;

namespace TalneNia.Tests;

/// <summary>
/// A company host as the README starts it: the host program's own `setup` against the website
/// stand-in, then a CompanyHost built and started as `run` does, on a free port. Its members join
/// with an invite code and connect as "windows" devices through Core.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public WebsiteFixture Web { get; } = new();
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "talnenia-test-" + Guid.NewGuid().ToString("N"));
    public HostSettings Settings { get; private set; } = null!;
    public CompanyHost Host { get; private set; } = null!;

    public sealed record Member(WebsiteClient Site, DeviceKey Key, HostConnection Host, ChatApi Chat)
    {
        public DriveApi Drive => new(Host);
        public GroupApi Groups => new(Host);
    }

    /// <summary>A name no other test of this host uses.</summary>
    public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..6];

    /// <summary>The status of the HostException the call throws.</summary>
    public static async Task<int> Status(Func<Task> call) => (await Assert.ThrowsAsync<HostException>(call)).Status;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The host program itself, with this host's data folder and port.</summary>
    public Task<(int Code, string Output)> ProgramAsync(params string[] args)
        => ProgramAsync(DataDir, Settings?.Port ?? FreePort(), args);

    /// <summary>The host program with the given data folder and port, until it exits.</summary>
    public static async Task<(int Code, string Output)> ProgramAsync(string dataDir, int port, params string[] args)
    {
        using var p = StartProgram(dataDir, port, args);
        var output = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, output.Trim());
    }

    /// <summary>The host program started with the given data folder and port; `run` stops only on Ctrl+C.</summary>
    public static Process StartProgram(string dataDir, int port, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(CompanyHost).Assembly.Location);
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["WELVALIO_DATA"] = dataDir;
        start.Environment["WELVALIO_PORT"] = port.ToString();
        return Process.Start(start)!;
    }

    /// <summary>The host program's `setup` for the n-th account's company in a folder of its own,
    /// on a free port and with its TURN server on any free port.</summary>
    public static async Task<HostSettings> SetupAsync(WebsiteFixture web, int n, string company)
    {
        var dir = Path.Combine(Path.GetTempPath(), "talnenia-test-" + Guid.NewGuid().ToString("N"));
        var (code, output) = await ProgramAsync(dir, FreePort(), "setup", web.Site, web.Accounts[n].Email, web.Accounts[n].Password, company);
        Assert.True(code == 0, output);
        var settings = HostSettings.Load(dir);
        settings.TurnPort = 0;
        settings.Save();
        return settings;
    }

    /// <summary>The host program's `run` once it serves; it stops only on Ctrl+C, so the test kills it.</summary>
    public static async Task<Process> RunAsync(HostSettings s)
    {
        var p = StartProgram(s.DataDir, s.Port, "run");
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (await p.StandardOutput.ReadLineAsync(limit.Token) is { } line)
            if (line.Contains("is serving"))
            {
                _ = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                return p;
            }
        throw new InvalidOperationException("run ended: " + await p.StandardError.ReadToEndAsync());
    }

    public async Task InitializeAsync()
    {
        await Web.InitializeAsync();
        var ana = Web.Accounts[0];
        var (code, output) = await ProgramAsync("setup", Web.Site, ana.Email, ana.Password, "Acme");
        Assert.True(code == 0, output);
        Settings = HostSettings.Load(DataDir);
        Settings.TurnPort = 0;
        Host = new CompanyHost(Settings);
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Web.DisposeAsync();
    }

    /// <summary>The n-th seeded account signs in on a new "windows" device, redeems a code from
    /// the host and connects to it once the host has heard of the device.</summary>
    public async Task<Member> JoinAsync(int n)
    {
        var key = new DeviceKey();
        var site = await Web.SignInAsync(n, "windows", key);
        await site.JoinAsync((await Host.Api.InviteAsync())!);
        await Host.SyncOnceAsync();
        return Connect(site, key, site.DeviceId);
    }

    /// <summary>The company's owner, the account that ran setup, on a "windows" device of their own.</summary>
    public async Task<Member> OwnerAsync()
    {
        var key = new DeviceKey();
        var site = await Web.SignInAsync(0, "windows", key);
        await Host.SyncOnceAsync();
        return Connect(site, key, site.DeviceId);
    }

    public Member Connect(WebsiteClient site, DeviceKey key, long deviceId)
    {
        var host = new HostConnection("127.0.0.1", Host.Server.Port, Settings.PublicKey, deviceId, key);
        return new Member(site, key, host, new ChatApi(host));
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;
