using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace StartupMonitor.Shared.Models.Firewall;

/// <summary>
/// Last check before an address or port goes into a block rule, so a slip can never cut the machine
/// off from itself or from everything.
/// </summary>
public static class FirewallGuard
{
    /// <summary>
    /// Accepts a single IP address or a CIDR range ("a.b.c.d/n"). Refuses empty or malformed text,
    /// loopback, the unspecified address, broadcast, multicast, and a /0 range (the whole
    /// Internet). Private addresses are blockable: whether to trust them is the caller's setting.
    /// </summary>
    public static bool IsBlockableAddress(string? ip, [NotNullWhen(false)] out string? reason)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(ip))
        {
            reason = "Пустой IP-адрес.";
            return false;
        }

        var text = ip.Trim();
        var parts = text.Split('/', 2);
        if (!IPAddress.TryParse(parts[0].Trim().Trim('[', ']'), out var address))
        {
            reason = $"Некорректный IP-адрес: {text}.";
            return false;
        }

        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        bool isV4 = address.AddressFamily == AddressFamily.InterNetwork;

        if (parts.Length == 2)
        {
            int maxPrefix = isV4 ? 32 : 128;
            if (!int.TryParse(parts[1].Trim(), out var prefix) || prefix < 0 || prefix > maxPrefix)
            {
                reason = $"Некорректная маска подсети: {text}.";
                return false;
            }
            if (prefix == 0)
            {
                reason = "Диапазон /0 охватывает весь Интернет.";
                return false;
            }
        }

        if (IPAddress.IsLoopback(address))
        {
            reason = "Адрес обратной петли (localhost) блокировать нельзя.";
            return false;
        }

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            reason = "Неопределённый адрес (0.0.0.0 / ::) блокировать нельзя.";
            return false;
        }

        if (address.Equals(IPAddress.Broadcast))
        {
            reason = "Широковещательный адрес блокировать нельзя.";
            return false;
        }

        bool multicast = isV4
            ? (address.GetAddressBytes()[0] & 0xF0) == 0xE0
            : address.IsIPv6Multicast;
        if (multicast)
        {
            reason = "Групповой (multicast) адрес блокировать нельзя.";
            return false;
        }

        return true;
    }

    /// <summary>A TCP/UDP port number usable in a rule: 1..65535.</summary>
    public static bool IsValidPort(int port) => port is >= 1 and <= 65535;
}
