using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Payload for /api/firewall/unblock_ip.
/// </summary>
public record UnblockIpPayload(
    string Ip,
    FirewallDirection Direction = FirewallDirection.Both
);
