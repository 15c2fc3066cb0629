/*
 * Builds a per-application network access view and applies a chosen access state to it.
 * BuildAccessMatrix merges the stored blacklist and whitelist with the processes found on open
 * sockets into one entry per path, ignoring case. ApplyAccessState first saves the list change,
 * then, for rooted paths only, swaps the outbound allow and block rules. Rule names come from
 * NetworkConnectionAlertService.BuildAppRule, so this class and the alert decisions replace each
 * other's rules. A failed rule write leaves the saved lists as they are.
 */
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// Application network access matrix: the whitelist and blacklist from settings plus the processes
/// that currently hold network sockets. Changing a state updates the lists (read by
/// <see cref="NetworkConnectionAlertService"/>) and the application's outbound firewall rule.
/// </summary>
public class AccessMatrixCoordinatorService
{
    private readonly JsonDataStore _store;
    private readonly WindowsFirewallService _firewall;
    private readonly ProcessNetworkTracker _network;
    private readonly ILogger<AccessMatrixCoordinatorService> _logger;

    public AccessMatrixCoordinatorService(
        JsonDataStore store,
        WindowsFirewallService firewall,
        ProcessNetworkTracker network,
        ILogger<AccessMatrixCoordinatorService> logger)
    {
        _store = store;
        _firewall = firewall;
        _network = network;
        _logger = logger;
    }

    /// <summary>
    /// Returns one item per distinct trimmed path, sorted by file name ignoring case; an empty or
    /// failed socket query only drops the session rows.
    /// </summary>
    public List<AppAccessMatrixItemDto> BuildAccessMatrix()
    {
        var settings = _store.GetSettings();
        var items = new Dictionary<string, AppAccessMatrixItemDto>(StringComparer.OrdinalIgnoreCase);

        // Blank entries are skipped and the first call for a path wins, so the call order sets
        // priority: blacklist, then whitelist, then live processes.
        void Add(string? app, AccessControlState state, AccessRuleScope scope)
        {
            if (string.IsNullOrWhiteSpace(app)) return;
            var path = app.Trim();
            if (items.ContainsKey(path)) return;
            var name = Path.GetFileName(path);
            // A path ending in a separator has no file name, so the whole path is used as the
            // name.
            if (string.IsNullOrEmpty(name)) name = path;
            // A full path is passed only when rooted, so bare names such as "app.exe" are judged
            // by name alone; a Critical level makes the item unblockable.
            var level = ProcessProtectionHelper.EvaluateProtectionLevel(name, Path.IsPathRooted(path) ? path : null);
            items[path] = new AppAccessMatrixItemDto
            {
                ProcessName = name,
                FullPath = path,
                State = state,
                Scope = scope,
                ProtectionLevel = level,
                CanBlock = level != ProcessProtectionLevel.Critical
            };
        }

        // The blacklist goes first: an app on both lists counts as blocked, as in the alert service.
        foreach (var app in settings.FirewallBlacklistedApps) Add(app, AccessControlState.Blocked, AccessRuleScope.Persistent);
        // A whitelisted path already added from the blacklist is ignored here and stays Blocked.
        foreach (var app in settings.FirewallWhitelistedApps) Add(app, AccessControlState.Allowed, AccessRuleScope.Persistent);

        // Applications on the network right now, with no stored policy: decided per session.
        try
        {
            // Distinct resolves each process id once; a process whose path is already listed keeps
            // its stored state, and a null path is dropped by Add.
            foreach (var pid in _network.GetSockets(-1).Select(s => s.ProcessId).Distinct())
                Add(ProcessMetadataEnricher.TryGetProcessPath(pid), AccessControlState.PromptByDefault, AccessRuleScope.Session);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AccessMatrix: активные сетевые процессы недоступны");
        }

        return items.Values.OrderBy(i => i.ProcessName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The outcome is Fail only when no path is given; a rule that cannot be written still yields
    /// Ok, with the reason added to the message.
    /// </summary>
    public FirewallOperationResult ApplyAccessState(SetAppAccessStateRequest request)
    {
        // Surrounding quotes are removed, so "\"C:\\a.exe\"" and C:\a.exe are stored as the same
        // entry.
        var path = request.ApplicationPath?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path))
            return FirewallOperationResult.Fail("Не указан путь приложения.");
        var name = string.IsNullOrWhiteSpace(request.ProcessName) ? Path.GetFileName(path) : request.ProcessName.Trim();

        var config = _store.Load();
        // Matches in both lists are removed, ignoring case and padding, so after saving a path
        // sits on at most one list; PromptByDefault leaves it on neither.
        config.Settings.FirewallWhitelistedApps.RemoveAll(a => string.Equals(a?.Trim(), path, StringComparison.OrdinalIgnoreCase));
        config.Settings.FirewallBlacklistedApps.RemoveAll(a => string.Equals(a?.Trim(), path, StringComparison.OrdinalIgnoreCase));
        if (request.TargetState == AccessControlState.Allowed) config.Settings.FirewallWhitelistedApps.Add(path);
        else if (request.TargetState == AccessControlState.Blocked) config.Settings.FirewallBlacklistedApps.Add(path);
        // Settings are saved before the firewall is touched, so the lists change even if the rule
        // write fails.
        _store.Save(config);

        var stateText = request.TargetState switch
        {
            AccessControlState.Allowed => "разрешён",
            AccessControlState.Blocked => "запрещён",
            _ => "по запросу"
        };
        var message = $"Сетевой доступ {name}: {stateText}.";

        // A bare process name has no firewall rule; the lists alone govern it.
        if (!Path.IsPathRooted(path))
            return FirewallOperationResult.Ok(message);

        // The same outbound application rules that the alert decisions write.
        var allowRule = NetworkConnectionAlertService.BuildAppRule(path, name, FirewallAction.Allow);
        var blockRule = NetworkConnectionAlertService.BuildAppRule(path, name, FirewallAction.Block);
        FirewallOperationResult? ruleResult = null;
        // Each branch deletes the opposite rule first, so one path never keeps both an allow and a
        // block rule.
        switch (request.TargetState)
        {
            case AccessControlState.Allowed:
                _firewall.DeleteRule(blockRule.Name, FirewallDirection.Outbound);
                ruleResult = _firewall.CreateOrUpdateRule(allowRule);
                break;
            case AccessControlState.Blocked:
                _firewall.DeleteRule(allowRule.Name, FirewallDirection.Outbound);
                ruleResult = _firewall.CreateOrUpdateRule(blockRule);
                break;
            // Any other state only deletes rules, leaving ruleResult null and the outcome Ok
            // without a rule name.
            default:
                _firewall.DeleteRule(allowRule.Name, FirewallDirection.Outbound);
                _firewall.DeleteRule(blockRule.Name, FirewallDirection.Outbound);
                break;
        }

        // Only a failed create or update reaches here; the results of the deletes are not checked.
        if (ruleResult is { Success: false })
        {
            _logger.LogWarning("AccessMatrix: правило брандмауэра для {Path} не применено: {Message}", path, ruleResult.Message);
            return FirewallOperationResult.Ok($"{message} Правило брандмауэра не применено: {ruleResult.Message}");
        }
        return FirewallOperationResult.Ok(message, ruleResult?.RuleName);
    }
}
