using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Payload for /api/firewall/block_ip (IP + direction + optional TTL).
/// </summary>
public record BlockIpPayload(
    string Ip,
    FirewallDirection Direction = FirewallDirection.Both,
    bool Aggregated = true,
    int? BanDurationMinutes = null,
    string? Reason = null
);
