/*
 * Manages per-address block rules in Windows Defender Firewall through its COM policy object. Each
 * rule covers one address and one direction and is named by SingleIpRuleName, so removal can find
 * it again by that name alone. Both methods get the policy and its Rules collection, then release
 * the rule, collection and policy references in finally blocks.
 */
using System;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Windows Defender Firewall — блокировка входящих/исходящих по отдельным правилам на адрес.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    private string UpsertSingleIpRule(string normalizedIp, int direction, string reason)
    {
        var name = SingleIpRuleName(normalizedIp, direction);
        object? policyCom = null;
        dynamic? rules = null;
        dynamic? rule = null;
        try
        {
            dynamic policy = CreatePolicy(out policyCom);
            rules = policy.Rules;

            rule = FindRule(rules, name);
            if (rule != null)
            {
                // A matching rule is only re-enabled; its description and settings stay as they
                // were, so a new reason is not recorded.
                rule.Enabled = true;
                return name;
            }

            Release(rule);

            rule = CreateRuleObject();
            rule.Name        = name;
            // Trim drops the trailing space when reason is null or empty.
            rule.Description = $"Блокировка IP {normalizedIp} (StartupMonitor). {reason ?? string.Empty}".Trim();
            rule.Grouping    = RuleGroup;
            rule.Direction   = direction;
            rule.Action      = ActionBlock; // NET_FW_ACTION_BLOCK
            rule.Enabled     = true;
            rule.Profiles    = ProfilesAll;
            rule.Protocol    = ProtoAny;
            rule.RemoteAddresses = normalizedIp;

            // The finally block still releases the local rule reference after the collection has
            // added it.
            rules.Add(rule);
            return name;
        }
        finally
        {
            Release(rule);
            Release(rules);
            Release(policyCom);
        }
    }
    private bool RemoveSingleIpRules(string normalizedIp, FirewallDirection direction)
    {
        object? policyCom = null;
        dynamic? rules = null;
        try
        {
            dynamic policy = CreatePolicy(out policyCom);
            rules  = policy.Rules;

            bool any = false;
            foreach (var dir in WantedDirs(direction))
                any |= RemoveRuleByName(rules, SingleIpRuleName(normalizedIp, dir));

            return any;
        }
        finally
        {
            Release(rules);
            Release(policyCom);
        }
    }
}
