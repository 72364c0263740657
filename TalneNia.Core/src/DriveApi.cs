/*
 * Wraps the host's drive2 HTTP endpoints: each method builds a path or an anonymous body, calls
 * the shared HostConnection, and turns the JSON reply into DriveItem, VersionInfo, ACL tuples or
 * an UploadReply. Uploads resume: the content is hashed, the host is asked how many bytes of that
 * hash it already holds, and only the rest is sent.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalneNia.Core;

public sealed class DriveApi
{
	private readonly HostConnection Host;
	public DriveApi(HostConnection host) { Host = host; }

	public async Task<DriveChanges> ChangesAsync(long after, int limit = 500)
	{
		// Seq and current_seq come from the same reply, so a caller can keep paging with the
		// returned Seq as after until More turns false.
		var e = await Host.GetJsonAsync($"/v1/drive2/changes?after={after}&limit={limit}");
		// More is true while the page ends before the host's current sequence.
		return new DriveChanges(
			e.GetProperty("seq").GetInt64(),
			e.GetProperty("seq").GetInt64() < e.GetProperty("current_seq").GetInt64(),
			e.GetProperty("current_seq").GetInt64(),
			e.GetProperty("nodes").EnumerateArray().Select(DriveItem.From).ToList());
	}

	public async Task<List<DriveItem>> ListAsync(long parent)
	{
		var e = await Host.GetJsonAsync($"/v1/drive2/list?parent={parent}");
		return e.GetProperty("nodes").EnumerateArray().Select(DriveItem.From).ToList();
	}

	public async Task<DriveItem> CreateFolderAsync(long parent, string name) =>
		DriveItem.From(await Host.PostJsonAsync("/v1/drive2/folder",
			new { parent_id = parent, name }));

	public async Task<DriveItem> RenameAsync(long id, string name) =>
		DriveItem.From(await Host.PostJsonAsync("/v1/drive2/rename", new { id, name }));

	public async Task<DriveItem> MoveAsync(long id, long parent, string? name = null) =>
		DriveItem.From(await Host.PostJsonAsync("/v1/drive2/move", new { id, parent_id = parent, name }));

	public Task DeleteAsync(long id) => Host.PostJsonAsync("/v1/drive2/delete", new { id });

	public async Task<List<DriveItem>> BinAsync()
	{
		var e = await Host.GetJsonAsync("/v1/drive2/bin");
		return e.GetProperty("nodes").EnumerateArray().Select(DriveItem.From).ToList();
	}

	public async Task<DriveItem> RestoreAsync(long id) =>
		DriveItem.From(await Host.PostJsonAsync("/v1/drive2/restore", new { id }));

	public async Task<List<VersionInfo>> VersionsAsync(long id)
	{
		var e = await Host.GetJsonAsync($"/v1/drive2/versions/{id}");
		// sha256 and mtime may come back null; modified_by_name is optional and becomes null when
		// absent.
		return e.GetProperty("versions").EnumerateArray().Select(v => new VersionInfo(
			v.GetProperty("version").GetInt64(),
			v.GetProperty("size").GetInt64(),
			v.GetProperty("sha256").GetString(),
			v.GetProperty("mtime").GetString(),
			v.GetProperty("modified_by").GetInt64(),
			v.TryGetProperty("modified_by_name", out var n) ? n.GetString() : null)).ToList();
	}

	public async Task<DriveItem> RestoreVersionAsync(long id, long version) =>
		DriveItem.From(await Host.PostJsonAsync("/v1/drive2/restore_version",
			new { id, version }));

	public async Task SetAclAsync(long id, long user, string role) =>
		await Host.PostJsonAsync("/v1/drive2/acl", new { id, user_id = user, role });

	public async Task<List<(long UserId, string Role)>> AclAsync(long id)
	{
		var c = await Host.GetJsonAsync($"/v1/drive2/acl?id={id}");
		return c.GetProperty("entries").EnumerateArray().Select(e =>
			(e.GetProperty("user_id").GetInt64(), e.GetProperty("role").GetString()!)).ToList();
	}

	/// <summary>Resume probe: bytes of the partial at this hash (0 = none).</summary>
	public Task<long> ReceivedAsync(string sha256) =>
		Host.HeadReceivedAsync("/v1/drive2/part/" + sha256);

	/// <summary>Upload a whole file or one new version of an existing file (node &gt; 0,
	/// base = the last version you saw). Content shorter than Content-Length allows resume.
	/// progress gets the absolute offset in bytes.</summary>
	public async Task<UploadReply> UploadAsync(long parent, string name, Stream content,
		long node = 0, long baseVersion = 0, DateTime? mtime = null,
		Action<long>? progress = null)
	{
		// Rewinding makes the hash cover the whole stream whatever its prior position, so the
		// stream must be seekable; hashing reads to the end, which is why Position is set again
		// below.
		content.Position = 0;
		var hash   = Convert.ToHexString(await SHA256.HashDataAsync(content))
			.ToLowerInvariant();
		var size   = content.Length;
		// Clamped so a larger host count cannot seek past the end: a 1000-byte file with 1200
		// reported gives offset 1000 and nothing left to send.
		var offset = Math.Min(await ReceivedAsync(hash), size);
		content.Position = offset;
		var pathq = $"/v1/drive2/upload?parent={parent}&name={Uri.EscapeDataString(name)}" +
			$"&node={node}&base={baseVersion}";
		var e = await Host.PutAsync(pathq, content, hash, size, offset,
			(mtime ?? DateTime.UtcNow).ToUniversalTime().ToString("o"));
		// Progress is reported once, with the full size, after the PUT returns, not during the
		// transfer.
		progress?.Invoke(size);
		return new UploadReply(
			DriveItem.From(e.GetProperty("node")),
			e.GetProperty("conflict").GetBoolean(),
			e.TryGetProperty("conflict_with", out var cw)
				&& cw.ValueKind == JsonValueKind.Object
				? DriveItem.From(cw) : null);
	}

	/// <summary>Download; version 0 = current. The seek offsets use HTTP Range.</summary>
	public Task<Stream> OpenAsync(long id, long version = 0,
		long? from = null, long? to = null) =>
		Host.GetStreamAsync($"/v1/drive2/file/{id}" +
			(version > 0 ? $"?version={version}" : ""), from, to);

	/// <summary>Download everything into memory.</summary>
	public async Task<byte[]> ReadAllAsync(long id, long version = 0)
	{
		// The whole body is buffered, so memory grows with file size; both streams are disposed on
		// return.
		await using var s = await OpenAsync(id, version);
		using var ms = new MemoryStream();
		await s.CopyToAsync(ms);
		return ms.ToArray();
	}
}
