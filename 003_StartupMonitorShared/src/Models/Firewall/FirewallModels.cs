namespace StartupMonitor.Shared.Models.Firewall;

/// <summary>One Windows Firewall rule as the program reads and writes it.</summary>
public class FirewallRuleDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public FirewallDirection Direction { get; set; } = FirewallDirection.Inbound;
    public FirewallAction Action { get; set; } = FirewallAction.Block;
    public FirewallProtocol Protocol { get; set; } = FirewallProtocol.Any;
    /// <summary>NetFw port list ("80,443", "1000-2000"); empty or "*" for any.</summary>
    public string LocalPorts { get; set; } = string.Empty;
    public string RemotePorts { get; set; } = string.Empty;
    /// <summary>NetFw address list, comma-separated; empty or "*" for any.</summary>
    public string RemoteAddresses { get; set; } = string.Empty;
    /// <summary>Null unless set, so that ApplicationName is used in its place.</summary>
    public string? ApplicationPath { get; set; }
    public string ApplicationName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string Grouping { get; set; } = string.Empty;
    public FirewallProfile Profiles { get; set; } = FirewallProfile.All;
    public bool Enabled { get; set; } = true;
    /// <summary>The rule was made by this program.</summary>
    public bool IsManaged { get; set; }
}

/// <summary>Exported set of rules (a file the user keeps, or the payload of Export/Import).</summary>
public class FirewallBackupDto
{
    public string Version { get; set; } = "1";
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public string Description { get; set; } = string.Empty;
    public List<FirewallRuleDto> Rules { get; set; } = new();
}

/// <summary>State of the Windows firewall and of the program's rules.</summary>
public class FirewallStatusDto
{
    /// <summary>The firewall COM object could be reached.</summary>
    public bool Available { get; set; }
    public bool Enabled { get; set; }
    public bool DomainEnabled { get; set; }
    public bool PrivateEnabled { get; set; }
    public bool PublicEnabled { get; set; }
    /// <summary>NET_FW_PROFILE_TYPE2 mask of the active profiles.</summary>
    public int CurrentProfiles { get; set; }
    public int ManagedRulesCount { get; set; }
    public int BlockedIpsCount { get; set; }
}

/// <summary>Outcome of a firewall operation, sent back to the UI.</summary>
public class FirewallOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>Name(s) of the rule(s) touched, "+"-joined when there are several.</summary>
    public string? RuleName { get; set; }
    /// <summary>The blocked-address set changed, so its cached view must be rebuilt.</summary>
    public bool RebuildCap { get; set; }

    public static FirewallOperationResult Ok(string message, string? ruleName = null, bool rebuildCap = false)
        => new() { Success = true, Message = message, RuleName = ruleName, RebuildCap = rebuildCap };

    public static FirewallOperationResult Fail(string message, string? ruleName = null)
        => new() { Success = false, Message = message, RuleName = ruleName };
}

// Requests. Each has the same property names as its positional *Payload record in
// StartupMonitor.Shared.Models, so PipeServer reads either form.

public class BlockIpRequest
{
    public string Ip { get; set; } = string.Empty;
    public FirewallDirection Direction { get; set; } = FirewallDirection.Both;
    /// <summary>Add the address to the shared aggregated rule instead of a rule of its own.</summary>
    public bool Aggregated { get; set; } = true;
    /// <summary>Ban length; null means permanent.</summary>
    public int? BanDurationMinutes { get; set; }
    public string? Reason { get; set; }
}

public class UnblockIpRequest
{
    public string Ip { get; set; } = string.Empty;
    public FirewallDirection Direction { get; set; } = FirewallDirection.Both;
}

public class BlockPortRequest
{
    public int Port { get; set; }
    public FirewallProtocol Protocol { get; set; } = FirewallProtocol.Tcp;
    public FirewallDirection Direction { get; set; } = FirewallDirection.Inbound;
    public string? ApplicationPath { get; set; }
    public string? Reason { get; set; }
}

public class UnblockPortRequest
{
    public int Port { get; set; }
    public FirewallProtocol Protocol { get; set; } = FirewallProtocol.Tcp;
    public FirewallDirection Direction { get; set; } = FirewallDirection.Inbound;
    public string? ApplicationPath { get; set; }
}

public class CreateRuleRequest
{
    public FirewallRuleDto? Rule { get; set; }
}

public class DeleteRuleRequest
{
    public string? Name { get; set; }
    public FirewallDirection Direction { get; set; } = FirewallDirection.Both;
}

public class ToggleRuleRequest
{
    public string? Name { get; set; }
    public FirewallDirection Direction { get; set; } = FirewallDirection.Both;
    public bool Enable { get; set; }
}

public class SetFilteringModeRequest
{
    public FirewallFilteringMode Mode { get; set; }
}

/// <summary>One application in the network access matrix.</summary>
public class AppAccessMatrixItemDto
{
    public string ProcessName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public AccessControlState State { get; set; }
    public AccessRuleScope Scope { get; set; }
    /// <summary>False for processes that must not be cut off the network.</summary>
    public bool CanBlock { get; set; } = true;
    public ProcessProtectionLevel ProtectionLevel { get; set; }
}

public class SetAppAccessStateRequest
{
    public string ApplicationPath { get; set; } = string.Empty;
    public string? ProcessName { get; set; }
    public AccessRuleScope Scope { get; set; }
    public AccessControlState TargetState { get; set; }
}
