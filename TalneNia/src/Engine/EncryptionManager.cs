using System.Security.Cryptography;

namespace TalneNia.Engine;

/// <summary>
/// Owns everything about how user data is keyed.
///
/// Every encrypted store uses the HOST key. The shape is designed so adding a per-user key
/// is not a rewrite:
///   - <c>KeyForUser</c> is the single place that returns the key for a chat file / user;
///     only the host owner currently has a key.
///   - Chat files route through <see cref="KeyForNewChatFile"/>, which returns the key together
///     with the owner recorded for the file.
/// </summary>
public sealed class EncryptionManager
{
    /// <summary>
    /// KeyForUser and KeyForNewChatFile hand out this same array, so a caller that changes its
    /// bytes changes the key for every store.
    /// </summary>
    private readonly byte[] hostKey;   // also used as the database key

    /// <summary>
    /// Only this owner id gets a key from KeyForUser; any other id, or null, gets null.
    /// </summary>
    public const long HostOwner = 4000000000L;

    public EncryptionManager(byte[] hostKey) => this.hostKey = hostKey;

    /// <summary>
    /// The key for any per-item (per-user) encrypted surface. Returns the host key for the
    /// host owner and null for any other (or missing) owner.
    /// </summary>
    public byte[]? KeyForUser(long? owner)
        => owner == HostOwner ? hostKey : null;

    /// <summary>The same key, as a resolver delegate for decrypt layers.</summary>
    public Func<long?, byte[]?> Resolver => KeyForUser;

    /// <summary>
    /// Key for a new chat message file, and the user id recorded in its prefix.
    /// Returns (key, ownerUserId).
    /// </summary>
    public (byte[] key, long owner)? KeyForNewChatFile(long senderUser)
        => (hostKey, HostOwner);

    /// <summary>The database key candidates.</summary>
    public DbKeyChoice DbKeys() => new([hostKey], true);
}
