using System.Text.Json;

namespace TalneNia.Core;

/// <summary>
/// Group operations over an authorized <see cref="HostConnection"/>, on the host's
/// <c>/v1/groups</c> routes.
/// </summary>
public sealed class GroupApi
{
	private readonly HostConnection _host;

	public GroupApi(HostConnection host) => _host = host;

	/// <summary>The groups this person is in, and whether they may make new ones.</summary>
	public async Task<(List<GroupInfo> mine, bool canCreate)> MineAsync()
	{
		var e = await _host.GetJsonAsync("/v1/groups");
		return (e.GetProperty("groups").EnumerateArray().Select(GroupInfo.From).ToList(),
			e.GetProperty("may_create").GetBoolean());
	}

	/// <summary>"everyone" or "admins".</summary>
	public async Task<string> WhoMayCreateAsync() =>
		(await _host.GetJsonAsync("/v1/groups/settings")).GetProperty("groups_create").GetString() ?? "everyone";

	public Task SetWhoMayCreateAsync(string who) =>
		_host.PostJsonAsync("/v1/groups/settings", new { groups_create = who });

	/// <summary>Groups this person can find, each with their state in it (none, requested, member).</summary>
	public async Task<List<GroupInfo>> BrowseAsync(string query)
	{
		var e = await _host.GetJsonAsync("/v1/groups/browse?q=" + Uri.EscapeDataString(query));
		return e.GetProperty("groups").EnumerateArray().Select(GroupInfo.From).ToList();
	}

	public async Task<GroupInfo> CreateAsync(string name, string description, bool isPublic = true,
		string joinMode = "request", string inviteBy = "admins", string postBy = "everyone") =>
		GroupInfo.From(await _host.PostJsonAsync("/v1/groups", new
		{
			name, description, listed = isPublic, join_mode = joinMode, invite_by = inviteBy, post_by = postBy,
		}));

	/// <summary>The group, with its members and requests; either list is null when it is hidden from this person.</summary>
	public async Task<GroupDetail> DetailAsync(long id)
	{
		var e = await _host.GetJsonAsync($"/v1/groups/{id}");
		return new GroupDetail(GroupInfo.From(e.GetProperty("group")),
			e.TryGetProperty("members", out var m) && m.ValueKind == JsonValueKind.Array
				? m.EnumerateArray().Select(p => new GroupPerson(p.GetProperty("user_id").GetInt64(),
					p.GetProperty("name").GetString() ?? "", p.GetProperty("role").GetString() ?? "member")).ToList()
				: null,
			e.TryGetProperty("requests", out var r) && r.ValueKind == JsonValueKind.Array
				? r.EnumerateArray().Select(p => new GroupRequestInfo(p.GetProperty("user_id").GetInt64(),
					p.GetProperty("name").GetString() ?? "")).ToList()
				: null);
	}

	/// <summary>"joined", or "requested" when the group's admins decide.</summary>
	public async Task<string> JoinAsync(long id) =>
		(await _host.PostJsonAsync($"/v1/groups/{id}/join", new { })).GetProperty("status").GetString() ?? "";

	public Task CancelRequestAsync(long id) => _host.PostJsonAsync($"/v1/groups/{id}/cancel-request", new { });

	public Task LeaveAsync(long id) => _host.PostJsonAsync($"/v1/groups/{id}/leave", new { });

	public Task AddAsync(long id, long userId) => _host.PostJsonAsync($"/v1/groups/{id}/add", new { user_id = userId });

	public Task AnswerAsync(long id, long userId, bool accept) =>
		_host.PostJsonAsync($"/v1/groups/{id}/answer", new { user_id = userId, accept });

	public Task RemoveAsync(long id, long userId) => _host.PostJsonAsync($"/v1/groups/{id}/remove", new { user_id = userId });

	/// <summary>"admin" or "member".</summary>
	public Task SetRoleAsync(long id, long userId, string role) =>
		_host.PostJsonAsync($"/v1/groups/{id}/role", new { user_id = userId, role });

	public async Task<GroupInfo> UpdateAsync(long id, string name, string description, bool listed,
		string joinMode, string inviteBy, string postBy) =>
		GroupInfo.From(await _host.PostJsonAsync($"/v1/groups/{id}/update", new
		{
			name, description, listed, join_mode = joinMode, invite_by = inviteBy, post_by = postBy,
		}));

	public Task ArchiveAsync(long id, bool archived) => _host.PostJsonAsync($"/v1/groups/{id}/archive", new { archived });
}
