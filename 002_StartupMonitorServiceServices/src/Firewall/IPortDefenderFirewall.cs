using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// Брандмауэр, через который Port Defender блокирует и разблокирует адреса.
/// Реализуется <see cref="WindowsFirewallService"/>.
/// </summary>
public interface IPortDefenderFirewall
{
    /// <summary>Блокирует IP-адрес (агрегированное правило или отдельные правила на адрес).</summary>
    FirewallOperationResult BlockIp(BlockIpRequest request);

    /// <summary>Снимает управляемую блокировку IP-адреса.</summary>
    FirewallOperationResult UnblockIp(UnblockIpRequest request);
}
