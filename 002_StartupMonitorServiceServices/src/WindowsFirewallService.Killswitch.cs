namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService
{
    /// <summary>Turns the firewall on or off in all three profiles (domain, private, public).</summary>
    private static void SetFirewallEnabledAll(dynamic policy, bool enabled)
    {
        // Each profile is set through its own index of FirewallEnabled, so all three end in the
        // same state.
        foreach (int p in new[] { ProfileDomain, ProfilePrivate, ProfilePublic }) policy.FirewallEnabled[p] = enabled;
    }

    /// <summary>Creates or enables the "block everything" kill-switch rule for a direction.</summary>
    private static void UpsertKillswitchRule(dynamic rules, string name, int direction)
    {
        // An existing rule of that name is updated in place, so repeated calls leave one rule per
        // name.
        dynamic? rule = FindRule(rules, name);
        var isNew = rule is null;
        try
        {
            if (isNew) rule = CreateRuleObject();
            rule!.Name = name;
            rule.Description = $"Kill-switch: блокировка всех {(direction == FwEnums.NetFwRuleDirectionOut ? "исходящих" : "входящих")} соединений (StartupMonitor).";
            rule.Grouping = RuleGroup;
            rule.Direction = direction;
            rule.Action = FwEnums.NetFwActionBlock;
            rule.Profiles = ProfilesAll;
            rule.Protocol = ProtoAny;
            rule.Enabled = true;
            // Only a newly created object is added, because a found rule already sits in the
            // collection.
            if (isNew) rules.Add(rule);
        }
        finally
        {
            // Released whether the rule was found or created, even if Add throws.
            Release((object?)rule);
        }
    }

    /// <summary>Whether an enabled kill-switch rule exists for at least one direction.</summary>
    private static bool IsKillswitchActive(dynamic rules)
    {
        foreach (var name in new[] { KillswitchRuleNameIn, KillswitchRuleNameOut })
        {
            object? rule = FindRule(rules, name);
            if (rule is null) continue;
            try
            {
                // With Allow as the fallback, a rule whose Action cannot be read never counts as
                // active.
                if (SafeGetBool(rule, "Enabled", false) && SafeGetInt(rule, "Action", FwEnums.NetFwActionAllow) == FwEnums.NetFwActionBlock)
                    return true;
            }
            finally
            {
                Release(rule);
            }
        }
        return false;
    }
}
