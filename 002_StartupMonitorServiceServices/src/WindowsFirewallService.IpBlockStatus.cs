/*
 * Checks whether an address matches any enabled block rule in the firewall policy and merges
 * inbound and outbound matches into one status, releasing the policy objects afterward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    public FirewallBlockStatus IsIpBlocked(string ip)
    {
        // Null becomes empty and surrounding whitespace is trimmed before normalizing.
        var normalized = NormalizeAddress((ip ?? string.Empty).Trim());
        object? policy = null;
        object? rules = null;

        try
        {
            var fwPolicy = CreatePolicy(out policy);
            var fwRules = fwPolicy.Rules;
            // Kept outside the try so the finally block can release it if enumeration throws.
            rules = fwRules;

            var blockInbound = false;
            var blockOutbound = false;

            foreach (dynamic rule in (IEnumerable)EnumerateRules(fwRules))
            {
                // Only enabled rules whose action is Block count toward the result.
                if (!rule.Enabled || rule.Action != FirewallAction.Block)
                    continue;

                if (!AddressListContains(rule.RemoteAddresses, normalized))
                    continue;

                // Flags accumulate across rules, so one matching inbound rule plus one matching
                // outbound rule yields BothBlocked.
                if (rule.Direction == FirewallDirection.Inbound)
                    blockInbound = true;
                if (rule.Direction == FirewallDirection.Outbound)
                    blockOutbound = true;
            }

            if (blockInbound && blockOutbound)
                return FirewallBlockStatus.BothBlocked;
            if (blockInbound)
                return FirewallBlockStatus.InboundBlocked;
            if (blockOutbound)
                return FirewallBlockStatus.OutboundBlocked;

            return FirewallBlockStatus.NotBlocked;
        }
        finally
        {
            // Either variable is still null here if CreatePolicy threw.
            Release(rules);
            Release(policy);
        }
    }
}
