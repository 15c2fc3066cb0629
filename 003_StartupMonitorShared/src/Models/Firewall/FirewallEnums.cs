namespace StartupMonitor.Shared.Models.Firewall;

// Pinned values: these enums travel as numbers over the pipe and into the settings file. Where
// Windows Firewall has a COM number for a value, the same number is used.

/// <summary>Rule direction (NET_FW_RULE_DIR: In = 1, Out = 2).</summary>
public enum FirewallDirection
{
    Inbound = 1,
    In = Inbound,

    Outbound = 2,
    Out = Outbound,

    Both = 3,
    Any = Both,
    InOutBoth = Both,
}

/// <summary>IP protocol number as NetFw uses it.</summary>
public enum FirewallProtocol
{
    Tcp = 6,
    TCP = Tcp,

    Udp = 17,
    UDP = Udp,

    Any = 256,
}

/// <summary>NET_FW_ACTION.</summary>
public enum FirewallAction
{
    Block = 0,
    Allow = 1,
}

/// <summary>NET_FW_PROFILE_TYPE2 bit mask.</summary>
[Flags]
public enum FirewallProfile
{
    Domain = 1,
    Private = 2,
    Public = 4,
    All = Domain | Private | Public,
    Any = All,
}

/// <summary>
/// How the service filters traffic. Off leaves Windows defaults, KillerOnly adds default-deny with
/// whitelist, AdditionalLayer blocks everything (killswitch), Full turns the Windows firewall off.
/// </summary>
public enum FirewallFilteringMode
{
    Off = 0,
    Normal = Off,
    BlacklistAllowAll = Off,
    Monitoring = Off,

    KillerOnly = 1,
    Whitelist = KillerOnly,
    WhitelistOnly = KillerOnly,
    Basic = KillerOnly,
    DefaultDeny = KillerOnly,

    AdditionalLayer = 2,
    Killswitch = AdditionalLayer,
    KillswitchAllBlock = AdditionalLayer,

    Full = 3,
    Disabled = Full,
}

/// <summary>Ready-made firewall rule sets.</summary>
public enum SecurityPresetType
{
    ResetToDefaults = 0,
    ResetToDefault = ResetToDefaults,

    Gaming = 1,
    GamingOptimized = Gaming,

    PublicWifi = 2,
    PublicWifiSecure = PublicWifi,

    MaxPrivacy = 3,
}

/// <summary>Length of a port-defender window, in seconds (read as TimeSpan.FromSeconds((int)unit)).</summary>
public enum TimeWindowUnit
{
    Seconds = 1,
    Minutes = 60,
    Minute = Minutes,
    Hours = 3600,
}

/// <summary>The user's (or the autonomous AI's) answer to a network connection alert.</summary>
public enum NetworkAlertResolution
{
    AllowSession = 0,
    BlockSession = 1,

    AlwaysAllow = 2,
    AllowWhitelist = AlwaysAllow,

    BlockAlways = 3,

    IgnoreSession = 4,
    TimedOut = IgnoreSession,

    PortAllowAlways = 5,
    AllowPort = PortAllowAlways,

    AutonomousAllow = 6,
    AutonomousBlock = 7,
}

/// <summary>What became of a connection recorded in the history.</summary>
public enum NetworkConnectionVerdict
{
    Pending = 0,

    AllowedBySession = 1,
    Allowed = AllowedBySession,

    BlockedBySession = 2,
    Blocked = BlockedBySession,

    AllowedByWhitelist = 3,
    Whitelist = AllowedByWhitelist,

    BlockedByBlacklist = 4,
    Blacklist = BlockedByBlacklist,

    AllowedAutonomous = 5,
    AllowedByFirewallRule = 6,
    RuleCreated = 7,
    Established = 8,
    Dropped = 9,
    Threatened = 10,
    Quarantined = 11,
}

/// <summary>Network access policy of one application in the access matrix.</summary>
public enum AccessControlState
{
    PromptByDefault = 0,
    NoControl = PromptByDefault,

    Allowed = 1,
    Whitelist = Allowed,

    Blocked = 2,
    Blacklist = Blocked,
}

/// <summary>Lifetime of an access-matrix rule.</summary>
public enum AccessRuleScope
{
    Persistent = 0,
    ApplicationOnly = Persistent,
    Session = 1,
}

/// <summary>How dangerous it is to cut a process off the network.</summary>
public enum ProcessProtectionLevel
{
    None = 0,
    Warning = 1,
    Critical = 2,
}
