/*
 * Turns one dynamic firewall rule object into a FirewallRuleDto, reading each property through the
 * SafeGet helpers and mapping its numeric direction, action, protocol and profile codes onto the
 * shared enums.
 */
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    // ── Reading ──────────────────────────────────────────────────────────────

    private static FirewallRuleDto ReadRule(dynamic r)
    {
        // A missing name becomes empty, so the prefix check below never calls StartsWith on null.
        string name     = SafeGet(r, "Name") ?? string.Empty;
        var direction = (int)SafeGetInt(r, "Direction", DirIn);
        var action    = (int)SafeGetInt(r, "Action",    ActionBlock);
        // Any protocol number other than ProtoTcp and ProtoUdp is reported as Any.
        var proto     = (int)SafeGetInt(r, "Protocol", ProtoAny);

        // A blank per-rule Profiles mask (0) means the rule applies to all profiles.
        var profiles  = (int)(SafeGetInt(r, "Profiles", ProfilesAll) & 7);
        // Example: a mask of 8 keeps no bits after & 7 and gives 0, which is then widened to 7.
        if (profiles == 0) profiles = 7;

        string app      = SafeGet(r, "ApplicationName");
        // Rules whose name begins with RulePrefix, in any letter case, are flagged IsManaged.
        bool isManaged  = name.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase);

        // Only DirOut maps to Outbound and only ActionAllow maps to Allow; every other code falls
        // to Inbound and Block.
        return new FirewallRuleDto
        {
            Name          = name,
            Description   = SafeGet(r, "Description") ?? string.Empty,
            Direction     = direction == DirOut ? FirewallDirection.Outbound : FirewallDirection.Inbound,
            Action        = action  == ActionAllow ? FirewallAction.Allow       : FirewallAction.Block,
            Protocol      = proto switch { ProtoTcp => FirewallProtocol.TCP, ProtoUdp => FirewallProtocol.UDP, _ => FirewallProtocol.Any },
            LocalPorts    = SafeGet(r, "LocalPorts") ?? string.Empty,
            RemotePorts   = SafeGet(r, "RemotePorts"),
            RemoteAddresses = SafeGet(r, "RemoteAddresses") ?? string.Empty,
            ApplicationPath = app,
            ServiceName     = SafeGet(r, "ServiceName"),
            Enabled       = SafeGetBool(r, "Enabled", true),
            Profiles      = (FirewallProfile)profiles,
            Grouping      = SafeGet(r, "Grouping"),
            IsManaged     = isManaged,
        };
    }
}
