using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalneNia.Engine;

namespace TalneNia.Host;

/// The link between hosts: conversations between people on different TalneNias.
///
/// Every account has a place — a mailbox — where messages are kept until fetched. For a message to
/// another company, we hand it to the website: we say who is sending, who it is for, and give it the
/// message sealed. The website does not know the contents and cannot read it. It passes it on, and
/// sends back the answer the same way once the message has arrived.
///
/// Sealed for the host on the other end: the host's signing key is also the key agreed with, so each
/// host can send to the company and read what comes in before it is put where the recipient looks.
public sealed class CrossChat : IDisposable
{
    private readonly HostSettings _settings;
    private readonly WebsiteApi _api;
    private readonly ChatService _chat;

    public event Action<string>? Log;

    public CrossChat(HostSettings settings, WebsiteApi api, ChatService chat)
    {
        _settings = settings;
        _api = api;
        _chat = chat;
        // A message that is going out is stored once; sending it is the pump's business.
        chat.Outbound += (message, to) =>
        {
            chat.Store.QueueOut(message.Id, to);
            Poke();
        };
    }

    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private readonly SemaphoreSlim _pump = new(1, 1);
    private readonly TaskCompletionSource _wake = new();
    private DateTime _peersAt = DateTime.MinValue;
    public TimeSpan Every { get; set; } = TimeSpan.FromSeconds(5);
    private CancellationTokenSource _poke = new();

    public void Start() => _loop = Task.Run(RunAsync);
    public void Dispose() => _stop.Cancel();

