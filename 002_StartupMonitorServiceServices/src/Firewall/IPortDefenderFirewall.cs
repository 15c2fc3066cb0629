using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// The firewall through which Port Defender blocks and unblocks addresses.
/// Implemented by <see cref="WindowsFirewallService"/>.
/// </summary>
public interface IPortDefenderFirewall
{
    /// <summary>Blocks an IP address (an aggregated rule or separate rules per address).</summary>
    FirewallOperationResult BlockIp(BlockIpRequest request);

    /// <summary>Removes a managed block of an IP address.</summary>
    FirewallOperationResult UnblockIp(UnblockIpRequest request);
}
