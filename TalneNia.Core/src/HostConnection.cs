using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace TalneNia.Core;

/// <summary>One event of the host's server-sent stream; Data is default when the frame had none.</summary>
public sealed record HostEvent(string Name, JsonElement Data);

/// <summary>
/// An open server-sent event stream: <c>event:</c>/<c>data:</c> frames, with <c>: ping</c>
/// comments skipped.
/// </summary>
public sealed class HostEvents : IDisposable
{
	private readonly HttpResponseMessage _response;
	private readonly StreamReader _reader;

	internal HostEvents(HttpResponseMessage response, Stream body)
	{
		_response = response;
		_reader = new StreamReader(body, Encoding.UTF8);
	}

	/// <summary>The next event, or null once the host closes the stream.</summary>
	public async Task<HostEvent?> NextAsync(CancellationToken ct = default)
	{
		string? name = null;
		var data = new StringBuilder();
		while (await _reader.ReadLineAsync(ct) is { } line)
		{
			if (line.Length == 0)
			{
				// A blank line ends a frame; one that carried only comments is no event.
				if (name is null && data.Length == 0) continue;
				return new HostEvent(name ?? "message",
					data.Length == 0 ? default : JsonDocument.Parse(data.ToString()).RootElement.Clone());
			}
			if (line.StartsWith(':')) continue;
			if (line.StartsWith("event:")) name = line[6..].Trim();
			else if (line.StartsWith("data:")) data.Append(data.Length == 0 ? "" : "\n").Append(line[5..].TrimStart());
		}
		return null;
	}

	public void Dispose()
	{
		_reader.Dispose();
		_response.Dispose();
	}
}

