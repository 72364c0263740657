using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneNia.Engine;

namespace TalneNia.Core.Tunnel;

/// <summary>
/// The line to a company host through the website, for when none of its addresses answers. This
/// device signs an offer for the host's device, the website passes it on, the host's signed answer
/// is checked against the host's own key, candidates go both ways, and one data channel then carries
/// every request (<see cref="TunnelMux"/>), TLS to the host's pinned certificate running inside it.
/// </summary>
public sealed class RemoteLink : IDisposable
{
	private readonly NativePeer _peer;
	private readonly NativeChannel _channel;
	private readonly TunnelMux _mux;
	private readonly string _hostPublicKey;

	private RemoteLink(NativePeer peer, string hostPublicKey)
	{
		_peer = peer;
		_hostPublicKey = hostPublicKey;
		_mux = new TunnelMux(SendAsync);
		// Making the channel makes the offer, so the peer's handlers are attached before this.
		_channel = peer.CreateChannel("tunnel");
		_channel.Message += _mux.OnMessage;
		_channel.Closed += _mux.Dispose;
	}

	/// <summary>
	/// Offers a session to the host through the website and waits, at most timeoutSeconds, until
	/// the data channel is open. A host that turns the offer down gives a HostException with 403,
	/// a host that does not answer in time one with 0.
	/// </summary>
	public static async Task<RemoteLink> ConnectAsync(WebsiteClient website, DeviceKey key, long deviceId, HostInfo host,
		int timeoutSeconds)
	{
		using var time = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
		var peer = new NativePeer([]);
		var offer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		var open = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// Candidates may come before the website has named the session: they wait here till then.
		var gathered = new ConcurrentQueue<string>();
		peer.LocalDescription += (sdp, type) =>
		{
			if (type == "offer") offer.TrySetResult(sdp);
		};
		peer.LocalCandidate += (candidate, mid) => gathered.Enqueue(JsonSerializer.Serialize(new
		{
			candidate = candidate.StartsWith("a=") ? candidate[2..] : candidate, sdpMid = mid, sdpMLineIndex = 0,
		}));
		var link = new RemoteLink(peer, host.PublicKey);
		link._channel.Opened += () => open.TrySetResult();
		long session = 0;
		try
		{
			var sdp = await offer.Task.WaitAsync(time.Token);
			// The text the host checks (RemoteAccess.OfferText): both ends, so the signature fits no other line.
			var sig = key.SignBytes(Encoding.UTF8.GetBytes($"TalneNia-RTC-offer\n{host.DeviceId}\n{sdp}"));
			session = (await website.CallAsync(new { action = "rtc_offer", host_device_id = host.DeviceId, sdp, sig = Convert.ToBase64String(sig) }))
				.GetProperty("session").GetInt64();
			using var hostKey = ECDsa.Create();
			hostKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(host.PublicKey), out _);
			var answered = false;
			long after = 0;
			while (!open.Task.IsCompleted)
			{
				time.Token.ThrowIfCancellationRequested();
				try
				{
					while (gathered.TryDequeue(out var candidate))
						await website.CallAsync(new { action = "rtc_candidate", session, candidate });
					if (!answered)
					{
						var answer = await website.CallAsync(new { action = "rtc_answer_get", session });
						if (answer.GetProperty("sdp").GetString() is { } text)
						{
							if (!Signed(hostKey, $"TalneNia-RTC-answer\n{session}\n{deviceId}\n{text}", answer.GetProperty("sig").GetString()))
								throw new HostException($"The answer did not come from {host.Name}.", 0);
							peer.SetRemoteDescription(text, "answer");
							answered = true;
						}
					}
					else
					{
						var fetched = await website.CallAsync(new { action = "rtc_candidates", session, after });
						foreach (var c in fetched.GetProperty("candidates").EnumerateArray())
						{
							after = Math.Max(after, c.GetProperty("id").GetInt64());
							var cand = JsonSerializer.Deserialize<JsonElement>(c.GetProperty("candidate").GetString() ?? "{}");
							var line = cand.GetProperty("candidate").GetString();
							if (!string.IsNullOrEmpty(line) && NativePeer.UsefulCandidate(line))
								peer.AddRemoteCandidate(line, cand.TryGetProperty("sdpMid", out var mid) ? mid.GetString() ?? "0" : "0");
						}
					}
				}
				// The host closes the session when it refuses the offer, and also once it is
				// connected, which may be before this side sees the channel open.
				catch (WebsiteException e) when (e.Status == 404)
				{
					if (!answered) throw new HostException($"{host.Name} refused the connection.", 403);
				}
				await Task.WhenAny(open.Task, Task.Delay(500, time.Token));
			}
			return link;
		}
		catch (Exception e)
		{
			link.Dispose();
			if (session != 0)
				try { await website.CallAsync(new { action = "rtc_close", session }); } catch (Exception) { }
			if (e is OperationCanceledException && time.IsCancellationRequested)
				throw new HostException($"{host.Name} did not answer through the server within {timeoutSeconds} s.", 0);
			throw;
		}
	}

	private static bool Signed(ECDsa key, string text, string? sig)
	{
		try { return sig is not null && key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(sig), HashAlgorithmName.SHA256); }
		catch (FormatException) { return false; }
	}

	/// <summary>A connection to the host whose requests travel over this link, signed by the device as ever.</summary>
	public HostConnection Connection(long deviceId, DeviceKey key, TimeSpan? timeout)
	{
		var handler = HostConnection.PinnedHandler(_hostPublicKey);
		handler.ConnectCallback = async (_, ct) => await _mux.OpenAsync(ct);
		// The name only labels the requests: every connection is a stream of the channel.
		return new HostConnection(handler, new Uri("https://host.tunnel/"), deviceId, key, timeout);
	}

	/// <summary>One message on the channel, with at most 4 MB left queued inside it, as the host sends.</summary>
	private async Task SendAsync(byte[] data, CancellationToken ct)
	{
		while (_channel.BufferedAmount > 4 * 1024 * 1024)
		{
			if (!_channel.IsOpen) throw new IOException("channel closed");
			await Task.Delay(2, ct);
		}
		if (!_channel.Send(data)) throw new IOException("channel closed");
	}

	public void Dispose()
	{
		_mux.Dispose();
		_peer.Dispose();
	}
}
