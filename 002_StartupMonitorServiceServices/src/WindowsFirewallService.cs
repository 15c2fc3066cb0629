/*
 * Blocks and unblocks IP addresses in Windows Firewall and reports its state through the COM
 * firewall policy object. BlockIp and UnblockIp validate and normalize the address outside the
 * lock, then change rules while holding the shared _sync lock, so concurrent calls cannot
 * interleave their edits. Each direction (inbound, outbound or both) is handled by a separate
 * helper call, and the per-call outcomes are merged into one FirewallOperationResult. GetStatus
 * opens the policy and its rule collection, reads profile and rule counts, and releases both COM
 * objects in a finally block.
 */
using Microsoft.Win32.TaskScheduler;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Управление правилами Брандмауэра Windows через COM
/// (HNetCfg.FwPolicy2) — без внешних процессов. Модель:
///  • ОДНО агрегированное правило Block на направление со списком RemoteAddresses;
///  • legacy-режим: отдельное правило на каждый IP;
///  • kill-switch: пара правил «блокировать всё» — отдельно для входящих и исходящих.
/// Все имена правил — с префиксом StartupMonitor_, группа — StartupMonitor.
/// Недоступность службы брандмауэра возвращается как результат, а не исключение.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    public const string RulePrefix = "StartupMonitor_";
    public const string RuleGroup = "StartupMonitor";
    public const string AggregatedRuleNameIn = "StartupMonitor_Blocked_IPs_In";
    public const string AggregatedRuleNameOut = "StartupMonitor_Blocked_IPs_Out";
    public const string KillswitchRuleNameIn = "StartupMonitor_Killswitch_BlockAll_In";
    public const string KillswitchRuleNameOut = "StartupMonitor_Killswitch_BlockAll_Out";

    private const string PolicyProgId = "HNetCfg.FwPolicy2";
    private const string RuleProgId = "HNetCfg.FWRule";

    /// <summary>
    /// These direction, action, protocol and profile values mirror the numeric constants expected
    /// by the Windows Firewall COM API, which takes plain integers here.
    /// </summary>
    private const int DirIn = 1;
    private const int DirOut = 2;
    private const int ActionBlock = 0;
    private const int ActionAllow = 1;

    private const int ProtoAny = 256;
    private const int ProtoTcp = 6;
    private const int ProtoUdp = 17;

    private const int ProfileDomain = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;
    /// <summary>
    /// Covers every profile at once, unlike the single-profile bit flags above it.
    /// </summary>
    private const int ProfilesAll = 0x7FFFFFFF;

    private const int HResultServiceDisabled = -2147023838; /* ERROR_SERVICE_DISABLED */
    private const int HResultAccessDenied = unchecked((int)0x80070005);
    private const int HResultFirewallServiceDown = unchecked((int)0x8007042C); /* ERROR_SERVICE_DEPENDENCY_FAIL */

    public FirewallStatusDto GetStatus()
    {
        using var scope = ExecutionProfiler.Measure("Service.Firewall.GetStatus");

        object? comPolicy = null;
        object? rules = null;
        try
        {
            // comPolicy is an out parameter so the finally block can release the raw COM object
            // even if a later property read throws.
            dynamic policy = CreatePolicy(out comPolicy);
            rules = policy.Rules;
            int types;
            try
            {
                // Some firewall states make this property read throw, so the read is wrapped and
                // the code falls back to 0 instead of failing the whole status call.
                types = (int)policy.CurrentProfileTypes;
            }
            catch
            {
                types = 0;
            }
            bool domain = IsEnabledSafe(policy, ProfileDomain);
            bool priv = IsEnabledSafe(policy, ProfilePrivate);
            bool pub = IsEnabledSafe(policy, ProfilePublic);
            var (managed, blocked) = ReadManagedRuleCounts(rules);
            return new FirewallStatusDto
            {
                Available = true,
                Enabled = domain || priv || pub,
                CurrentProfiles = types,
                DomainEnabled = domain,
                PrivateEnabled = priv,
                PublicEnabled = pub,
                ManagedRulesCount = managed,
                BlockedIpsCount = blocked
            };
        }
        catch (Exception ex) when (IsFirewallDown(ex))
        {
            Log.Warning(ex, "Служба брандмауэра Windows недоступна");
            return new FirewallStatusDto { Available = false };
        }
        finally
        {
            // Rules is released before the policy it was read from, and both are released on
            // success and on failure.
            Release(rules);
            Release(comPolicy);
        }
    }

    public FirewallOperationResult BlockIp(BlockIpRequest request)
    {
        using var scope = ExecutionProfiler.Measure("Service.Firewall.BlockIp");
        // A null Ip is treated as an empty string, so the guard check always receives a non-null
        // value.
        var ip = (request.Ip ?? string.Empty).Trim();
        if (!FirewallGuard.IsBlockableAddress(ip, out var guardError))
            return FirewallOperationResult.Fail(guardError ?? "Недопустимый IP-адрес.");

        var normalized = NormalizeAddress(ip);
        lock (_sync)
        {
            try
            {
                // In aggregated mode each direction gets the address added to one shared rule. For
                // example, Direction Both makes two calls, and their two returned names are joined
                // with "+" in the result.
                if (request.Aggregated)
                {
                    var inAppliedRules = new List<string>(2);
                    if (request.Direction is FirewallDirection.Inbound or FirewallDirection.Both)
                        inAppliedRules.Add(AddIpToAggregated(normalized, DirIn, AggregatedRuleNameIn,
                            $"Агрегированная блокировка входящих (StartupMonitor). Причина: {request.Reason ?? "—"}"));
                    if (request.Direction is FirewallDirection.Outbound or FirewallDirection.Both)
                        inAppliedRules.Add(AddIpToAggregated(normalized, DirOut, AggregatedRuleNameOut,
                            $"Агрегированная блокировка исходящих (StartupMonitor). Причина: {request.Reason ?? "—"}"));
                    Log.Information("Firewall: IP {Ip} заблокирован ({Dir}) в {Rules}", normalized, request.Direction, string.Join(",", inAppliedRules));
                    return FirewallOperationResult.Ok($"IP {normalized} заблокирован.",
                        string.Join("+", inAppliedRules), rebuildCap: true);
                }

                /* Legacy-путь: одно IP — одно правило (без слияния). */
                var rules = new List<string>(2);
                if (request.Direction is FirewallDirection.Inbound or FirewallDirection.Both)
                    rules.Add(UpsertSingleIpRule(normalized, DirIn, request.Reason));
                if (request.Direction is FirewallDirection.Outbound or FirewallDirection.Both)
                    rules.Add(UpsertSingleIpRule(normalized, DirOut, request.Reason));
                return FirewallOperationResult.Ok($"IP {normalized} заблокирован (отдельные правила).",
                    string.Join("+", rules), rebuildCap: true);
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                Log.Warning(ex, "Firewall недоступен при блокировке {Ip}", normalized);
                return FirewallOperationResult.Fail("Служба брандмауэра Windows недоступна (MpsSvc остановлена?).");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "BlockIp({Ip}) не выполнен", normalized);
                return FirewallOperationResult.Fail($"Не удалось заблокировать {normalized}: {FriendlyError(ex)}");
            }
        }
    }

    public FirewallOperationResult UnblockIp(UnblockIpRequest request)
    {
        using var scope = ExecutionProfiler.Measure("Service.Firewall.UnblockIp");
        var ip = (request.Ip ?? string.Empty).Trim();
        // Unlike BlockIp, no guard check runs here, so an address that could never have been
        // blocked still goes through every removal attempt.
        var normalized = NormalizeAddress(ip);
        lock (_sync)
        {
            try
            {
                var removed = false;
                if (request.Direction is FirewallDirection.Inbound or FirewallDirection.Both)
                    removed |= RemoveIpFromAggregated(normalized, AggregatedRuleNameIn);
                if (request.Direction is FirewallDirection.Outbound or FirewallDirection.Both)
                    removed |= RemoveIpFromAggregated(normalized, AggregatedRuleNameOut);
                /* Legacy per-IP правила тоже чистим — иначе правила прошлых
                   версий остались бы после разблокировки. */
                removed |= RemoveSingleIpRules(normalized, request.Direction);
                // Finding nothing to remove still counts as success; only the message changes.
                return FirewallOperationResult.Ok(removed
                    ? $"IP {normalized} разблокирован."
                    : $"Управляемая блокировка IP {normalized} уже отсутствует.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UnblockIp({Ip}) не выполнен", normalized);
                return FirewallOperationResult.Fail($"Не удалось разблокировать {normalized}: {FriendlyError(ex)}");
            }
        }
    }
}
