using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalneNia.Host;

/// <summary>A relay the website assigned: where it listens, the pin of its certificate (base64
/// SHA-256 of its public key) and the token that names this host to it.</summary>
public sealed record RelayAssignment(string Host, int Port, string Pin, string Token);

/// <summary>
/// Waiting lines to the relays. Each is a TLS connection, trusted only when the relay's key
/// matches its pin; the host writes its token as the first line, the relay answers "ok", and from
/// then on writes "wake" whenever a teammate asks the website for this host ("ping" lines only
/// keep the line warm). A lost line is opened again after a pause.
/// </summary>
public sealed class RelayLink : IDisposable
{
    public static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    public event Action? Wake;

    /// <summary>Lines the relays accepted and that are open right now.</summary>
    public int Alive => _alive;

    private readonly Dictionary<RelayAssignment, CancellationTokenSource> _lines = new();
    private int _alive;

    /// <summary>Keeps a line to each assigned relay: new ones are opened, dropped ones closed.</summary>
    public void SetAssignments(List<RelayAssignment> relays)
    {
        lock (_lines)
        {
            foreach (var gone in _lines.Keys.Except(relays).ToList())
            {
                _lines[gone].Cancel();
                _lines.Remove(gone);
            }
            foreach (var relay in relays.Distinct().Where(r => !_lines.ContainsKey(r)))
            {
                var stop = new CancellationTokenSource();
                _lines[relay] = stop;
                _ = Task.Run(() => KeepAsync(relay, stop.Token));
            }
        }
    }

    private async Task KeepAsync(RelayAssignment relay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var up = false;
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(relay.Host, relay.Port, ct);
                using var tls = new SslStream(tcp.GetStream());
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = relay.Host,
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        cert is not null && Convert.ToBase64String(SHA256.HashData(
                            new X509Certificate2(cert).PublicKey.ExportSubjectPublicKeyInfo())) == relay.Pin,
                }, ct);
                using var reader = new StreamReader(tls);
                await using var writer = new StreamWriter(tls) { NewLine = "\n", AutoFlush = true };
                await writer.WriteLineAsync(relay.Token);
                if (await reader.ReadLineAsync(ct) == "ok")
                {
                    Interlocked.Increment(ref _alive);
                    up = true;
                    while (await reader.ReadLineAsync(ct) is { } line)
                        if (line == "wake") Wake?.Invoke();
                }
            }
            catch (Exception) { }
            finally { if (up) Interlocked.Decrement(ref _alive); }
            try { await Task.Delay(Retry, ct); } catch (OperationCanceledException) { }
        }
    }

    public void Dispose()
    {
        lock (_lines)
        {
            foreach (var stop in _lines.Values) stop.Cancel();
            _lines.Clear();
        }
    }
}
