namespace TalneNia.Engine;

/// <summary>
/// A peer in the LAN replica cluster as the portal shows it: its friendly name, public key,
/// LAN address(es), when it was last seen, and its role.
/// </summary>
public record ReplicaPeerInfo(long Id, string Name, string PublicKey, List<string> LanHosts, string? LastSeenAt, string Role);
