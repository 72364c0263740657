using System.Security.Cryptography;
using System.Text.Json;

namespace TalneNia.Core;

/// <summary>
/// Chat operations over an authorized <see cref="HostConnection"/>:
///
/// <code>
///   /v1/chat/conversations      the conversation list, optionally filtered by show
///   /v1/chat/messages           one conversation's thread
///   /v1/chat/send               a text message, carrying a client_id for ack reconciliation
///   /v1/chat/seen               the read marker
///   /v1/chat/react              a reaction
///   /v1/chat/delete             delete a message
///   /v1/chat/upload             resumable upload: HEAD /v1/chat/upload/{hash} reports the bytes
///                               the host already holds
///   /v1/chat/stream             server-sent events, plus connected/denied for this client.
///                               Lost line → reconnect with backoff.
/// </code>
/// </summary>
public sealed class ChatApi
{
	private readonly HostConnection _host;

	public ChatApi(HostConnection host) => _host = host;

	/// <summary>
	/// Returns "" when the property is missing or not a string, so CompanyMail comes back as ""
	/// rather than null.
	/// </summary>
	private static string Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";

	/// <summary>The caller's own row and its company's people — <c>/v1/company</c>.</summary>
	public async Task<(Me me, List<Person> people)> CompanyAsync()
	{
		var e = await _host.GetJsonAsync("/v1/company");
		var m = e.GetProperty("me");
		// A JSON null name or role falls back to "" or "member". A missing property throws
		// KeyNotFoundException.
		var me = new Me(m.GetProperty("user_id").GetInt64(), m.GetProperty("name").GetString() ?? "",
			m.GetProperty("role").GetString() ?? "member", e.GetProperty("name").GetString() ?? "");
		var people = e.GetProperty("people").EnumerateArray().Select(p => new Person(
			p.GetProperty("user_id").GetInt64(), p.GetProperty("name").GetString() ?? "",
			p.GetProperty("role").GetString() ?? "member", p.GetProperty("online").GetBoolean(),
			Str(p, "designation"), Str(p, "department"), Str(p, "company_mail"),
			p.TryGetProperty("employee_id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null)).ToList();
		return (me, people);
	}

	public async Task<List<Conversation>> ConversationsAsync(string? show = null)
	{
		// A null show leaves out the parameter. An empty string sends "?show=".
		var e = await _host.GetJsonAsync("/v1/chat/conversations" + (show == null ? "" : "?show=" + Uri.EscapeDataString(show)));
		return e.GetProperty("conversations").EnumerateArray().Select(c => new Conversation(
			c.GetProperty("id").GetString()!, c.GetProperty("type").GetString() ?? "", c.GetProperty("title").GetString() ?? "",
			c.TryGetProperty("unread", out var u) ? u.GetInt32() : 0,
			c.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True,
			c.TryGetProperty("last", out var l) && l.ValueKind == JsonValueKind.Object ? ChatMessage.From(l) : null,
			c.TryGetProperty("pinned", out var p) && p.ValueKind == JsonValueKind.True,
			c.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True)).ToList();
	}

	/// <summary>Whether the GIF search has anything to search — the host's <c>search</c> flag.</summary>
	public async Task<bool> GifSearchOnAsync()
	{
		var e = await _host.GetJsonAsync("/v1/chat/gifs/status");
		return e.TryGetProperty("search", out var s) && s.ValueKind == JsonValueKind.True;
	}

	/// <summary>One GIF search page by its offset, plus the next offset (0 = no
	/// further page). Results are (id, w, h).</summary>
	public async Task<(List<(string id, double w, double h)> results, int next)> GifSearchAsync(string query, int offset)
	{
		var e = await _host.GetJsonAsync($"/v1/chat/gifs?q={Uri.EscapeDataString(query)}&offset={offset}");
		return (e.GetProperty("results").EnumerateArray()
			.Select(g => (g.GetProperty("id").GetString()!, g.TryGetProperty("w", out var w) ? w.GetDouble() : 0, g.TryGetProperty("h", out var h) ? h.GetDouble() : 0)).ToList(),
			e.TryGetProperty("next", out var n) ? n.GetInt32() : 0);
	}

	/// <summary>(saved hashes, recent hashes) — the GIF tab's personal state.</summary>
	public async Task<(List<string> saved, List<string> recent)> GifMineAsync()
	{
		var e = await _host.GetJsonAsync("/v1/chat/gifs/mine");
		return (e.GetProperty("saved").EnumerateArray().Select(x => x.GetString()!).ToList(),
			e.GetProperty("recent").EnumerateArray().Select(x => x.GetString()!).ToList());
	}

	/// <summary>Bytes of a saved GIF (by its hash) or a search result (by its id).</summary>
	public Task<byte[]> GifBytesAsync(bool byHash, string key) =>
		_host.GetBytesAsync(byHash ? "/v1/chat/gifs/mine/" + key
			: "/v1/chat/gifs/preview/" + Uri.EscapeDataString(key));

	/// <summary>One insert or remove from the saved GIFs.</summary>
	public Task GifSaveAsync(string hash, bool on) => _host.PostJsonAsync("/v1/chat/gifs/save", new { hash, on });

	/// <summary>Send a recent or saved GIF pick to a conversation, optionally as a reply.</summary>
	public Task<JsonElement> GifSendAsync(string convo, string key, bool byHash, long? replyTo = null)
	{
		// A new client_id is made on every call, so repeating this call counts as a new send.
		var o = new Dictionary<string, object?> { ["convo"] = convo, ["client_id"] = Guid.NewGuid().ToString("N") };
		o[byHash ? "hash" : "id"] = key;
		// reply_to is left out entirely when there is no reply target.
		if (replyTo != null) o["reply_to"] = replyTo.Value;
		return _host.PostJsonAsync("/v1/chat/gifs/send", o);
	}

	/// <summary>One conversation's notifications off or on.</summary>
	public async Task MuteAsync(string convo, bool muted = true) =>
		await _host.PostJsonAsync("/v1/chat/mute", new { convo, muted });

	/// <summary>(muted keys, dnd until or null).</summary>
	public async Task<(HashSet<string> muted, DateTimeOffset? dnd)> NotifyStateAsync()
	{
		var e = await _host.GetJsonAsync("/v1/chat/notify_state");
		// Duplicate conversation keys from the host collapse into one entry.
		HashSet<string> muted = [.. e.GetProperty("muted_convos").EnumerateArray().Select(x => x.GetString()!)];
		// An absent or non-string dnd_until means no do-not-disturb. A malformed string throws
		// FormatException.
		var dnd = e.TryGetProperty("dnd_until", out var d) && d.ValueKind == JsonValueKind.String
			? DateTimeOffset.Parse(d.GetString()!) : (DateTimeOffset?)null;
		return (muted, dnd);
	}

	/// <summary>Do-not-disturb until the given instant (null clears). Returns the value the
	/// host stored.</summary>
	public async Task<DateTimeOffset?> SetDndAsync(DateTimeOffset? until)
	{
		var e = await _host.PostJsonAsync("/v1/chat/dnd", new { until });
		return e.TryGetProperty("dnd_until", out var d) && d.ValueKind == JsonValueKind.String
			? DateTimeOffset.Parse(d.GetString()!) : null;
	}

	public async Task<List<ChatMessage>> MessagesAsync(string convo, int limit = 80)
	{
		var e = await _host.GetJsonAsync($"/v1/chat/messages?convo={Uri.EscapeDataString(convo)}&limit={limit}");
		return e.GetProperty("messages").EnumerateArray().Select(ChatMessage.From).ToList();
	}

	/// <summary>
	/// Pass the same clientId on a retry so the host's ack can be matched to the pending message.
	/// Otherwise each call gets a new one.
	/// </summary>
	public async Task<ChatMessage> SendAsync(string convo, string text, string? clientId = null, long? replyTo = null) =>
		ChatMessage.From(await _host.PostJsonAsync("/v1/chat/send", new { convo, client_id = clientId ?? Guid.NewGuid().ToString("N"), body = text, reply_to = replyTo }));

	/// <summary>Forward an existing message to other chats. Lists each target → (ok, error)
	/// so the caller can report every chat that failed.</summary>
	public async Task<List<(string convo, bool ok, string? error)>> ForwardAsync(long messageId, IEnumerable<string> convos)
	{
		var e = await _host.PostJsonAsync("/v1/chat/forward", new { msg_id = messageId, convos = convos.ToArray() });
		return [.. e.GetProperty("results").EnumerateArray().Select(r => (
			r.GetProperty("convo").GetString() ?? "", r.GetProperty("ok").GetBoolean(),
			r.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null))];
	}

	/// <summary>Edit own message.</summary>
	public Task EditAsync(long id, string body) => _host.PostJsonAsync("/v1/chat/edit", new { msg_id = id, body });

	/// <summary>Pin/unpin a message in the conversation.</summary>
	public Task PinMessageAsync(long id, bool on) => _host.PostJsonAsync("/v1/chat/pin_message", new { msg_id = id, on });

	/// <summary>Star/unstar a message.</summary>
	public Task StarAsync(long id, bool on) => _host.PostJsonAsync("/v1/chat/star", new { msg_id = id, on });

	/// <summary>Chat search, optionally within one conversation.</summary>
	public async Task<List<ChatMessage>> SearchAsync(string query, string? convo = null)
	{
		var e = await _host.GetJsonAsync("/v1/chat/search?q=" + Uri.EscapeDataString(query) +
			(convo == null ? "" : "&convo=" + Uri.EscapeDataString(convo)));
		return e.GetProperty("messages").EnumerateArray().Select(ChatMessage.From).ToList();
	}

	/// <summary>A conversation's pinned messages.</summary>
	public async Task<List<ChatMessage>> PinnedAsync(string convo)
	{
		var e = await _host.GetJsonAsync("/v1/chat/pinned?convo=" + Uri.EscapeDataString(convo));
		return e.GetProperty("messages").EnumerateArray().Select(ChatMessage.From).ToList();
	}

	/// <summary>Starred messages.</summary>
	public async Task<List<ChatMessage>> StarredAsync()
	{
		var e = await _host.GetJsonAsync("/v1/chat/starred");
		return e.GetProperty("messages").EnumerateArray().Select(ChatMessage.From).ToList();
	}

	public Task PinAsync(string convo, bool pinned) => _host.PostJsonAsync("/v1/chat/pin", new { convo, pinned });
	public Task ClearAsync(string convo, bool deleteChat) => _host.PostJsonAsync("/v1/chat/clear", new { convo, delete_chat = deleteChat });

	/// <summary>Calls in flight for this user, as the host reports them. Empty list = none.</summary>
	public async Task<List<JsonElement>> ActiveCallsAsync()
	{
		var e = await _host.GetJsonAsync("/v1/call/active");
		// Each call is cloned so it stays readable after the document behind e is gone.
		return [.. e.GetProperty("calls").EnumerateArray().Select(c => c.Clone())];
	}

	public Task DeclineCallAsync(string convo) => _host.PostJsonAsync("/v1/call/decline", new { convo });

	public Task SeenAsync(string convo, long upTo) => _host.PostJsonAsync("/v1/chat/seen", new { convo, up_to = upTo });

	public Task DeleteAsync(long id) => _host.PostJsonAsync("/v1/chat/delete", new { msg_id = id });

	public Task ReactAsync(long id, string emoji) => _host.PostJsonAsync("/v1/chat/react", new { msg_id = id, emoji });

	/// <summary>
	/// Resumable upload. The file's SHA-256 names the upload; HEAD <c>/v1/chat/upload/{hash}</c>
	/// reports the bytes the host already holds and only the rest is sent.
	/// </summary>
	/// <param name="progress">Called with 1 once the upload has completed.</param>
	public async Task<ChatMessage> SendFileAsync(string convo, string path,
		Action<double>? progress = null, long? replyTo = null)
	{
		// The file can be opened even while another process holds it open for writing.
		await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		// Identical file contents always give the same lowercase hex name. That lets a later call
		// with the same file pick up where an earlier one stopped.
		var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
		// The host's count is capped at the file length, so the upload starts no later than end of
		// file and then sends zero bytes. For example, a reported 5000 on a 4096-byte file resumes
		// at 4096.
		var received = Math.Min(await _host.HeadReceivedAsync("/v1/chat/upload/" + hash), fs.Length);
		// Hashing read the stream to its end, so the position must be moved back to the resume
		// point here. Without this nothing would be sent after the hash.
		fs.Position = received;
		var result = await _host.PutAsync(
			$"/v1/chat/upload?convo={Uri.EscapeDataString(convo)}&name={Uri.EscapeDataString(Path.GetFileName(path))}" +
			$"&client_id={Guid.NewGuid():N}" + (replyTo == null ? "" : $"&reply_to={replyTo}"),
			fs, hash, fs.Length, received, null);
		// Progress fires only after PutAsync returns. A failed upload throws first, so progress
		// never sees 1 for it.
		progress?.Invoke(1);
		return ChatMessage.From(result);
	}

	/// <summary>Open a stored file body, or its thumbnail, as a stream.</summary>
	public Task<Stream> OpenFileAsync(long messageId, bool thumbnail = false) =>
		_host.GetStreamAsync($"/v1/chat/file/{messageId}" + (thumbnail ? "?thumb=1" : ""));

	/// <summary>
	/// Read the client's own update stream — <c>GET /v1/chat/stream</c>, server-sent events.
	/// <para>
	/// Reconnects after a lost line with backoff (1 s doubling to 15 s, reset on each
	/// successful open); stops on cancellation or when the host answers 401/403.
	/// </para>
	/// </summary>
	public async Task ListenAsync(Action<string, JsonElement> onEvent, CancellationToken ct)
	{
		var wait = TimeSpan.FromSeconds(1);
		while (!ct.IsCancellationRequested)
		{
			try
			{
				using var stream = await _host.OpenEventsAsync("/v1/chat/stream");
				// The backoff resets as soon as the stream opens, before any event has arrived.
				wait = TimeSpan.FromSeconds(1);
				// "connected" and "denied" carry a default JsonElement whose ValueKind is
				// Undefined. Handlers must not read data for them.
				onEvent("connected", default);
				while (await stream.NextAsync(ct) is { } ev) onEvent(ev.Name, ev.Data);
			}
			catch (OperationCanceledException) { break; }
			catch (HostException hx) when (hx.Status is 401 or 403) { onEvent("denied", default); break; }
			catch (Exception) { /* lost line → reconnect after backoff */ }
			// Cancelling during the wait stops the loop without another attempt.
			try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
			// Waits run 1, 2, 4, 8, 15, 15… seconds between attempts.
			wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 15));
		}
	}

}

/// <summary>An ECDSA P-256 device key.</summary>
public sealed class DeviceKey : IDisposable
{
	private readonly System.Security.Cryptography.ECDsa _key;