    /// A message has gone out to someone else's company: go now, rather than at the next pause. The
    /// pause is still what decides when a customer's message gets in — seconds do not matter there.
    private void Poke()
    {
        try { _poke.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await PumpOnceAsync(); }
            catch (Exception ex) when (!_stop.IsCancellationRequested) { Log?.Invoke("Chats with other companies: " + ex.Message); }
            // Waits for the pause, but a poke or a stop ends it early; the linked source is
            // disposed after each wait.
            try { using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _poke.Token); await Task.Delay(Every, linked.Token); }
            catch (OperationCanceledException)
            {
                if (_stop.IsCancellationRequested) break;
                // A cancelled source stays cancelled, so a fresh one is needed, or every later
                // wait would end at once and the loop would spin.
                _poke = new CancellationTokenSource();
            }
        }
    }

    /// One pass: who is where, send what is waiting to go, then bring in what has arrived.
    public async Task PumpOnceAsync()
    {
        // Only one pass at a time, since this is public and can run alongside the loop.
        await _pump.WaitAsync();
        try
        {
            // Peers are refreshed at most every 60 seconds, or sooner when any waiting message is
            // for someone not yet known as a peer.
            if (DateTime.UtcNow - _peersAt > TimeSpan.FromSeconds(60) || _chat.Store.PendingOut().Any(p => _chat.Store.ExternalPeerOf(p.To) is null))
                await RefreshPeersAsync();
            await SendPendingAsync();
            await CollectAsync();
        }
        finally { _pump.Release(); }
    }

    public async Task RefreshPeersAsync()
    {
        var reply = await _api.CallAsync(new { action = "x_peers" });
        var seen = new List<(long, ExternalPeer)>();
        foreach (var p in reply.GetProperty("peers").EnumerateArray())
            seen.Add((p.GetProperty("member").GetInt64(), new ExternalPeer(
                p.GetProperty("user_id").GetInt64(),
                p.GetProperty("name").GetString() ?? "Someone",
                p.GetProperty("host_public_key").GetString() ?? "",
                p.GetProperty("host_device_id").GetInt64())));
        _chat.Store.SetExternalPeers(seen);
        _peersAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The same sender and client id always give the same id, so a resend carries the same one.
    /// Example: sender 42 with client id "abc" hashes "42|abc" and keeps "x" plus the first 30 hex
    /// digits, 31 characters in all.
    /// </summary>
    public static string MailboxId(long sender, string clientId)
        => "x" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sender}|{clientId}"))).Substring(0, 30).ToLowerInvariant();

    private async Task SendPendingAsync()
    {
        foreach (var (message, to, tries) in _chat.Store.PendingOut())
        {
            var peer = _chat.Store.ExternalPeerOf(to);
            if (peer is null || !_chat.Store.MayWrite(message.SenderUser, to))
            {
                // Unknown peer or no permission: counted as a try and kept, then dropped once 20
                // tries are recorded.
                if (tries >= 20) _chat.Store.DoneOut(message.Id); else _chat.Store.TriedOut(message.Id);
                continue;
            }
            string id, blob;
            try
            {
                id = MailboxId(message.SenderUser, message.ClientId);
                using var key = _settings.NewSigningKey();
                blob = Seal(new XPayload(1, message.SenderUser, to, message.SenderName,
                    message.Body ?? "", message.SentAt, id), key, peer.HostKey);
                await _api.CallAsync(new { action = "x_send", from_user = message.SenderUser, to_user = to, client_id = id, @sealed = blob });
                _chat.Store.DoneOut(message.Id);
            }
            catch (WebsiteException ex) when (ex.Status is 400 or 403 or 404)
            {
                // Refused — and a better try changes nothing. Drop it rather than retry forever.
                Log?.Invoke($"A message to {peer.Name} was refused: {ex.Message}");
                _chat.Store.DoneOut(message.Id);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // The peer's host key does not seal, the same on every pass: counted as a try like an
                // unknown peer, and the pass goes on to the next message.
                if (tries >= 20) _chat.Store.DoneOut(message.Id); else _chat.Store.TriedOut(message.Id);
            }
            catch (Exception)
            {
                _chat.Store.TriedOut(message.Id);   // the network, or the website just now: next pass
                // Stops the send pass at the first such failure; messages after it wait for the
                // next pass without a try counted.
                return;
            }
        }
    }

    private async Task CollectAsync()
    {
        var since = _chat.Store.MailboxCursor();
        var reply = await _api.CallAsync(new { action = "x_pull", after = since });
        var newCursor = since;
        using var key = _settings.NewSigningKey();
        foreach (var item in reply.GetProperty("messages").EnumerateArray())
        {
            var id = item.GetProperty("id").GetInt64();
            // The cursor moves past every item, ignored ones too, so a rejected message is not
            // pulled again.
            newCursor = Math.Max(newCursor, id);
            var sender = item.GetProperty("from_user").GetInt64();
            var recipient = item.GetProperty("to_user").GetInt64();
            var peer = _chat.Store.ExternalPeerOf(sender);
            // From someone we know of, to one of our own, and only if this account is told about
            // them — never believe the website on which account it delivered to.
            if (peer is null || !_chat.Store.MayWrite(recipient, sender)) continue;
            XPayload? p;
            try { p = Open(item.GetProperty("sealed").GetString() ?? "", key, peer.HostKey); }
            catch (Exception) { p = null; }
            // What the sealed payload says must match what the website claims, or the website
            // could relabel a genuine message.
            if (p is null || p.From != sender || p.To != recipient || p.Cid != item.GetProperty("client_id").GetString())
            {
                Log?.Invoke("A message that did not check out was ignored.");
                continue;
            }
            // An unreadable time falls back to now rather than dropping the message.
            var at = DateTime.TryParse(p.At, null, DateTimeStyles.RoundtripKind, out var t)
                ? t : DateTime.UtcNow;
            var added = _chat.Store.AddIncoming(sender, peer.Name, recipient, p.Cid, p.Text, at);
            // Delivered only when the store hands back a result.
            if (added is { } a) _chat.DeliverIncoming(a.Message, a.Inform);
        }
        // Saved only after the whole batch; if the loop throws, nothing is saved and the same
        // batch is pulled next time.
        if (newCursor > since) _chat.Store.SetMailboxCursor(newCursor);
    }

    /// What is between two hosts about a message. It is everything a receiving host needs, and nothing
    /// about who built it — who it is from is what the website handed over, and is checked against.
    public sealed record XPayload(int V, long From, long To, string Name, string Text, string At, string Cid);

    /// Sealed: a signature anyone can check against the key the sending host publicly has, inside a
    /// box only the recipient can open. Nobody in between can see what is said, and nobody without the
    /// signing key could have written what the recipient reads.
    public static string Seal(XPayload payload, ECDsa signer, string recipientHostKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = signer.SignData(json, HashAlgorithmName.SHA256);

        // The signed bytes travel inside the envelope, so what is checked is exactly what was signed.
        var inner = new byte[4 + json.Length + signature.Length];
        // The length prefix lets Open split the signed JSON from the signature that follows it.
        BitConverter.TryWriteBytes(inner.AsSpan(0, 4), json.Length);
        json.CopyTo(inner, 4);
        signature.CopyTo(inner, 4 + json.Length);

        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientHostKey), out _);
        // A fresh key pair for every message; only its public half travels, in the envelope.
        using var mine = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The label is both the HKDF info here and the associated data below; Open must use the
        // same for both.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, mine.DeriveRawSecretAgreement(theirs.PublicKey), 32, null, Encoding.UTF8.GetBytes(Label));
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var encrypted = new byte[inner.Length];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, inner, encrypted, tag, Encoding.UTF8.GetBytes(Label));
        var myPublic = mine.ExportSubjectPublicKeyInfo();

        // Layout: version byte 1, 2-byte key length, public key, 12-byte nonce, 16-byte tag,
        // ciphertext. A P-256 public key is 91 bytes, giving 3 + 91 + 12 + 16 = 122 bytes before
        // the ciphertext.
        var envelope = new byte[3 + myPublic.Length + nonce.Length + tag.Length + encrypted.Length];
        envelope[0] = 1;
        BitConverter.TryWriteBytes(envelope.AsSpan(1, 2), (ushort)myPublic.Length);
        myPublic.CopyTo(envelope, 3);
        nonce.CopyTo(envelope, 3 + myPublic.Length);
        tag.CopyTo(envelope, 3 + myPublic.Length + nonce.Length);
        encrypted.CopyTo(envelope, 3 + myPublic.Length + nonce.Length + tag.Length);
        return Convert.ToBase64String(envelope);
    }

    /// Opens one, and checks it was written by the host it is said to be from — key agreement alone
    /// shows only that someone holding the host's key exchange half wrote it, not which host.
    public static XPayload Open(string sealedText, ECDsa own, string senderHostKey)
    {
        var envelope = Convert.FromBase64String(sealedText);
        // 31 bytes is the header with an empty key; anything shorter, or another version byte, is
        // refused.
        if (envelope.Length < 3 + 12 + 16 || envelope[0] != 1) throw new CryptographicException("Unknown format.");
        var length = BitConverter.ToUInt16(envelope, 1);
        var theirPublic = envelope.AsSpan(3, length).ToArray();
        var nonce = envelope.AsSpan(3 + length, 12);
        var tag = envelope.AsSpan(3 + length + 12, 16);
        var encrypted = envelope.AsSpan(3 + length + 12 + 16);

        // The host's signing key doubles as its key-agreement key, so both must be on the same
        // curve.
        using var mine = ECDiffieHellman.Create(own.ExportParameters(includePrivateParameters: true));
        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(theirPublic, out _);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, mine.DeriveRawSecretAgreement(theirs.PublicKey), 32, null, Encoding.UTF8.GetBytes(Label));
        var inner = new byte[encrypted.Length];
        using (var aes = new AesGcm(key, 16)) aes.Decrypt(nonce, encrypted, tag, inner, Encoding.UTF8.GetBytes(Label));

        var jsonLength = BitConverter.ToInt32(inner, 0);
        var json = inner.AsSpan(4, jsonLength).ToArray();
        var signature = inner.AsSpan(4 + jsonLength).ToArray();
        using var signer = ECDsa.Create();
        signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(senderHostKey), out _);
        // Checked only after decryption succeeded, against the key the peer list gives for the
        // sender.
        if (!signer.VerifyData(json, signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("The sender's host did not write this.");
        return JsonSerializer.Deserialize<XPayload>(json) ?? throw new CryptographicException("Empty.");
    }

    /// <summary>
    /// Changing this makes every message sealed under the old value unreadable.
    /// </summary>
    private const string Label = "TalneNia-xchat-v1";
}
