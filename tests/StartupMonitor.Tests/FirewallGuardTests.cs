using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Tests;

public class FirewallGuardTests
{
    [Theory]
    [InlineData(" 203.0.113.7 ")]
    [InlineData("192.168.1.50")]
    [InlineData("198.51.100.0/24")]
    [InlineData("2001:db8::1")]
    public void Public_private_and_ranged_addresses_are_blockable(string ip)
    {
        Assert.True(FirewallGuard.IsBlockableAddress(ip, out var reason));
        Assert.Null(reason);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not-an-ip")]
    [InlineData("127.0.0.1")]
    [InlineData("::1")]
    [InlineData("0.0.0.0")]
    [InlineData("::")]
    [InlineData("255.255.255.255")]
    [InlineData("224.0.0.251")]
    [InlineData("ff02::1")]
    [InlineData("1.2.3.4/0")]
    [InlineData("1.2.3.4/33")]
    public void Self_cutting_or_malformed_addresses_are_refused_with_a_reason(string? ip)
    {
        Assert.False(FirewallGuard.IsBlockableAddress(ip, out var reason));
        Assert.False(string.IsNullOrWhiteSpace(reason));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(65535, true)]
    [InlineData(65536, false)]
    public void Port_range_is_checked(int port, bool valid)
    {
        Assert.Equal(valid, FirewallGuard.IsValidPort(port));
    }
}
