/*
 * Reads, adds and removes Windows Firewall rules through a COM policy object. GetBlockedIps merges
 * the remote addresses of the inbound and outbound aggregated rules into one sorted, de-duplicated
 * list. BlockPort checks the port and protocol, then creates or updates one port rule for each
 * requested direction. UnblockPort deletes, for each direction, both the rule under the current
 * naming scheme and any matching legacy rule. COM objects are released in finally blocks, and both
 * port methods hold the shared _sync lock while they change rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Firewall Port Defender: блокировка/разблокировка портов через Windows Firewall COM API
/// (HNetCfg.FwPolicy2) с нативными правилами и агрегированным набором IP.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    /// <summary>Возвращает список IP/подсетей из обоих агрегированных правил (IN и OUT).</summary>
    public IReadOnlyList<string> GetBlockedIps()
    {
        // Case-insensitive sorted set: an address present in both the IN and OUT rules appears
        // once, and the returned list comes out in sorted order.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        object? comPolicy = null;
        dynamic? rules = null;
        try
        {
            dynamic policy = CreatePolicy(out comPolicy);
            rules = policy.Rules;
            foreach (var name in new[] { AggregatedRuleNameIn, AggregatedRuleNameOut })
            {
                // If a rule is absent, it adds nothing; with neither rule present the result is an
                // empty list.
                var existing = FindRule(rules, name);
                if (existing == null)
                    continue;

                try
                {
                    var raw = string.Empty;
                    // If reading RemoteAddresses throws, raw stays empty, so that rule contributes
                    // nothing instead of aborting the whole listing.
                    try
                    {
                        raw = (string?)existing.RemoteAddresses ?? string.Empty;
                    }
                    catch
                    {
                    }

                    foreach (var a in SplitAddresses(raw))
                        set.Add(a);
                }
                finally
                {
                    // Each found rule is released even if splitting or adding its addresses
                    // throws.
                    Release(existing);
                }
            }

            return set.ToList();
        }
        finally
        {
            // The rules collection is released before the policy it was obtained from.
            Release(rules);
            Release(comPolicy);
        }
    }

    /// <summary>Блокирует входящие и/или исходящие соединения на TCP/UDP-порт (нативное правило).</summary>
    public FirewallOperationResult BlockPort(BlockPortRequest request)
    {
        using var scope = ExecutionProfiler.Measure("Service.Firewall.BlockPort");

        // Validation runs before the lock and before any COM work, so a bad port or protocol
        // returns Fail without touching the firewall.
        if (!FirewallGuard.IsValidPort(request.Port))
            return FirewallOperationResult.Fail($"Некорректный порт: {request.Port} (1–65535).");

        if (request.Protocol is not (FirewallProtocol.Tcp or FirewallProtocol.Udp))
            return FirewallOperationResult.Fail("Протокол должен быть TCP или UDP.");

        var appPath = NormalizeAppPath(request.ApplicationPath);

        // Holding _sync keeps rule changes from this method and UnblockPort from interleaving.
        lock (_sync)
        {
            try
            {
                // At most two entries: one rule name per direction.
                var created = new List<string>(2);
                if (request.Direction is FirewallDirection.Inbound or FirewallDirection.Both)
                    created.Add(UpsertPortRule(request.Port, request.Protocol, DirIn, appPath, request.Reason));

                if (request.Direction is FirewallDirection.Outbound or FirewallDirection.Both)
                    created.Add(UpsertPortRule(request.Port, request.Protocol, DirOut, appPath, request.Reason));

                Log.Information("Firewall: порт {Proto}/{Port} {Dir} заблокирован (app: {App})",
                    request.Protocol, request.Port, request.Direction, appPath ?? "*");
                // For Both, the detail string holds the two rule names joined as
                // "inbound+outbound"; for a single direction it holds just one name.
                return FirewallOperationResult.Ok(
                    $"Порт {request.Protocol}/{request.Port} заблокирован.",
                    string.Join("+", created),
                    true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "BlockPort({Proto}/{Port}) не выполнен", request.Protocol, request.Port);
                return FirewallOperationResult.Fail($"Не удалось заблокировать порт: {FriendlyError(ex)}");
            }
        }
    }

    /// <summary>Снимает блокировку с TCP/UDP-порта — удаляет управляемые правила этого порта.</summary>
    public FirewallOperationResult UnblockPort(UnblockPortRequest request)
    {
        using var scope = ExecutionProfiler.Measure("Service.Firewall.UnblockPort");

        var appPath = NormalizeAppPath(request.ApplicationPath);

        lock (_sync)
        {
            object? comPolicy = null;
            dynamic? rules = null;
            try
            {
                dynamic policy = CreatePolicy(out comPolicy);
                rules = policy.Rules;
                var removed = 0;

                // Each direction can remove up to two rules, the current-named one and a legacy
                // one, so Both can report as many as four removals.
                foreach (int dir in WantedDirs(request.Direction))
                {
                    var expectedName = PortRuleName(request.Port, request.Protocol, dir, appPath);
                    if (RemoveRuleByName(rules, expectedName))
                        removed++;

                    var legacy = FindLegacyPortRule(rules, request.Port, request.Protocol, dir, appPath);
                    if (legacy != null)
                    {
                        try
                        {
                            // The legacy rule is deleted by the name read from its COM object,
                            // because its name does not follow PortRuleName.
                            if (RemoveRuleByName(rules, (string)legacy.Name))
                                removed++;
                        }
                        finally
                        {
                            Release(legacy);
                        }
                    }
                }

                // A zero count returns Fail, so unblocking a port with no managed rule reports an
                // error rather than success.
                return removed > 0
                    ? FirewallOperationResult.Ok(
                        $"Порт {request.Protocol}/{request.Port} разблокирован (удалено правил: {removed}).",
                        null,
                        false)
                    : FirewallOperationResult.Fail("Управляемое правило для порта не найдено.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UnblockPort({Proto}/{Port}) не выполнен", request.Protocol, request.Port);
                return FirewallOperationResult.Fail($"Не удалось разблокировать порт: {FriendlyError(ex)}");
            }
            finally
            {
                // Runs on both the success and exception paths, so COM references are released
                // either way.
                Release(rules);
                Release(comPolicy);
            }
        }
    }
}
