/*
 * Creates or updates a firewall rule through the COM firewall policy, matched by rule name.
 * UpsertGenericRule looks the rule up by name, creates and names a new rule object if none is
 * found, fills it from the DTO via ApplyDtoToComRule, and adds it to the rule collection only when
 * it is new. ToComProfiles turns profile flags into the COM bitmask. The rule, collection and
 * policy handles are released in the finally block whether or not an exception occurs.
 */
using System;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services
{
    public sealed partial class WindowsFirewallService : IPortDefenderFirewall
    {
        private static string UpsertGenericRule(FirewallRuleDto dto, string name, int direction)
        {
            object? policyHandle = null, rulesHandle = null;
            dynamic? comRule = null;
            try
            {
                    dynamic policy = CreatePolicy(out policyHandle);
                    var rules = policy.Rules; rulesHandle = rules; comRule = FindRule(rules, name);
                    bool isNew = comRule is null;
                    if (isNew) { Release(comRule); comRule = CreateRuleObject(); comRule.Name = name; }
                    ApplyDtoToComRule(comRule, dto, name, direction);
                    // An existing rule is changed in place, so only a new rule needs adding.
                    if (isNew) rules.Add(comRule);
                return name;
            }
            finally { Release(comRule); Release(rulesHandle); Release(policyHandle); }
        }

        private static int ToComProfiles(FirewallProfile profiles)
        {
            if (profiles.HasFlag(FirewallProfile.Domain) &&
                profiles.HasFlag(FirewallProfile.Private) &&
                profiles.HasFlag(FirewallProfile.Public))
                return ProfilesAll;

            // Only the low three bits are kept, and if none of them is set the rule applies to all
            // profiles rather than to none.
            int v = (int)profiles & 7;
            return v != 0 ? v : ProfilesAll;
        }

        private static void ApplyDtoToComRule(dynamic comRule, FirewallRuleDto dto, string name, int direction)
        {
            comRule.Name = name;
            // Blank DTO fields are skipped, so on update the existing rule keeps its current
            // values for them.
            if (!string.IsNullOrWhiteSpace(dto.Description)) comRule.Description = dto.Description;
            comRule.Direction = direction;
            comRule.Action    = dto.Action == FirewallAction.Allow ? ActionAllow : ActionBlock;
            comRule.Enabled   = dto.Enabled;
            comRule.Profiles  = ToComProfiles(dto.Profiles);
            comRule.Protocol  = dto.Protocol switch
            {
                FirewallProtocol.TCP => ProtoTcp,
                FirewallProtocol.UDP => ProtoUdp,
                _                    => ProtoAny,
            };

            // A non-blank ApplicationPath wins, and ApplicationName is used only when the path is
            // blank.
            string? appPath = string.IsNullOrWhiteSpace(dto.ApplicationPath) ? dto.ApplicationName : dto.ApplicationPath;
            if (!string.IsNullOrWhiteSpace(appPath))
                comRule.ApplicationName = appPath;
            if (!string.IsNullOrWhiteSpace(dto.ServiceName))
                comRule.ServiceName = dto.ServiceName;

            // The protocol is read back from the rule, and ports are set only for TCP or UDP. A
            // value that is not an int counts as any protocol, so no ports are set.
            int proto = comRule.Protocol is int p ? p : ProtoAny;
            if (proto is ProtoTcp or ProtoUdp)
            {
                if (!string.IsNullOrWhiteSpace(dto.LocalPorts))
                    comRule.LocalPorts = dto.LocalPorts.Trim();
                if (!string.IsNullOrWhiteSpace(dto.RemotePorts))
                    comRule.RemotePorts = dto.RemotePorts.Trim();
            }

            if (!string.IsNullOrWhiteSpace(dto.RemoteAddresses))
                comRule.RemoteAddresses = dto.RemoteAddresses.Trim();

            if (!string.IsNullOrWhiteSpace(dto.Grouping))
                comRule.Grouping = dto.Grouping;
            else if (name.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase))
                comRule.Grouping = RuleGroup;
        }
    }
}
