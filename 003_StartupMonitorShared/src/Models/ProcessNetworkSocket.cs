using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// One TCP/UDP socket of a process (from the IP Helper tables). Not sealed: TcpSocketInfo and the
/// UI's ConnectionRow extend it and copy these properties.
/// </summary>
public class ProcessNetworkSocket
{
    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = string.Empty;

    /// <summary>"TCP" or "UDP".</summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "TCP";

    [JsonPropertyName("localAddress")]
    public string LocalAddress { get; set; } = string.Empty;

    [JsonPropertyName("localPort")]
    public int LocalPort { get; set; }

    [JsonPropertyName("remoteAddress")]
    public string RemoteAddress { get; set; } = string.Empty;

    [JsonPropertyName("remotePort")]
    public int RemotePort { get; set; }

    /// <summary>TCP state text such as "ESTABLISHED" or "LISTEN"; empty for UDP.</summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("isRemotePrivate")]
    public bool IsRemotePrivate { get; set; }

    /// <summary>"address:port", with IPv6 addresses in brackets.</summary>
    [JsonIgnore]
    public string RemoteEndPoint => RemoteAddress.Contains(':')
        ? $"[{RemoteAddress}]:{RemotePort}"
        : $"{RemoteAddress}:{RemotePort}";

    /// <summary>
    /// True for addresses that never leave the local network: loopback, RFC 1918, carrier-grade
    /// NAT (100.64/10), link-local, and IPv6 unique-local/link-local/site-local. Text that is not
    /// an IP address is not private.
    /// </summary>
    public static bool CheckIsPrivateAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        if (!IPAddress.TryParse(address.Trim().Trim('[', ']'), out var ip)) return false;

        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254);
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
        }

        return false;
    }
}
