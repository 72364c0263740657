namespace TalneNia.Engine;

/// <summary>What a member asks an admin for when the group is gated — who asked, when, and the
/// name to show.</summary>
public record GroupRequest(long UserId, string Name, string RequestedAt);

/// <summary>The admin-settable columns of one group. Null means "leave it".</summary>
public record GroupChanges(
    string Name,
    string Description,
    bool? Listed,
    string JoinMode,
    string InviteBy,
    string PostBy);

/// <summary>A rejected group operation; Status is the HTTP status the host answers with.</summary>
public sealed class GroupException(string message, int status = 400) : Exception(message)
{
    /// <summary>
    /// Defaults to 400 when the thrower gives no status, so a plain rejection is answered as a bad
    /// request.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>One member's job record. The fields travel together because the person page
/// saves the whole block at once.</summary>
public sealed record PersonDetails(
    long UserId, string Designation, string Department, string EmployeeId, string CompanyMail);

/// <summary>What the service decided about the key for a store: the chain of account keys to
/// try, and whether the store should be encrypted.</summary>
public sealed record DbKeyChoice(IReadOnlyList<byte[]> AccountKeys, bool Encrypt);

/// <summary>A device of the company as the website lists it: its kind ("windows", "android",
/// "web", "host"), its public key, and the person it belongs to.</summary>
public sealed record PairedDevice(long Id, string Type, string? PublicKey, long? UserId, string? UserName, string Name);
