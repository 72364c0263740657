using System.Collections.Concurrent;

namespace TalneNia.Engine;

/// <summary>
/// Records when each phone was last seen, so a phone counts as connected if it was seen
/// recently. In-memory on purpose — "connected" is what's happening NOW, so it resets on restart.
/// </summary>
public static class PhoneActivity
{
    private static readonly ConcurrentDictionary<long, DateTime> Last = new();

    public static void Seen(long deviceId, bool local, bool active) => Last[deviceId] = DateTime.UtcNow;

    /// <summary>
    /// Counts phones last seen less than span ago, so a zero span counts none; entries are never
    /// removed.
    /// </summary>
    public static int ConnectedWithin(TimeSpan span)
        => Last.Count(p => DateTime.UtcNow - p.Value < span);
}