	public DeviceKey()
	{
		_key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
	}

	private DeviceKey(System.Security.Cryptography.ECDsa key) => _key = key;

	/// <summary>DER SubjectPublicKeyInfo, base64.</summary>
	public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

	/// <summary>
	/// This is unencrypted PKCS#8, so whoever stores these bytes holds the signing key.
	/// </summary>
	public byte[] ExportPrivate() => _key.ExportPkcs8PrivateKey();

	public static DeviceKey Import(byte[] pkcs8)
	{
		// The curve comes from the imported key, so any curve the PKCS#8 holds is accepted.
		var k = System.Security.Cryptography.ECDsa.Create();
		k.ImportPkcs8PrivateKey(pkcs8, out _);
		return new DeviceKey(k);
	}

	/// <summary>ECDSA P-256/SHA-256, base64.</summary>
	public string Sign(string text) =>
		Convert.ToBase64String(_key.SignData(System.Text.Encoding.UTF8.GetBytes(text), System.Security.Cryptography.HashAlgorithmName.SHA256));

	/// <summary>
	/// The signature uses .NET's default IEEE P1363 format, which is r‖s, 64 bytes for P-256, not
	/// DER.
	/// </summary>
	public byte[] SignBytes(byte[] data) => _key.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256);

	/// <summary>
	/// Calling Sign or export after this throws ObjectDisposedException.
	/// </summary>
	public void Dispose() => _key.Dispose();
}
