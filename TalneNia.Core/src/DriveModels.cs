/*
 * Turns server drive JSON into immutable records. DriveItem.From reads each field through three
 * lenient helpers, so a missing or wrongly typed field becomes 0, false or null instead of
 * throwing. The remaining records hold a change-feed page, an upload result and one version's
 * details.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TalneNia.Core;

/// <summary>One drive node, as the server returns it.</summary>
public sealed record DriveItem(
    long Id, long ParentId, string Name, bool IsDir, long Size,
    string? Sha256, long Version, string Mtime, long ModifiedBy,
    bool Deleted, bool Hidden, long Seq, string? Role)
{
    /// <summary>
    /// Only "id" is read with GetProperty, so a node without it throws KeyNotFoundException. A
    /// missing name or mtime becomes an empty string.
    /// </summary>
    public static DriveItem From(JsonElement e) => new(
        Id: e.GetProperty("id").GetInt64(),
        ParentId: Num(e, "parent_id"),
        Name: Str(e, "name") ?? "",
        IsDir: Bool(e, "is_dir"),
        Size: Num(e, "size"),
        Sha256: Str(e, "sha256"),
        Version: Num(e, "version"),
        Mtime: Str(e, "mtime") ?? "",
        ModifiedBy: Num(e, "modified_by"),
        Deleted: Bool(e, "deleted"),
        Hidden: Bool(e, "hidden"),
        Seq: Num(e, "seq"),
        Role: Str(e, "role"));

    /// <summary>
    /// GetInt64 still throws FormatException for a number that has a fraction, such as 1.5, or that
    /// does not fit in a long.
    /// </summary>
    private static long Num(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true counts as true. The string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>One page of the per-drive change feed.</summary>
public sealed record DriveChanges(long Seq, bool More, long Current, IReadOnlyList<DriveItem> Items);

public sealed record UploadReply(DriveItem Node, bool Conflict, DriveItem? ConflictWith);

public sealed record VersionInfo(
    long Version, long Size, string Sha256, string Mtime, long ModifiedBy, string ModifiedByName);
