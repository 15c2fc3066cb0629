/*
 * Works out the firewall's overall filtering mode, exports and imports rule backups, and applies
 * built-in security presets. GetFilteringMode opens a COM policy and releases its handles on every
 * exit path. Import and ApplyPreset send rule DTOs to CreateOrUpdateRule while holding _sync, so
 * rule writes from these paths never interleave. BuildPresetRules and PlanImport are static and
 * touch no COM objects, so callers can preview a preset or an import; PlanImport uses Import's
 * name matching and also strips an _In/_Out suffix before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    // ---------------------------------------------------------------------
    // Режим фильтрации
    // ---------------------------------------------------------------------

    /// <inheritdoc />
    public FirewallFilteringMode GetFilteringMode()
    {
        // Both handles are declared outside the try so the finally block can release whatever was
        // acquired before an exception.
        object? policy = null;
        object? rulesHandle = null;
        try
        {
            // The policy comes back through the out parameter so it can be released in finally; fw
            // is used for late-bound calls on it.
            dynamic fw = CreatePolicy(out policy);
            var rules = fw.Rules;
            // The rules collection is stored right away so it is released even if a later profile
            // check throws.
            rulesHandle = rules;

            bool domainEnabled = IsEnabledSafe(fw, ProfileDomain);
            bool privateEnabled = IsEnabledSafe(fw, ProfilePrivate);
            bool publicEnabled = IsEnabledSafe(fw, ProfilePublic);

            // This is checked first, so a firewall with all three profiles off reports Disabled
            // even if killswitch rules are still present.
            if (!domainEnabled && !privateEnabled && !publicEnabled)
            {
                return FirewallFilteringMode.Disabled;
            }

            // Killswitch outranks Basic: with killswitch rules active, the default outbound action
            // is never consulted.
            if (IsKillswitchActive(rules))
            {
                return FirewallFilteringMode.Killswitch;
            }

            // Blocked default outbound maps to Basic, otherwise Off. For example, domain profile
            // on, no killswitch rules and outbound allowed gives Off.
            var outboundBlocked = IsDefaultOutboundBlocked(fw);
            return outboundBlocked ? FirewallFilteringMode.Basic : FirewallFilteringMode.Off;
        }
        catch
        {
            // Читаем «как есть» — при любой ошибке считаем, что фильтрация выключена.
            return FirewallFilteringMode.Off;
        }
        finally
        {
            // Handles are released in reverse order of acquisition: the rules collection before
            // the policy that owns it.
            Release(rulesHandle);
            Release(policy);
        }
    }



    // ---------------------------------------------------------------------
    // Backup / Restore / Presets
    // ---------------------------------------------------------------------

    /// <inheritdoc />
    public FirewallBackupDto ExportRulesBackup()
    {
        using var _ = ExecutionProfiler.Measure("Service.Firewall.ExportRulesBackup");
        
        // GetAllRules is not guarded here, so a read failure propagates to the caller instead of
        // producing an empty backup.
        var rules = GetAllRules();
        return new FirewallBackupDto
        {
            Version      = "1.6.0",
            ExportedAt   = DateTime.UtcNow,
            Description  = $"Экспорт правил брандмауэра ({rules.Count}) от {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC",
            Rules        = rules.ToList(),
        };
    }

    /// <inheritdoc />
    public (int Imported, int Skipped) ImportRulesBackup(FirewallBackupDto backup, bool overwriteExisting = false)
    {
        using var _ = ExecutionProfiler.Measure("Service.Firewall.ImportRulesBackup");
        
        if (backup is null) throw new ArgumentNullException(nameof(backup));

        // A null Rules collection is treated as empty, and an empty backup returns (0, 0) without
        // reading the firewall.
        var rules = backup.Rules ?? new List<FirewallRuleDto>();
        if (rules.Count == 0)
        {
            return (0, 0);
        }

        IReadOnlyList<FirewallRuleDto> existing;
        // If the current rules cannot be read, the name set stays empty and every named rule in
        // the backup is attempted.
        try { existing = GetAllRules(); }
        catch { existing = Array.Empty<FirewallRuleDto>(); }
        // Names are compared case-insensitively, and blank names are dropped so they can never
        // cause a match.
        var existingNames = new HashSet<string>(existing.Select(r => r.Name ?? string.Empty).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var skipped = 0;

        // The lock covers the whole loop, so the backup is applied as one block relative to other
        // locked rule writes.
        lock (_sync)
        {
            foreach (var rule in rules)
            {
                // Null entries and entries with blank names count as skipped and never reach the
                // firewall.
                if (rule is null || string.IsNullOrWhiteSpace(rule.Name))
                {
                    skipped++;
                    continue;
                }

                var baseName = rule.Name.Trim();
                // A rule matches an existing one under its own name or with a direction suffix:
                // backup rule "Web" matches existing "Web_In".
                var exists = existingNames.Contains(baseName) ||
                             existingNames.Contains(baseName + "_In") ||
                             existingNames.Contains(baseName + "_Out");

                // With overwriteExisting set, matching rules are passed to CreateOrUpdateRule
                // instead of being skipped.
                if (exists && !overwriteExisting)
                {
                    skipped++;
                    continue;
                }

                FirewallOperationResult result;
                try
                {
                    // A throwing create counts as skipped, and the loop continues with the next
                    // rule.
                    result = CreateOrUpdateRule(rule);
                }
                catch
                {
                    skipped++;
                    continue;
                }

                if (result?.Success == true)
                {
                    imported++;
                    // Recording the imported name means a later rule with the same trimmed name in
                    // this backup is skipped unless overwriting; "Web" then " web " imports one
                    // and skips one.
                    existingNames.Add(baseName);
                }
                else
                {
                    skipped++;
                }
            }
        }

        Log.Information("Firewall: импорт бэкапа v{Version}: импортировано {Imported}, пропущено {Skipped}",
            backup.Version, imported, skipped);
        return (imported, skipped);
    }

    /// <inheritdoc />
    public int ApplyPreset(SecurityPresetType presetType)
    {
        using var _ = ExecutionProfiler.Measure("Service.Firewall.ApplyPreset");
        
        // A value cast from an undefined integer is rejected before any firewall work starts.
        if (!Enum.IsDefined(typeof(SecurityPresetType), presetType))
        {
            throw new ArgumentOutOfRangeException(nameof(presetType),
                $"Неизвестный пресет: {(int)presetType}.");
        }

        // Reset removes managed rules and then sets the mode to Off. Each step's failure is
        // contained, so reset returns normally and reports 0 if removal threw.
        if (presetType == SecurityPresetType.ResetToDefaults)
        {
            var removed = 0;
            lock (_sync)
            {
                try { removed = RemoveAllManagedRules(); }
                catch { removed = 0; }

                // A failed mode reset is only logged; the count of removed rules is still
                // returned.
                try { SetFilteringMode(FirewallFilteringMode.Off); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "ApplyPreset(ResetToDefaults): не удалось сбросить режим фильтрации");
                }
            }

            Log.Information("Firewall: пресет ResetToDefaults применён, удалено правил: {Count}", removed);
            return removed;
        }

        // Preset rules are built outside the lock because building touches no shared state.
        var rules = BuildPresetRules(presetType);
        var applied = 0;

        lock (_sync)
        {
            foreach (var rule in rules)
            {
                FirewallOperationResult result;
                // A throwing rule is logged and left uncounted, so the return value counts only
                // rules whose result reported success.
                try { result = CreateOrUpdateRule(rule); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "ApplyPreset({Preset}): правило {Name} не применено", presetType, rule?.Name);
                    continue;
                }

                if (result?.Success == true) applied++;
            }
        }

        Log.Information("Firewall: пресет {Preset} применён, правил: {Count}", presetType, applied);
        return applied;
    }

    /// <summary>Строит список правил, соответствующих пресету безопасности (без применения).</summary>
    public static IReadOnlyList<FirewallRuleDto> BuildPresetRules(SecurityPresetType presetType)
    {
        // Each preset maps to a fixed list of rule DTOs named with the StartupMonitor_Preset_
        // prefix. ResetToDefaults yields an empty list, and the default arm throws, so direct
        // callers get the same validation as ApplyPreset.
        return presetType switch
        {
            SecurityPresetType.MaxPrivacy =>
                new List<FirewallRuleDto>
                {
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_MaxPrivacy_Telemetry",
                        "MaxPrivacy: блокировка телеметрии Microsoft (диапазоны IP телеметрии).",
                        FirewallDirection.Outbound, FirewallAction.Block, (FirewallProtocol)ProtoAny,
                        localPorts: "",
                        remoteIps: "20.180.0.0/16,51.10.0.0/16,13.107.4.0/24,20.190.128.0/18",
                        remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_MaxPrivacy_Cortana",
                        "MaxPrivacy: блокировка Cortana (SearchUI) — исходящие соединения.",
                        FirewallDirection.Outbound, FirewallAction.Block, (FirewallProtocol)ProtoAny,
                        localPorts: "", remoteIps: "", remotePorts: null,
                        applicationPath: "%SystemRoot%\\SystemApps\\Microsoft.Windows.Cortana_cw5n1h2txyewy\\SearchUI.exe"),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_MaxPrivacy_Diagnostics",
                        "MaxPrivacy: блокировка диагностических серверов Microsoft.",
                        FirewallDirection.Outbound, FirewallAction.Block, FirewallProtocol.Tcp,
                        localPorts: "",
                        remoteIps: "191.232.139.0/24,65.55.44.0/24,20.180.0.0/16,51.10.0.0/16,13.107.4.0/24,20.190.128.0/18",
                        remotePorts: null, applicationPath: null),
                },
            SecurityPresetType.Gaming =>
                new List<FirewallRuleDto>
                {
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_Gaming_Steam",
                        "Gaming: входящие Steam (27015-27036 TCP/UDP).",
                        FirewallDirection.Inbound, FirewallAction.Allow, (FirewallProtocol)ProtoAny,
                        localPorts: "27015-27036",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_Gaming_BattleNet",
                        "Gaming: входящие Battle.net (3724, 1119 TCP).",
                        FirewallDirection.Inbound, FirewallAction.Allow, FirewallProtocol.Tcp,
                        localPorts: "3724,1119",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_Gaming_EpicGames",
                        "Gaming: входящие Epic Games (5222, 443, 3478-3479).",
                        FirewallDirection.Inbound, FirewallAction.Allow, FirewallProtocol.Tcp,
                        localPorts: "5222,443,3478-3479",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                },
            SecurityPresetType.PublicWifi =>
                new List<FirewallRuleDto>
                {
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_PublicWifi_NetBIOS",
                        "PublicWifi: блокировка входящих NetBIOS (137-139).",
                        FirewallDirection.Inbound, FirewallAction.Block, (FirewallProtocol)ProtoAny,
                        localPorts: "137-139",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_PublicWifi_SMB",
                        "PublicWifi: блокировка входящего SMB (445).",
                        FirewallDirection.Inbound, FirewallAction.Block, FirewallProtocol.Tcp,
                        localPorts: "445",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_PublicWifi_RDP",
                        "PublicWifi: блокировка входящего RDP (3389).",
                        FirewallDirection.Inbound, FirewallAction.Block, FirewallProtocol.Tcp,
                        localPorts: "3389",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                    CreateManagedRuleDto(
                        "StartupMonitor_Preset_PublicWifi_RPC",
                        "PublicWifi: блокировка входящего RPC (135).",
                        FirewallDirection.Inbound, FirewallAction.Block, FirewallProtocol.Tcp,
                        localPorts: "135",
                        remoteIps: "", remotePorts: null, applicationPath: null),
                },
            SecurityPresetType.ResetToDefaults => Array.Empty<FirewallRuleDto>(),
            _ => throw new ArgumentOutOfRangeException(nameof(presetType), $"Неизвестный пресет: {(int)presetType}."),
        };
    }

    /// <summary>
    /// Предпросмотр импорта бэкапа без применения: считает, сколько правил из бэкапа будет
    /// импортировано / пропущено, исходя из переданного набора существующих имён правил.
    /// Чистая логика — не обращается к COM/брандмауэру.
    /// </summary>
    public static (int Imported, int Skipped) PlanImport(
        FirewallBackupDto backup,
        IReadOnlySet<string> existingNames,
        bool overwriteExisting = false)
    {
        // The counting follows ImportRulesBackup but never calls CreateOrUpdateRule, so every rule
        // that passes the name checks counts as imported.
        if (backup is null) throw new ArgumentNullException(nameof(backup));

        var rules = backup.Rules ?? new List<FirewallRuleDto>();
        // A null set becomes an empty case-insensitive set; a set supplied by the caller is
        // matched with that set's own comparer.
        var existing = existingNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int imported = 0, skipped = 0;
        foreach (var rule in rules)
        {
            // Null or unnamed entries are skipped, as in the real import.
            if (rule is null || string.IsNullOrWhiteSpace(rule.Name))
            {
                skipped++;
                continue;
            }

            var name = rule.Name.Trim();
            // The first check matches the bare name or the name with either direction suffix
            // appended.
            var exists = existing.Contains(name) ||
                         existing.Contains(name + "_In") ||
                         existing.Contains(name + "_Out");

            // имя с суффиксом направления сравниваем и с базовым именем
            if (!exists && (name.EndsWith("_In", StringComparison.OrdinalIgnoreCase) ||
                            name.EndsWith("_Out", StringComparison.OrdinalIgnoreCase)))
            {
                // The suffix length is 4 for "_Out" and 3 for "_In": "Web_Out" becomes "Web",
                // which is then looked up in the set.
                var suffixLength = name.EndsWith("_Out", StringComparison.OrdinalIgnoreCase) ? 4 : 3;
                var baseName = name[..^suffixLength];
                exists = existing.Contains(baseName);
            }

            if (exists && !overwriteExisting)
            {
                skipped++;
                continue;
            }

            // Names are not added to the set here, so two backup rules with the same name both
            // count as imported.
            imported++;
        }

        return (imported, skipped);
    }

    /// <summary>
    /// Builds a case-insensitive set containing the given name, its base name with any direction
    /// suffix removed, and the suffixed variants for the direction. For example, ("Web_In",
    /// Outbound) gives {Web_In, Web, Web_Out}.
    /// </summary>
    private static IEnumerable<string> CandidateNames(string name, FirewallDirection direction)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };

        var baseName = name;
        if (name.EndsWith("_In", StringComparison.OrdinalIgnoreCase))
            baseName = name[..^3];
        else if (name.EndsWith("_Out", StringComparison.OrdinalIgnoreCase))
            baseName = name[..^4];
        // The base name is always included, so a name without a suffix contributes only itself at
        // this step.
        candidates.Add(baseName);

        // Direction Any adds both suffixed forms, because the rule may exist under either one.
        if (direction == FirewallDirection.Any)
        {
            candidates.Add(baseName + "_In");
            candidates.Add(baseName + "_Out");
        }
        else
        {
            // Any direction other than Outbound is given the _In suffix.
            candidates.Add(baseName + (direction == FirewallDirection.Outbound ? "_Out" : "_In"));
        }

        return candidates;
    }
}
