/*
 * Deletes, enables or disables Windows Firewall rules by name through the late-bound firewall
 * policy COM object. Both methods check and trim the name, then take the shared lock. They open
 * the policy and its Rules collection and go through the candidate names for the requested
 * direction. When a single direction is asked for, they skip rules whose Direction differs, act on
 * the rest and count how many succeeded. COM references are released in finally blocks: each found
 * rule right after use, then the collection and the policy on exit. A stopped firewall service
 * gets its own failure message; other exceptions are logged and reported as failures.
 */
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Управление правилами Windows Firewall через COM-интерфейс INetFwPolicy2
/// (<c>HNetCfg.FwPolicy2</c>). Все вызовы потокобезопасны (общий lock) и
/// позднo привязываются к COM-объекту через <c>dynamic</c>,
/// чтобы у проекта не требовалась прямая ссылка на сборку фаервола.
///
/// <para>Направления правил фаервола:</para>
/// <list type="bullet">
///   <item>1 — NET_FW_RULE_DIR_IN   (inbound / входящий)</item>
///   <item>2 — NET_FW_RULE_DIR_OUT  (outbound / исходящий)</item>
/// </list>
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    // ------------------------------------------------------------------
    // Удаление / переключение правила
    // ------------------------------------------------------------------

    public FirewallOperationResult DeleteRule(string ruleName, FirewallDirection direction = FirewallDirection.Both)
    {
        // A blank or whitespace-only name fails at once, without taking the lock or touching COM.
        if (string.IsNullOrWhiteSpace(ruleName))
            return FirewallOperationResult.Fail("Пустое имя правила.");

        string name = ruleName.Trim();
        lock (_sync)
        {
            // Kept as plain objects outside the try so the finally block can release whatever was
            // obtained before an exception.
            object? policy = null;
            object? rules = null;
            try
            {
                dynamic policyObj = CreatePolicy(out policy);
                dynamic ruleSet = policyObj.Rules;
                rules = ruleSet;

                int removed = 0;
                foreach (var n in CandidateNames(name, direction))
                {
                    // For Both, no direction check is made and every candidate name is passed
                    // straight to removal.
                    if (direction is FirewallDirection.In or FirewallDirection.Out)
                    {
                        var rule = FindRule(ruleSet, n);
                        if (rule is null) continue;
                        try
                        {
                            // DirIn is passed as the fallback, so with In requested, an unreadable
                            // Direction counts as a match. For example, a rule with Direction 2
                            // and In requested is skipped and not removed.
                            int have = SafeGetInt(rule, "Direction", DirIn);
                            bool match = direction == FirewallDirection.In ? have == DirIn : have == DirOut;
                            if (!match) continue;
                        }
                        finally
                        {
                            // The looked-up rule is only needed for the direction check, so it is
                            // released before removal, including on the skip path.
                            Release(rule);
                        }
                    }
                    // Only successful removals are counted. The result reports how many candidate
                    // names were removed, not just whether one was.
                    if (RemoveRuleByName(ruleSet, n)) removed++;
                }

                // Zero removals, whether no candidate existed or none matched the direction, is
                // reported as "not found".
                return removed > 0
                    ? FirewallOperationResult.Ok($"Правило {name} удалено (удалено: {removed}).", ruleName: name)
                    : FirewallOperationResult.Fail($"Правило {name} не найдено.", ruleName: name);
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                return FirewallOperationResult.Fail("Служба брандмауэра Windows недоступна (MpsSvc остановлена?).", name);
            }
            catch (Exception ex)
            {
                // Unexpected COM or other errors are logged with the trimmed name and turned into
                // a failure result rather than thrown.
                Log.Warning(ex, "DeleteRule({Name}) не выполнен", name);
                return FirewallOperationResult.Fail($"Не удалось удалить правило {name}: {FriendlyError(ex)}", name);
            }
            finally
            {
                // The collection is released before the policy it came from.
                Release(rules);
                Release(policy);
            }
        }
    }

    public FirewallOperationResult ToggleRule(string ruleName, FirewallDirection direction, bool enable)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
            return FirewallOperationResult.Fail("Пустое имя правила.");

        string name = ruleName.Trim();
        lock (_sync)
        {
            object? policy = null;
            object? rules = null;
            try
            {
                dynamic policyObj = CreatePolicy(out policy);
                dynamic ruleSet = policyObj.Rules;
                rules = ruleSet;

                int changed = 0;
                foreach (var n in CandidateNames(name, direction))
                {
                    var rule = FindRule(ruleSet, n);
                    if (rule is null) continue;
                    try
                    {
                        // This inner try makes a failure to set Enabled on one rule affect only
                        // that rule. The loop goes on to the remaining candidates.
                        try
                        {
                            if (direction is FirewallDirection.In or FirewallDirection.Out)
                            {
                                int have = SafeGetInt(rule, "Direction", DirIn);
                                bool match = direction == FirewallDirection.In ? have == DirIn : have == DirOut;
                                // The continue inside the try still runs the outer finally, so a
                                // skipped rule is released too.
                                if (!match) continue;
                            }
                            rule.Enabled = enable;
                            // The counter is only incremented after the assignment succeeds. If
                            // every assignment throws, the result is the same "not found" failure
                            // as when no rule exists.
                            changed++;
                        }
                        catch (Exception pe)
                        {
                            Log.Warning(pe, "ToggleRule({Name}): не удалось переключить Enabled", n);
                        }
                    }
                    finally
                    {
                        Release(rule);
                    }
                }

                // The message reflects the requested state, not a value read back from the rule.
                return changed > 0
                    ? FirewallOperationResult.Ok($"Правило {name} {(enable ? "включено" : "выключено")}.", ruleName: name)
                    : FirewallOperationResult.Fail($"Правило {name} не найдено.", ruleName: name);
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                return FirewallOperationResult.Fail("Служба брандмауэра Windows недоступна (MpsSvc остановлена?).", name);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ToggleRule({Name}) не выполнен", name);
                return FirewallOperationResult.Fail($"Не удалось переключить правило {name}: {FriendlyError(ex)}", name);
            }
            finally
            {
                // This mirrors DeleteRule: the rule collection is released first, then the policy.
                Release(rules);
                Release(policy);
            }
        }
    }
}
