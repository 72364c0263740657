/*
 * Command-line entry that picks a command from the first argument and defaults to run when none is
 * given. It loads HostSettings, then setup signs in through WebsiteApi and creates a company,
 * invite prints an invitation URL, and run serves a CompanyHost until Ctrl+C. Usage errors exit
 * with 2, and a WebsiteException from any command exits with 1 after printing its message.
 */
using TalneNia.Engine;

namespace TalneNia.Host;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var command = args.FirstOrDefault() ?? "run";
        var settings = HostSettings.Load();
        try
        {
            switch (command)
            {
                case "setup":
                    // args[0] is "setup" itself, so five entries are needed to reach the company
                    // name at args[4].
                    if (args.Length < 5)
                    {
                        Console.Error.WriteLine("Usage: setup <site> <email> <password> \"Company name\"");
                        return 2;
                    }
                    settings.SiteUrl = args[1].TrimEnd('/');
                    // The port is overridden only when the variable parses as an integer;
                    // otherwise the loaded value stays.
                    if (int.TryParse(Environment.GetEnvironmentVariable("WELVALIO_PORT"), out var hport))
                    {
                        settings.Port = hport;
                    }
                    var api = new WebsiteApi(settings);
                    await api.LoginAsync(args[2], args[3]);
                    await api.CreateCompanyAsync(args[4]);
                    Console.WriteLine($"Company \"{settings.CompanyName}\" is ready. Signed in as {settings.UserName}.");
                    return 0;
                case "invite":
                    var role = args.Length > 1 ? args[1] : "member";
                    var url = await new WebsiteApi(settings).InviteAsync(role, 7, 1);
                    Console.WriteLine(url);
                    return 0;
                case "run":
                    // Both the sign-in and a nonzero company id left by setup are required before
                    // serving.
                    if (!settings.SignedIn || settings.CompanyId == 0)
                    {
                        Console.Error.WriteLine("Run setup first.");
                        return 2;
                    }
                    if (int.TryParse(Environment.GetEnvironmentVariable("WELVALIO_PORT"), out var port))
                    {
                        settings.Port = port;
                    }
                    if (int.TryParse(Environment.GetEnvironmentVariable("WELVALIO_RTC_LOG"), out var loglevel))
                    {
                        NativePeer.EnableLog(loglevel, m => Console.WriteLine("[rtc] " + m));
                    }
                    await using (var host = new CompanyHost(settings))
                    {
                        host.Log += Console.WriteLine;
                        await host.StartAsync();
                        Console.WriteLine(
                            $"VeltaLia for \"{settings.CompanyName}\" is serving on port {host.Server.Port}. Press Ctrl+C to stop.");
                        var done = new TaskCompletionSource();
                        // Cancelling the event keeps the process alive, so the await using block
                        // can dispose the host before returning; TrySetResult ignores repeated
                        // presses.
                        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
                        await done.Task;
                    }
                    return 0;
                default:
                    Console.Error.WriteLine("Commands: setup, invite, run");
                    return 2;
            }
        }
        catch (WebsiteException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
}
