/*
 * Adds or removes single IP addresses in an aggregated block rule whose RemoteAddresses holds a
 * comma-separated list. UpdateAggregatedIpRule merges one address into a given rule object, drops
 * any "*" wildcard, writes the list back sorted, then sets block, direction, protocol and profile
 * values and reads them back. RemoveIpFromAggregated finds the named rule in a newly created
 * policy, deletes the address, and removes the whole rule once no addresses remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService
{
    internal static void UpdateAggregatedIpRule(object ruleObject, string normalizedIp, int direction)
    {
        ArgumentNullException.ThrowIfNull(ruleObject);
        ArgumentException.ThrowIfNullOrWhiteSpace(normalizedIp);
        if (direction is not (DirIn or DirOut)) throw new ArgumentOutOfRangeException(nameof(direction));

        dynamic rule = ruleObject;
        var addresses = new HashSet<string>(
            SplitAddresses((string)rule.RemoteAddresses ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);
        var addressesChanged = addresses.Remove("*") | addresses.Add(normalizedIp);
        if (addressesChanged)
        {
            // Единый порядок исключает повтор и перестановку без изменения смысла правила.
            rule.RemoteAddresses = string.Join(",", addresses.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
        }

        // Подтверждаем фактическое типизированное значение, а не вызов метода.
        rule.Direction = direction;
        rule.Action = ActionBlock;
        rule.Profiles = ProfilesAll;
        rule.Protocol = ProtoAny;
        rule.Enabled = true;
        // Each value is read back after assignment, and any mismatch throws instead of leaving a
        // partly configured rule.
        if ((bool)rule.Enabled != true || (int)rule.Action != ActionBlock ||
            (int)rule.Direction != direction || (int)rule.Protocol != ProtoAny ||
            (int)rule.Profiles != ProfilesAll)
        {
            throw new InvalidOperationException("Брандмауэр не подтвердил обязательные свойства управляемой блокировки IP.");
        }
    }

    private bool RemoveIpFromAggregated(string normalizedIp, string ruleName)
    {
        object? policy = null, rules = null;
        dynamic? rule = null;
        try
        {
            // Правилом считается экземпляр Rules.Item, а не запись коллекции.
            var collection = CreatePolicy(out policy).Rules;
            rules = collection;
            rule = FindRule(collection, ruleName);
            if (rule is null) return false;

            var addresses = new HashSet<string>(
                SplitAddresses((string)rule.RemoteAddresses ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            // An address that is not present returns false without writing anything.
            if (!addresses.Remove(normalizedIp)) return false;

            if (addresses.Count is 0)
            {
                // The rule is released and nulled before removal, so the finally block does not
                // pass it to Release a second time.
                Release(rule);
                rule = null;
                RemoveRuleByName(collection, ruleName);
            }
            else
            {
                rule.RemoteAddresses = string.Join(
                    ",",
                    addresses.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            }

            return true;
        }
        finally
        {
            Release(rule);
            Release(rules);
            Release(policy);
        }
    }
}
