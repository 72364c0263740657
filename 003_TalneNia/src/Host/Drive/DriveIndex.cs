using System.Security.Cryptography;
using TalneNia.Engine;
using Microsoft.Data.Sqlite;

namespace TalneNia.Host.Drive;

/// <summary>
/// One node in the tree - a folder or a file.
/// </summary>
public sealed record DriveNode(
    long Id,
    long ParentId,
    string Name,
    bool IsDir,
    long Size,
    string Sha256,
    long Version,
    string Mtime,
    long ModifiedBy,
    bool Deleted,
    long Seq);

/// <summary>One prior version of a file's contents.</summary>
public sealed record FileVersion(long NodeId, long Version, long Size, string Sha256, string Mtime, long ModifiedBy, string StoredAt);

/// <summary>A change the caller broke a rule about - carries the HTTP status it should surface as.</summary>
public sealed class DriveException(string message, int status = 400, string? code = null) : Exception(message)
{
    /// <summary>
    /// Status defaults to 400 when the thrower passes none. Code is an optional extra tag alongside
    /// it and may be null.
    /// </summary>
    public int Status { get; } = status;
    public string? Code { get; } = code;
}
