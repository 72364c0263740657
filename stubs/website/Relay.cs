// Stand-in for the relay that wakes a waiting host, which cannot be had here: the website stand-in plays it itself.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalneNia.Website;

/// <summary>
/// The relay: TLS with its own self-signed certificate, on a port of its own at the site's address.
/// A host writes its token as the first line and is answered "ok"; whenever a client offers that
/// host a session, "wake" goes down each of its lines.
/// </summary>
public sealed class Relay : IDisposable
{
    private readonly X509Certificate2 _certificate;
    /// <summary>Each host device's token, the one rtc_poll hands it.</summary>
    private readonly Dictionary<string, long> _tokens = [];
    private readonly List<(long Host, SemaphoreSlim Wake)> _lines = [];
    private TcpListener? _listener;

    public string Host { get; private set; } = "";
    public int Port => _listener?.LocalEndpoint is IPEndPoint at ? at.Port : 0;
    /// <summary>Base64 SHA-256 of the certificate's public key, as hosts pin it.</summary>
    public string Pin { get; }

    public Relay()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var made = new CertificateRequest("CN=relay", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Pin = Convert.ToBase64String(SHA256.HashData(_certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Listens on a free port of the address the site itself was given.</summary>
    public void Start(string host)
    {
        Host = host;
        _listener = new TcpListener(Dns.GetHostAddresses(host)[0], 0);
        _listener.Start();
        _ = AcceptAsync(_listener);
    }

    public string TokenFor(long hostDevice)
    {
        lock (_tokens)
        {
            var token = _tokens.FirstOrDefault(t => t.Value == hostDevice).Key;
            if (token is null) _tokens[token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))] = hostDevice;
            return token;
        }
    }

    public void Wake(long hostDevice)
    {
        lock (_lines)
            foreach (var line in _lines.Where(l => l.Host == hostDevice)) line.Wake.Release();
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        (long Host, SemaphoreSlim Wake) line = (0, new SemaphoreSlim(0));
        try
        {
            using (tcp)
            {
                await using var tls = new SslStream(tcp.GetStream());
                await tls.AuthenticateAsServerAsync(_certificate);
                using var reader = new StreamReader(tls);
                await using var writer = new StreamWriter(tls) { NewLine = "\n", AutoFlush = true };
                var token = await reader.ReadLineAsync() ?? "";
                lock (_tokens)
                    if (!_tokens.TryGetValue(token, out line.Host)) return;
                lock (_lines) _lines.Add(line);
                await writer.WriteLineAsync("ok");
                // The host writes nothing more: a read that ends means the line is gone.
                var gone = reader.ReadLineAsync();
                while (true)
                {
                    var wake = line.Wake.WaitAsync();
                    if (await Task.WhenAny(gone, wake) != wake) break;
                    await writer.WriteLineAsync("wake");
                }
            }
        }
        catch (Exception) { }
        finally { lock (_lines) _lines.Remove(line); }
    }

    public void Dispose() => _listener?.Stop();
}
