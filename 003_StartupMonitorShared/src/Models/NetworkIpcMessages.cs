using System.Collections.Generic;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

/// <summary>Payload for BlockPort request.</summary>
public record BlockPortPayload(
    int Port,
    FirewallProtocol Protocol = FirewallProtocol.Tcp,
    FirewallDirection Direction = FirewallDirection.Inbound,
    string? ApplicationPath = null,
    string? Reason = null);

/// <summary>Payload for UnblockPort request.</summary>
public record UnblockPortPayload(
    int Port,
    FirewallProtocol Protocol = FirewallProtocol.Tcp,
    FirewallDirection Direction = FirewallDirection.Inbound,
    string? ApplicationPath = null);

/// <summary>Payload for ListBans response.</summary>
public record ActiveBansPayload(List<ActiveBanDto> Bans);

/// <summary>Payload for ListRules response.</summary>
public record FirewallRulesPayload(List<FirewallRuleDto> Rules);

/// <summary>Payload for CreateRule request.</summary>
public record CreateRulePayload(FirewallRuleDto Rule);

/// <summary>Payload for DeleteRule request.</summary>
public record DeleteRulePayload(string Name, FirewallDirection Direction = FirewallDirection.Both);

/// <summary>Payload for ToggleRule request.</summary>
public record ToggleRulePayload(string Name, FirewallDirection Direction, bool Enable);

/// <summary>Payload for SetFilteringMode request.</summary>
public record FilteringModePayload(FirewallFilteringMode Mode);
