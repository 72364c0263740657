/*
 * Holds guest tickets in memory, each with a name, a convo value and an expiry three minutes after
 * it was first added. SetPending registers tickets and prunes stale ones, while TryClaim consumes
 * a ticket.
 */
using System.Collections.Concurrent;
namespace TalneNia.Host.Calls;

/// <summary>Short-lived guest tickets for a specific meeting link.</summary>
public static class MeetingGuests
{
    private sealed record Pending(string Name, string Convo, DateTimeOffset Expires);
    private static readonly ConcurrentDictionary<string, Pending> _pending = new();
    /// <summary>Adds new guest tickets and drops expired ones that are no longer listed.</summary>
    public static void SetPending(IEnumerable<(string ticket,string name,string convo)> tickets)
    {
        var fresh = new HashSet<string>();
        foreach (var (ticket, name, convo) in tickets)
        {
            fresh.Add(ticket);
            // TryAdd keeps an existing entry, so listing a ticket again does not extend its
            // expiry.
            _pending.TryAdd(ticket, new(name, convo, DateTimeOffset.UtcNow.AddMinutes(3)));
        }
        // A ticket is pruned only when this call omits it and it has already expired.
        foreach (var ticket in _pending.Keys.ToList()) if (!fresh.Contains(ticket) && _pending.TryGetValue(ticket,out var p)&&p.Expires<DateTimeOffset.UtcNow) _pending.TryRemove(ticket,out _);
    }
    public static bool TryClaim(string ticket,out string name,out string convo)
    {
        // The ticket is removed before the expiry check, so an expired one is discarded when
        // someone tries to claim it.
        if (_pending.TryRemove(ticket, out var p) && p.Expires > DateTimeOffset.UtcNow) { name = p.Name; convo = p.Convo; return true; }
        name = ""; convo = ""; return false;
    }
}
