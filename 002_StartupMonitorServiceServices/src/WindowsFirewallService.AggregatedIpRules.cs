using Microsoft.Win32;
using StartupMonitor.Service.Services.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Port Defender firewall service — uses NetFwPolicy2 COM API directly.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    /// <summary>Set DefaultOutboundAction on INetFwPolicy2 to the given action for profiles 1, 2 and 4.</summary>
    private static void SetDefaultOutboundAll(dynamic policy, int action)
    {
        // No error handling here: if one profile throws, the profiles set before it keep the new
        // action.
        foreach (int p in new[] { ProfileDomain, ProfilePrivate, ProfilePublic }) policy.DefaultOutboundAction[p] = action;
    }

    /// <summary>Check if policy already blocks all outbound by default.</summary>
    private static bool IsDefaultOutboundBlocked(dynamic policy)
    {
        foreach (int p in new[] { ProfileDomain, ProfilePrivate, ProfilePublic })
        {
            try
            {
                // True as soon as any one profile reports block, not only when all do. A profile
                // whose read throws is skipped.
                if (Convert.ToInt32(policy.DefaultOutboundAction[p]) == ActionBlock) return true; // NET_FW_ACTION_BLOCK
            }
            catch { }
        }
        // Also reached when every profile read failed.
        return false;
    }

    // ── Aggregated single rule per process ──────────────────

    /// <summary>Add a single IP into the aggregated rule for a process.
    /// Creates the rule if it doesn't exist; returns the rule name.</summary>
    private string AddIpToAggregated(string normalizedIp, int direction, string ruleName, string description)
    {
        object? policy = null;
        object? rules = null;
        dynamic? rule = null;
        try
        {
            var fw = CreatePolicy(out policy!);
            var rulesObj = fw.Rules;
            // Stored right away so the finally block releases the collection even if FindRule
            // throws.
            rules = rulesObj;

            rule = FindRule(rulesObj, ruleName);
            if (rule == null)
            {
                // Create the single rule with normalized IP
                rule = CreateRuleObject();
                rule.Name = ruleName;
                rule.Description = description;
                rule.Grouping = RuleGroup;
                rule.Direction = direction;
                rule.Action = ActionBlock; // NET_FW_ACTION_BLOCK
                rule.Enabled = true;
                rule.Profiles = ProfilesAll;
                rule.Protocol = ProtoAny;
                // A new rule starts with just this address. Later addresses are merged into it by
                // UpdateAggregatedIpRule.
                rule.RemoteAddresses = normalizedIp;
                rulesObj.Add(rule);
                return ruleName;
            }

            // Update existing rule: read current, add the IP
            UpdateAggregatedIpRule(rule, normalizedIp, direction);
            return ruleName; // caller knows which name to track
        }
        finally
        {
            // Runs on both return paths and on exceptions, releasing in reverse order of
            // acquisition.
            Release(rule);
            Release(rules);
            Release(policy);
        }
    }
}
