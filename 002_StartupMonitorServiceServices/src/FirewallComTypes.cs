namespace StartupMonitor.Service.Services;

/// <summary>
/// Windows Firewall is unavailable: the COM class is not registered or the policy object could not be created.
/// <see cref="WindowsFirewallService"/> returns this as an "unavailable" result, not as a failure.
/// </summary>
public sealed class FirewallNotAvailableException : Exception
{
    public FirewallNotAvailableException(string message) : base(message) { }

    public FirewallNotAvailableException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Enumeration values of the firewall COM API (NET_FW_ACTION, NET_FW_RULE_DIRECTION).</summary>
internal static class FwEnums
{
    public const int NetFwActionBlock = 0;
    public const int NetFwActionAllow = 1;
    public const int NetFwRuleDirectionIn = 1;
    public const int NetFwRuleDirectionOut = 2;
}

/// <summary>In which directions an IP address is blocked by an enabled blocking rule.</summary>
public enum FirewallBlockStatus
{
    NotBlocked = 0,
    InboundBlocked = 1,
    OutboundBlocked = 2,
    BothBlocked = 3
}
