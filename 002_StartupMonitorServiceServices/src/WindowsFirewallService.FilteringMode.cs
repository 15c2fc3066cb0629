using Serilog;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Helpers;
namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    public FirewallOperationResult SetFilteringMode(FirewallFilteringMode mode)
    {
        // Rejects integers cast to the enum that match no defined mode, before any COM object is
        // created.
        if (!Enum.IsDefined(typeof(FirewallFilteringMode), mode))
            return FirewallOperationResult.Fail($"Неизвестный режим фильтрации: {mode}.");

        // Serializes mode changes so concurrent callers cannot interleave policy and rule edits.
        lock (_sync)
        {
            // Declared outside the try so finally can release whatever was obtained, even if
            // CreatePolicy or the switch throws. A null here means the step was never reached.
            object policyCom = null;
            object rulesCom = null;
            try
            {
                dynamic policy = CreatePolicy(out policyCom);
                dynamic rules = policy.Rules;
                // Kept for release in finally, where the rules object is released before the
                // policy it came from.
                rulesCom = rules;
                switch (mode)
                {
                    case FirewallFilteringMode.Off:
                        SetFirewallEnabledAll(policy, true);
                        SetDefaultOutboundAll(policy, FwEnums.NetFwActionAllow);
                        RemoveRuleByName(rules, KillswitchRuleNameIn);
                        RemoveRuleByName(rules, KillswitchRuleNameOut);
                        break;
                    case FirewallFilteringMode.KillerOnly:
                        SetFirewallEnabledAll(policy, true);
                        RemoveRuleByName(rules, KillswitchRuleNameIn);
                        RemoveRuleByName(rules, KillswitchRuleNameOut);
                        SetDefaultOutboundAll(policy, FwEnums.NetFwActionBlock);
                        break;
                    case FirewallFilteringMode.AdditionalLayer:
                        SetFirewallEnabledAll(policy, true);
                        UpsertKillswitchRule(rules, KillswitchRuleNameIn, FwEnums.NetFwRuleDirectionIn);
                        UpsertKillswitchRule(rules, KillswitchRuleNameOut, FwEnums.NetFwRuleDirectionOut);
                        break;
                    case FirewallFilteringMode.Full:
                        RemoveRuleByName(rules, KillswitchRuleNameIn);
                        RemoveRuleByName(rules, KillswitchRuleNameOut);
                        SetFirewallEnabledAll(policy, false);
                        break;
                }
                Log.Information("Firewall: режим фильтрации -> {Mode}", mode);
                return FirewallOperationResult.Ok($"Режим фильтрации: {mode}.");
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                // A stopped firewall service returns this fixed message without a log entry. Other
                // errors are logged below.
                return FirewallOperationResult.Fail("Служба брандмауэра Windows недоступна (MpsSvc остановлена?).");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SetFilteringMode({Mode}) не выполнен", mode);
                return FirewallOperationResult.Fail($"Не удалось установить режим {mode}: {FriendlyError(ex)}");
            }
            finally { Release(rulesCom); Release(policyCom); }
        }
    }
}
