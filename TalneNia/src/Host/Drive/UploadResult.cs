/*
 * Bundles a drive node with a conflict flag and an optional conflicting node.
 */
namespace TalneNia.Host.Drive;

/// <summary>
/// Being a record, instances compare equal when all three values match.
/// </summary>
public sealed record UploadResult(DriveNode Node, bool Conflict, DriveNode? ConflictWith);