/// <summary>
/// The signed line to one company host. Every <c>/v1</c> request carries <c>X-Device</c>,
/// <c>X-Time</c> and <c>X-Sig</c>: the device key's signature over
/// <c>"{METHOD}\n{target}\n{unix time}\n{hex sha256 of the body}"</c>. The host's certificate is
/// self-signed, so it is trusted only when its key is the host's pinned public key.
/// </summary>
public sealed class HostConnection : IDisposable
{
	private static readonly string EmptyHash = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)).ToLowerInvariant();

	private readonly HttpClient _http;
	private readonly Uri _base;
	private readonly long _deviceId;
	private readonly DeviceKey _key;

	public HostConnection(string address, int port, string hostPublicKey, long deviceId, DeviceKey key,
		TimeSpan? timeout = null)
		: this(PinnedHandler(hostPublicKey), new UriBuilder(Uri.UriSchemeHttps, address, port).Uri, deviceId, key, timeout)
	{
	}

	/// <summary>A handler that trusts the host's certificate only when its key is the pinned one.</summary>
	internal static SocketsHttpHandler PinnedHandler(string hostPublicKey) => new()
	{
		SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => Pinned(cert, hostPublicKey) },
	};

	/// <summary>A connection whose requests go through another carrier, such as a data channel.</summary>
	internal HostConnection(HttpMessageHandler handler, Uri baseAddress, long deviceId, DeviceKey key, TimeSpan? timeout)
	{
		// Without a timeout a request may take as long as it needs: uploads and the event stream.
		_http = new HttpClient(handler) { Timeout = timeout ?? Timeout.InfiniteTimeSpan };
		_base = baseAddress;
		_deviceId = deviceId;
		_key = key;
	}

	/// <summary>Whether the certificate's public key is exactly the pinned one (DER SubjectPublicKeyInfo, base64).</summary>
	private static bool Pinned(X509Certificate? certificate, string hostPublicKey)
	{
		try
		{
			using var key = (certificate as X509Certificate2)?.GetECDsaPublicKey();
			return key != null && key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(Convert.FromBase64String(hostPublicKey));
		}
		catch (Exception) { return false; }
	}

	/// <summary>The headers that sign one request: target is the path and query as sent, hash the
	/// lowercase hex SHA-256 of the body.</summary>
	public Dictionary<string, string> SignHeaders(string method, string target, string hash)
	{
		var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var sig = _key.SignBytes(Encoding.UTF8.GetBytes($"{method}\n{target}\n{time}\n{hash}"));
		return new Dictionary<string, string>
		{
			["X-Device"] = _deviceId.ToString(),
			["X-Time"] = time.ToString(),
			["X-Sig"] = Convert.ToBase64String(sig),
		};
	}

	private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null,
		string? hash = null, Action<HttpRequestMessage>? prepare = null,
		HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, bool sign = true)
	{
		var uri = new Uri(_base, path);
		using var req = new HttpRequestMessage(method, uri) { Content = content };
		if (sign)
			foreach (var (name, value) in SignHeaders(method.Method, uri.PathAndQuery, hash ?? EmptyHash))
				req.Headers.TryAddWithoutValidation(name, value);
		prepare?.Invoke(req);
		var resp = await _http.SendAsync(req, completion);
		if (resp.IsSuccessStatusCode) return resp;
		using (resp) throw await FailureAsync(resp);
	}

	/// <summary>The host's <c>{"error": …}</c> in plain words, with its status.</summary>
	private static async Task<HostException> FailureAsync(HttpResponseMessage resp)
	{
		var message = $"The host answered {(int)resp.StatusCode} {resp.ReasonPhrase}.";
		try
		{
			using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
			if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e)
				&& e.ValueKind == JsonValueKind.String)
				message = e.GetString()!;
		}
		catch (JsonException) { }
		return new HostException(message, (int)resp.StatusCode);
	}

	private static async Task<JsonElement> JsonAsync(HttpResponseMessage resp)
	{
		using (resp)
		{
			var text = await resp.Content.ReadAsStringAsync();
			return JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
		}
	}

	public async Task<JsonElement> GetJsonAsync(string path) =>
		await JsonAsync(await SendAsync(HttpMethod.Get, path));

	/// <summary>POST a JSON body. The bytes are sent with their Content-Length, as the host hashes them.</summary>
	public async Task<JsonElement> PostJsonAsync(string path, object body)
	{
		var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
		var content = new ByteArrayContent(bytes);
		content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
		return await JsonAsync(await SendAsync(HttpMethod.Post, path, content,
			Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()));
	}

	/// <summary>How many bytes of an upload the host already holds (its <c>X-Received</c>).</summary>
	public async Task<long> HeadReceivedAsync(string path)
	{
		using var resp = await SendAsync(HttpMethod.Head, path);
		return resp.Headers.TryGetValues("X-Received", out var v) && long.TryParse(v.FirstOrDefault(), out var n) ? n : 0;
	}

	/// <summary>
	/// Send an upload from <paramref name="offset"/> on: the content stream holds the bytes from there.
	/// The host answers 201 once it holds all <paramref name="total"/> bytes; a 202 (it got fewer) or
	/// a 409 (it holds another count) throws, and the next attempt resumes from the host's count.
	/// </summary>
	public async Task<JsonElement> PutAsync(string path, Stream content, string sha256, long total, long offset,
		string? mtime)
	{
		using var resp = await SendAsync(HttpMethod.Put, path, new StreamContent(content), sha256, req =>
		{
			req.Headers.Add("X-Content-Sha256", sha256);
			req.Headers.Add("X-Total-Size", total.ToString());
			req.Headers.Add("X-Offset", offset.ToString());
			if (mtime != null) req.Headers.Add("X-Mtime", mtime);
		});
		if (resp.StatusCode == System.Net.HttpStatusCode.Accepted)
			throw new HostException("The upload stopped before the end; sending it again resumes it.", 202);
		return await JsonAsync(resp);
	}

	/// <summary>A download as a stream, optionally one byte range of it (HTTP Range, both ends inclusive).</summary>
	public async Task<Stream> GetStreamAsync(string path, long? from = null, long? to = null)
	{
		var resp = await SendAsync(HttpMethod.Get, path, prepare: req =>
		{
			if (from != null || to != null) req.Headers.Range = new RangeHeaderValue(from ?? 0, to);
		}, completion: HttpCompletionOption.ResponseHeadersRead);
		return await resp.Content.ReadAsStreamAsync();
	}

	public async Task<byte[]> GetBytesAsync(string path)
	{
		using var resp = await SendAsync(HttpMethod.Get, path);
		return await resp.Content.ReadAsByteArrayAsync();
	}

	/// <summary>Open a server-sent event stream; it stays open until the host or the caller ends it.</summary>
	public async Task<HostEvents> OpenEventsAsync(string path)
	{
		var resp = await SendAsync(HttpMethod.Get, path, prepare: req =>
			req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream")),
			completion: HttpCompletionOption.ResponseHeadersRead);
		return new HostEvents(resp, await resp.Content.ReadAsStreamAsync());
	}

	/// <summary>Ring the host's public nudge, so it refreshes its people from the website now.</summary>
	public async Task NudgeAsync()
	{
		using var resp = await SendAsync(HttpMethod.Post, "/public/nudge", new ByteArrayContent([]), sign: false);
	}

	public void Dispose() => _http.Dispose();
}
