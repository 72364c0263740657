/*
 * Holds the group records and builds a GroupInfo from one JSON object of the host's reply, mapping
 * snake_case keys into the record by position.
 */
using System.Text.Json;

namespace TalneNia.Core;

public sealed record GroupInfo(
	long Id, string Convo, string Name, string Description, bool Listed,
	string JoinMode, string InviteBy, string PostBy, bool Archived,
	int Members, long SpaceId, string? MyRole, string State)
{
	/// <summary>
	/// A missing required key throws; a JSON null in a string field falls back to a default such as
	/// request, admins, everyone or none, while my_role is null unless present as a string.
	/// </summary>
	public static GroupInfo From(JsonElement e) => new(
		e.GetProperty("id").GetInt64(),
		e.GetProperty("convo").GetString() ?? "",
		e.GetProperty("name").GetString() ?? "",
		e.GetProperty("description").GetString() ?? "",
		e.GetProperty("listed").GetBoolean(),
		e.GetProperty("join_mode").GetString() ?? "request",
		e.GetProperty("invite_by").GetString() ?? "admins",
		e.GetProperty("post_by").GetString() ?? "everyone",
		e.GetProperty("archived").GetBoolean(),
		e.GetProperty("members").GetInt32(),
		e.GetProperty("space_id").GetInt64(),
		e.TryGetProperty("my_role", out var mr) && mr.ValueKind == JsonValueKind.String
			? mr.GetString() : null,
		e.GetProperty("state").GetString() ?? "none");
}

public sealed record GroupPerson(long UserId, string Name, string Role);
public sealed record GroupRequestInfo(long UserId, string Name);
public sealed record GroupDetail(GroupInfo Group, List<GroupPerson>? Members,
	List<GroupRequestInfo>? Requests);
