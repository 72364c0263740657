/*
 * Keeps the people allowed on this server, keyed by user id, and swaps the whole list when a new
 * one arrives. IsAdmin counts only the exact roles owner and admin.
 */
using System.Collections.Concurrent;

namespace TalneNia.Host;

/// Who is allowed to use this server. Kept in memory and replaced as a whole.
public sealed class Roster
{
    /// <summary>
    /// A volatile reference to a dictionary that is not changed after it is built, so readers see
    /// the old list or the new one whole.
    /// </summary>
    private volatile Dictionary<long, Person> _people = new();

    public IReadOnlyCollection<Person> All => _people.Values;

    public Person? Get(long userId) => _people.GetValueOrDefault(userId);

    /// Replaces the whole list, as the company server sends it.
    public void Set(IEnumerable<Person> people) =>
        _people = people.ToDictionary(p => p.UserId);

    /// Whether this person may register files, start a relay and change things.
    public static bool IsAdmin(Person? p) => p is not null and { Role: "owner" or "admin" };

    public sealed record Person(long UserId, string Name, string Role);
}
