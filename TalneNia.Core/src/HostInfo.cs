namespace TalneNia.Core;

/// <summary>
/// Information about a host, as provided by the TalneNia server. <see cref="LastIp"/> and
/// <see cref="SeenAgoSeconds"/> are a hint of when and from which address the host last connected
/// to the server; <see cref="LanHosts"/> are the host's own local addresses.
/// </summary>
/// <param name="PublicHost">Public host (DNS) of the host; null = none registered.</param>
/// <param name="Duplicates">Extra instances on the same host (redundancy behind the shared address); empty when none.</param>
public sealed record HostInfo(
    long DeviceId,
    string Name,
    string PublicKey,
    int? Port,
    IReadOnlyList<string> LanHosts,
    string? LastIp,
    int? SeenAgoSeconds,
    string? PublicHost = null,
    IReadOnlyList<HostInfo>? Duplicates = null
)
{
    /// <summary>
    /// This replaces the positional property so that Duplicates is never null; a null argument
    /// becomes an empty array.
    /// </summary>
    public IReadOnlyList<HostInfo> Duplicates { get; init; } = Duplicates ?? Array.Empty<HostInfo>();
}
