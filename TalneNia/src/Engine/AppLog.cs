namespace TalneNia.Engine;

/// <summary>The host's own log lines, by area, on the console the host runs in.</summary>
public static class AppLog
{
    public static void Info(string area, string message) => Console.WriteLine($"[{area}] {message}");

    public static void Warn(string area, string message) => Console.Error.WriteLine($"[{area}] warning: {message}");
}
