using System.Net.Sockets;
using TalneNia.Core.Tunnel;

namespace TalneNia.Host;

/// <summary>
/// The host's end of a teammate's data channel: every stream the teammate opens is joined to a
/// connection to this host's own HTTPS address, so their requests and the streamed answers pass
/// through it unchanged, still signed and still encrypted end to end.
/// </summary>
public sealed class RtcTunnel : IDisposable
{
    private readonly TunnelMux _mux;
    private readonly Uri _local;

    public RtcTunnel(Func<byte[], CancellationToken, Task> send, string localUrl)
    {
        _local = new Uri(localUrl);
        _mux = new TunnelMux(send);
        _mux.Accepted += stream => _ = CarryAsync(stream);
    }

    public void OnMessage(byte[] data) => _mux.OnMessage(data);

    private async Task CarryAsync(Stream tunnel)
    {
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(_local.Host, _local.Port);
            var local = tcp.GetStream();
            // Whichever side ends first ends the pair.
            await Task.WhenAny(tunnel.CopyToAsync(local), local.CopyToAsync(tunnel));
        }
        catch (Exception) { }
        finally { tunnel.Dispose(); }
    }

    public void Dispose() => _mux.Dispose();
}
