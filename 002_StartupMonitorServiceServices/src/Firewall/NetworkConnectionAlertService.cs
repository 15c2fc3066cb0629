/*
 * Watches outbound TCP sockets on a timed loop and skips any that are already settled: malformed
 * or non-TCP sockets, PID 0, allowed ports, private addresses, blocked or allowed apps, trusted
 * system processes, live session decisions and existing outbound allow rules. The remaining
 * sockets become pending alerts, and each outcome is written to a bounded in-memory history.
 * ScanNewConnections is the single pass that reads sockets, and it first refreshes settings from
 * the optional store through a revision check. ResolveAlert consumes a pending alert and stores
 * the decision under a path key and a name key. It also drops sibling alerts of the same app, and
 * for permanent choices it updates the lists, the store and a Windows Firewall rule. When
 * autonomous AI decisions are on, new connections are not queued but get an immediate session
 * decision that a background AI evaluation may turn into a block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using StartupMonitor.Service.Services.Ai;
using StartupMonitor.Service.Services.Runtime;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall
{
    /// <summary>
    /// Отслеживает новые активные исходящие TCP-соединения процессов
    /// и формирует алерты с рекомендациями (доверенные системные процессы фильтруются).
    /// Решения пользователя "навсегда" применяются сразу: в фаерволл добавляется/обновляется правило.
    /// </summary>
    public sealed class NetworkConnectionAlertService : IDisposable
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<NetworkConnectionAlertService>();

        /// <summary>
        /// Default source of sockets; ScanNewConnections asks it for every process (argument -1)
        /// unless SocketsProvider is set.
        /// </summary>
        private readonly ProcessNetworkTracker _tracker;
        /// <summary>
        /// Used to read the application paths of outbound allow rules and to create or update
        /// rules; each call is bypassed when the matching override property is set.
        /// </summary>
        private readonly WindowsFirewallService _firewall;
        /// <summary>
        /// Optional settings store; when null, the lists hold only what ResolveAlert adds, and no
        /// reload or persistence happens.
        /// </summary>
        private readonly JsonDataStore? _store;
        /// <summary>
        /// Not readonly because SetAiRatingService can attach it after construction; when it is
        /// null and no evaluator override is set, background AI evaluation produces no verdict.
        /// </summary>
        private AiRatingService? _aiRating;
        /// <summary>
        /// Volatile because RefreshSettingsCache writes it under the settings lock while the scan
        /// reads it without a lock.
        /// </summary>
        private volatile bool _aiAutonomousNetworkDecisionsEnabled;
        private bool _disposed;

        /// <summary>
        /// История соединений (для окна "История соединений").
        /// </summary>
        private readonly ConcurrentQueue<NetworkConnectionHistoryItem> _historyQueue = new();
        /// <summary>
        /// Index from history item id to the same object held in _historyQueue, so ResolveAlert can
        /// change an entry's verdict in place; RecordHistory removes entries when it trims the
        /// queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, NetworkConnectionHistoryItem> _historyById = new();
        /// <summary>
        /// Last UTC write time per history dedup key; TryLogHistory skips a repeat within 15
        /// seconds.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _historyDedup = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Upper bound on _pendingById that the scan checks before creating an alert.
        /// </summary>
        public const int MaxPendingAlerts = 1000;
        /// <summary>
        /// RecordHistory dequeues the oldest entries beyond this count.
        /// </summary>
        public const int MaxHistoryItems = 2500;

        /// <summary>
        /// Белый и чёрный списки приложений и разрешённые порты.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _whitelistedApps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Blocked apps keyed by full path or process name, compared case-insensitively; a hit here
        /// makes IsWhitelistedApp return false even when the whitelist holds the same app.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _blacklistedApps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ports matched against both the remote and the local port of a socket; values of zero or
        /// less are never added.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _allowedPorts = new();
        /// <summary>
        /// Default for autonomous AI decisions; only a case-insensitive BlockSession changes
        /// behaviour, and every other value acts as AllowSession.
        /// </summary>
        private volatile string _aiAutonomousDecisionMode = "AllowSession";
        /// <summary>
        /// Явные решения "только эту сессию", примененные к процессу целиком,
        /// чтобы не дублировать алерты для последующих соединений к другим адресам.
        /// </summary>
        private readonly ConcurrentDictionary<string, NetworkAlertResolution> _sessionDecisions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// FIFO copy of pending alerts kept beside _pendingById; PruneQueue rebuilds it from the
        /// dictionary, which is the authoritative set.
        /// </summary>
        private readonly ConcurrentQueue<NetworkConnectionAlertDto> _queue = new();
        /// <summary>
        /// Pending alerts keyed by AlertId; ResolveAlert and ClearPending remove entries, while
        /// PendingCount and GetPendingAlerts read from here.
        /// </summary>
        private readonly ConcurrentDictionary<string, NetworkConnectionAlertDto> _pendingById = new();
        /// <summary>
        /// Connection keys that already produced an alert, with the UTC time they were added;
        /// TryAdd on this map stops the same socket from alerting on every scan.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _seenKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Throttles PruneSeenKeys to one pass per minute.
        /// </summary>
        private DateTime _lastSeenPrune = DateTime.MinValue;

        /// <summary>
        /// TTL для записей сессионных решений (чтобы решение "эту сессию" не было вечным).
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _sessionDecisionExpiry = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Процессы ОС и собственные службы — соединения от них не тревожат.
        /// </summary>
        public static readonly HashSet<string> TrustedSystemProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            "System",
            "svchost.exe",
            "lsass.exe",
            "services.exe",
            "explorer.exe",
            "Widgets.exe",
            "SearchHost.exe",
            "StartMenuExperienceHost.exe",
            "ShellExperienceHost.exe",
            "sihost.exe",
            "ctfmon.exe",
            "RuntimeBroker.exe",
            "dwm.exe",
            "spoolsv.exe",
            "StartupMonitor.Service.exe",
            "StartupMonitor.UI.exe",
        };

        /// <summary>
        /// Через сколько то же соединение может снова создать алерт.
        /// </summary>
        private static readonly TimeSpan SeenKeyTtl = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Lifetime of AllowSession, BlockSession and IgnoreSession decisions; other resolutions
        /// stored as session decisions get no expiry.
        /// </summary>
        private static readonly TimeSpan SessionDecisionTtl = TimeSpan.FromHours(8);
        /// <summary>
        /// Serializes ScanNewConnections, so a pass from the loop and a direct call never
        /// interleave.
        /// </summary>
        private readonly object _scanLock = new();
        /// <summary>
        /// Guards RefreshSettingsCache so that only one caller rebuilds the lists for a given store
        /// revision.
        /// </summary>
        private readonly object _settingsLock = new();

        /// <summary>
        /// Кэш путей приложений из исходящих Allow-правил фаерволла.
        /// Сбрасывается при применении нового правила.
        /// </summary>
        private HashSet<string>? _cachedRulePaths;
        /// <summary>
        /// UTC time the rule paths were read; together with _ruleCacheTtl it decides when
        /// BuildFirewallRulePathSet queries the firewall again.
        /// </summary>
        private DateTime _cachedRulePathsTime = DateTime.MinValue;
        private readonly TimeSpan _ruleCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Store revision last applied to the in-memory settings; RefreshSettingsCache reloads
        /// whenever the store reports a different value.
        /// </summary>
        private long _settingsRevision = -1L;
        // PID 0 (System Idle Process) даёт соединения ядра Windows, а не отдельных
        // приложений; при включённой настройке они отфильтровываются в ScanNewConnections.
        private volatile bool _silentPid0 = true;

        /// <summary>
        /// Wake signal for the background loop; it is pulsed when alerting is toggled or the
        /// monitor window state changes, and disposed in Dispose.
        /// </summary>
        private readonly ActivityGate _wake = new();
        /// <summary>
        /// Cancellation source and task of the running loop; StopBackgroundScan takes both and
        /// clears the fields before cancelling.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _loop;
        /// <summary>
        /// Initial delay and repeat interval of the loop, overwritten on each StartBackgroundScan
        /// call; both default to 5 seconds.
        /// </summary>
        private TimeSpan _due = TimeSpan.FromSeconds(5);
        private TimeSpan _period = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Переопределения источников данных и действий (для тестов).
        /// </summary>
        public Func<List<ProcessNetworkSocket>>? SocketsProvider { get; set; }
        /// <summary>
        /// Replaces the built-in path lookup; it is used even for PID 0 or negative PIDs, and an
        /// exception from it yields a null path.
        /// </summary>
        public Func<int, string?>? ProcessPathResolver { get; set; }
        /// <summary>
        /// When set, every firewall-rule check calls it with the process path (or an empty string)
        /// instead of reading rules; an exception counts as no rule.
        /// </summary>
        public Func<string, bool>? HasFirewallRuleOverride { get; set; }
        /// <summary>
        /// When set, ApplyRule passes rules here instead of to the firewall; the rule path cache is
        /// still cleared.
        /// </summary>
        public Action<FirewallRuleDto>? ApplyFirewallRuleOverride { get; set; }
        /// <summary>
        /// Replaces the AI rating service in all three evaluation paths; it receives the process
        /// name, path, remote address and remote port.
        /// </summary>
        public Func<string, string, string, int, Task<(string?, string?, string?, string?)?>>? AiEvaluatorOverride { get; set; }

        /// <summary>
        /// Master switch read by the scan and by the loop condition; volatile because
        /// SetAlertsEnabled may run on another thread.
        /// </summary>
        private volatile bool _alertsEnabled = true;
        /// <summary>
        /// Written by SetMonitorWindowActive, which pulses the wake gate on each change.
        /// </summary>
        private volatile bool _monitorWindowActive;

        public bool AlertsEnabled => _alertsEnabled;

        /// <summary>
        /// Количество ожидающих алертов (для отображения индикатора).
        /// </summary>
        public int PendingCount => _pendingById.Count;
        /// <summary>
        /// Exposes the live map, so readers can still see entries past their TTL until
        /// HasActiveSessionDecision removes them.
        /// </summary>
        public IReadOnlyDictionary<string, NetworkAlertResolution> SessionDecisions => _sessionDecisions;

        /// <summary>
        /// Throws ArgumentNullException for a missing tracker or firewall; the store and AI service
        /// are optional, and the AI service can be attached later through SetAiRatingService.
        /// </summary>
        public NetworkConnectionAlertService(
            ProcessNetworkTracker tracker,
            WindowsFirewallService firewall,
            JsonDataStore? store = null,
            AiRatingService? aiRating = null)
        {
            _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
            _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
            _store = store;
            _aiRating = aiRating;

            if (_store != null)
            {
                try
                {
                    // Initial load reads the PID 0 flag, the autonomous AI flag and mode, and then
                    // the three lists, trimming entries and dropping blank ones.
                    var cfg = _store.Load();
                    _silentPid0 = cfg.Settings.FirewallSilentPid0;
                    _aiAutonomousNetworkDecisionsEnabled = cfg.Settings.AiAutonomousNetworkDecisionsEnabled;
                    // A blank mode falls back to AllowSession, so later comparisons never see null
                    // or whitespace.
                    _aiAutonomousDecisionMode = string.IsNullOrWhiteSpace(cfg.Settings.AiAutonomousDecisionMode) ? "AllowSession" : cfg.Settings.AiAutonomousDecisionMode.Trim();
                    _settingsRevision = _store.Revision;
                    foreach (var app in cfg.Settings.FirewallWhitelistedApps)
                    {
                        if (!string.IsNullOrWhiteSpace(app))
                            _whitelistedApps.TryAdd(app.Trim(), 0);
                    }
                    // The blacklist is read after the whitelist and removes each of its entries
                    // from it, so an app listed in both ends up only blocked.
                    foreach (var app in cfg.Settings.FirewallBlacklistedApps)
                    {
                        if (!string.IsNullOrWhiteSpace(app))
                        {
                            _whitelistedApps.TryRemove(app.Trim(), out _);
                            _blacklistedApps.TryAdd(app.Trim(), 0);
                        }
                    }
                    // Ports of zero or less are ignored.
                    foreach (var port in cfg.Settings.FirewallAllowedPorts)
                    {
                        if (port > 0)
                            _allowedPorts.TryAdd(port, 0);
                    }
                }
                catch (Exception ex)
                {
                    // A failed load keeps whatever was read before the exception, and construction
                    // still completes.
                    Log.Warning(ex, "NetworkAlerts: не удалось инициализировать списки из хранилища");
                }
            }
        }

        /// <summary>
        /// Later evaluations read the new instance; an evaluation already started keeps the
        /// instance it read.
        /// </summary>
        public void SetAiRatingService(AiRatingService aiRating)
        {
            _aiRating = aiRating;
        }

        /// <summary>
        /// Запускает фоновое периодическое сканирование новых активных TCP-соединений.
        /// </summary>
        public void StartBackgroundScan(TimeSpan? dueTime = null, TimeSpan? period = null)
        {
            // Stopping first means at most one loop started here runs at a time; the previous loop
            // is waited for before the new one starts.
            StopBackgroundScan();
            _due = dueTime ?? TimeSpan.FromSeconds(5);
            _period = period ?? TimeSpan.FromSeconds(5);
            // A new source is needed for each run because StopBackgroundScan disposes the old one.
            var cts = new CancellationTokenSource();
            _cts = cts;
            _loop = StartLoopAsync(cts.Token);
        }

        /// <summary>
        /// Waits the initial delay and then hands off to RunAsync; cancellation during the delay
        /// ends the task normally instead of faulting it.
        /// </summary>
        private async Task StartLoopAsync(CancellationToken ct)
        {
            try
            {
                if (_due > TimeSpan.Zero)
                    await Task.Delay(_due, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            await RunAsync(ct).ConfigureAwait(false);
        }

        public void StopBackgroundScan()
        {
            // Taking and clearing the fields first makes a repeated call, or a call with no loop
            // running, return without doing anything.
            var cts = _cts;
            var loop = _loop;
            _cts = null;
            _loop = null;
            if (cts == null) return;
            cts.Cancel();
            // Blocks the caller until the loop ends; a cancellation exception is expected and only
            // logged, while other exceptions propagate after the source is disposed in finally.
            try { loop?.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { Log.Debug("NetworkAlerts: фоновый сборщик остановлен"); }
            finally { cts.Dispose(); }
        }

        /// <summary>
        /// Сообщает сервису, открыто ли окно "Мониторинг" пользователем.
        /// </summary>
        public void SetMonitorWindowActive(bool active)
        {
            // Skips the pulse when nothing changed, so repeated calls do not wake the loop.
            if (_monitorWindowActive == active)
                return;

            _monitorWindowActive = active;
            _wake.Pulse();
        }

        private Task RunAsync(CancellationToken ct)
        {
            // Runs scans through SleepAwareLoop with the wake gate, the AlertsEnabled condition
            // and the configured period; scan exceptions are logged and swallowed so one failed
            // pass does not end the loop.
            return SleepAwareLoop.RunAsync(
                _wake,
                () => AlertsEnabled,
                _period,
                Timeout.InfiniteTimeSpan,
                _ =>
                {
                    try { ScanNewConnections(); }
                    catch (Exception ex) { Log.Warning(ex, "NetworkAlerts: сбой фонового сканирования"); }
                    return Task.CompletedTask;
                },
                ct);
        }

        public void Dispose()
        {
            // Only the first call stops the loop and disposes the wake gate; later calls return at
            // once.
            if (_disposed)
                return;

            _disposed = true;
            StopBackgroundScan();
            _wake.Dispose();
        }

        /// <summary>
        /// Включает/выключает сбор алертов. При выключении очищает очередь.
        /// </summary>
        public void SetAlertsEnabled(bool enabled)
        {
            // Disabling also drops every pending alert and seen key, so after re-enabling,
            // connections that are still open alert again.
            _alertsEnabled = enabled;
            if (!enabled)
            {
                ClearPending();
            }

            // The pulse lets the loop react to the new state instead of waiting for its next
            // period.
            _wake.Pulse();
        }

        /// <summary>
        /// Сбрасывает очередь алертов и запомненные ключи соединений.
        /// </summary>
        public void ClearPending()
        {
            // Clearing seen keys together with pending alerts lets the same connections produce
            // fresh alerts on the next scan; the forced prune then leaves _queue empty.
            _pendingById.Clear();
            _seenKeys.Clear();
            PruneQueue(force: true);
        }

        /// <summary>
        /// Сканирует активные исходящие TCP-соединения и формирует алерты по новым адресатам.
        /// </summary>
        /// <returns>Количество добавленных алертов.</returns>
        public int ScanNewConnections()
        {
            // Returns the number of alerts queued in this pass. Filters run in a fixed order and
            // the first match wins. Only the blacklist, whitelist, session and firewall-rule
            // outcomes are written to history through TryLogHistory, and every other skip leaves
            // no trace.
            lock (_scanLock)
            {
                if (!AlertsEnabled)
                {
                    return 0;
                }

                List<ProcessNetworkSocket> sockets;
                try
                {
                    // The test provider takes precedence over the tracker; failing to list sockets
                    // ends the pass with zero.
                    sockets = SocketsProvider?.Invoke() ?? _tracker.GetSockets(-1);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "NetworkAlerts: не удалось получить список сокетов");
                    return 0;
                }

                var added = 0;
                // Per-pass map from PID to path; it also stores null results, so a process whose
                // path cannot be resolved is looked up once per pass rather than once per socket.
                var pathCache = new Dictionary<int, string?>();
                // Settings are refreshed before the PID 0 flag is copied, so this pass uses the
                // latest stored values.
                RefreshSettingsCache();
                var silentPid0 = _silentPid0;
                // Rule paths are fetched once per pass (and cached for 60 seconds) rather than per
                // socket; null here means the rule override is in use.
                var rulePaths = BuildFirewallRulePathSet();
                // Old seen keys are pruned before the loop, so connections first seen more than 10
                // minutes ago can alert again in this pass.
                PruneSeenKeys();

                foreach (var socket in sockets)
                {
                    if (socket == null)
                    {
                        continue;
                    }

                    var remote = (socket.RemoteAddress ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(remote))
                    {
                        continue;
                    }

                    if (socket.RemotePort <= 0)
                    {
                        // Сокет без порта назначения нас не интересует.
                        continue;
                    }

                    if (!IsAlertableSocket(socket))
                    {
                        continue;
                    }

                    if (socket.ProcessId == 0 && silentPid0)
                    {
                        // Соединения PID 0 скрыты настройкой.
                        continue;
                    }

                    // Either port matching is enough, so allowing 443 also silences a socket whose
                    // local port is 443.
                    if (IsPortAllowed(socket.RemotePort) || IsPortAllowed(socket.LocalPort))
                    {
                        continue; // Порт разрешён пользователем
                    }

                    // Private destinations are skipped by the tracker's flag or by a direct check
                    // of the address text.
                    if (socket.IsRemotePrivate || ProcessNetworkSocket.CheckIsPrivateAddress(remote))
                    {
                        continue;
                    }

                    var name = (socket.ProcessName ?? string.Empty).Trim();
                    string? path;
                    if (!pathCache.TryGetValue(socket.ProcessId, out path))
                    {
                        path = ResolveProcessPath(socket.ProcessId, name);
                        pathCache[socket.ProcessId] = path;
                    }
                    // Each socket gets two keys: the session key uses the path when one is known,
                    // and the name key always uses the name. A decision for one instance then also
                    // covers instances whose path could not be resolved. Example: path
                    // C:\Tools\App.exe with name App.exe gives path:c:\tools\app.exe and
                    // name:app.exe; with no path, both keys are name:app.exe.
                    var sessionKey = BuildSessionKey(path, name);
                    var nameKey = BuildNameSessionKey(name);

                    // The blacklist is checked before the whitelist, so an app in both gets a
                    // block verdict in history.
                    if (IsBlacklistedApp(path, name))
                    {
                        TryLogHistory(socket, path, name, remote, NetworkConnectionVerdict.BlockedByBlacklist, "Заблокировано правилом чёрного списка");
                        continue;
                    }

                    if (IsWhitelistedApp(path, name))
                    {
                        TryLogHistory(socket, path, name, remote, NetworkConnectionVerdict.AllowedByWhitelist, "Разрешено белым списком");
                        continue;
                    }

                    // Trusted system processes are skipped without a history entry.
                    if (IsTrustedProcess(name, path))
                    {
                        continue;
                    }

                    // The name key is consulted only for a non-blank name, because a blank name
                    // would map to the bare name: key that every unnamed process shares.
                    if (HasActiveSessionDecision(sessionKey) || (!string.IsNullOrWhiteSpace(name) && HasActiveSessionDecision(nameKey)))
                    {
                        // The history verdict is AllowedBySession when either key holds
                        // AllowSession, and BlockedBySession otherwise.
                        var alreadyAllowed = (_sessionDecisions.TryGetValue(sessionKey, out var exactDecision) && exactDecision == NetworkAlertResolution.AllowSession) ||
                                             (_sessionDecisions.TryGetValue(nameKey, out var nameDecision) && nameDecision == NetworkAlertResolution.AllowSession);
                        
                        TryLogHistory(socket, path, name, remote, alreadyAllowed ? NetworkConnectionVerdict.AllowedBySession : NetworkConnectionVerdict.BlockedBySession, "Решение текущей сессии");
                        continue;
                    }
                    // Apps that already have an outbound allow rule are logged as allowed and
                    // produce no alert.
                    if (HasExistingFirewallRuleCached(path, name, rulePaths))
                    {
                        TryLogHistory(socket, path, name, remote, NetworkConnectionVerdict.AllowedByFirewallRule, "Разрешено правилом Windows Firewall");
                        continue;
                    }

                    // Checked before the seen key is added, so connections skipped at the cap stay
                    // unmarked and can alert on a later scan once pending alerts are resolved.
                    if (_pendingById.Count >= MaxPendingAlerts)
                    {
                        continue;
                    }

                    var key = $"{sessionKey}|{(string.IsNullOrWhiteSpace(socket.Protocol) ? "TCP" : socket.Protocol)}|{socket.LocalAddress ?? string.Empty}:{socket.LocalPort}|{remote.ToLowerInvariant()}:{socket.RemotePort}";

                    // TryAdd checks and marks in one step; a key already present means this
                    // connection alerted within the last SeenKeyTtl.
                    if (!_seenKeys.TryAdd(key, DateTime.UtcNow))
                    {
                        continue;
                    }

                    // In autonomous mode the session decision is written under both keys before
                    // the AI call starts. Later sockets of the same app then hit the session check
                    // instead of starting more evaluations, and the background task may overwrite
                    // the decision.
                    if (_aiAutonomousNetworkDecisionsEnabled)
                    {
                        var aiRes = string.Equals(_aiAutonomousDecisionMode, "BlockSession", StringComparison.OrdinalIgnoreCase)
                            ? NetworkAlertResolution.BlockSession
                            : NetworkAlertResolution.AllowSession;
                        SetSessionDecision(sessionKey, aiRes);
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            SetSessionDecision(nameKey, aiRes);
                        }
                        // Fire and forget: the task catches and logs its own exceptions.
                        _ = ExecuteAutonomousDecisionAsync(name, path, remote, socket.RemotePort, socket.LocalAddress ?? string.Empty, socket.LocalPort, socket.Protocol ?? "TCP", socket.ProcessId, sessionKey, nameKey);
                        continue;
                    }

                    var alert = new NetworkConnectionAlertDto
                    {
                        ProcessId = socket.ProcessId,
                        ProcessName = name,
                        ProcessPath = path ?? string.Empty,
                        Protocol = string.IsNullOrWhiteSpace(socket.Protocol) ? "TCP" : socket.Protocol!,
                        RemoteAddress = remote,
                        RemotePort = socket.RemotePort,
                        DetectedAt = DateTime.UtcNow
                    };

                    // If the AlertId is already pending, the new alert is dropped, and its seen
                    // key stays marked.
                    if (!_pendingById.TryAdd(alert.AlertId, alert))
                    {
                        continue;
                    }

                    _queue.Enqueue(alert);
                    added++;

                    // Enrichment runs in the background and writes into this same object, so the
                    // pending alert shows the AI fields once the evaluation finishes; failures are
                    // only logged.
                    _ = EnrichAlertWithAiAsync(alert);

                    // The history entry shares the alert's id, so ResolveAlert can later replace
                    // its Pending verdict.
                    RecordHistory(new NetworkConnectionHistoryItem
                    {
                        Id = alert.AlertId,
                        Timestamp = alert.DetectedAt,
                        ProcessId = alert.ProcessId,
                        ProcessName = alert.ProcessName,
                        ProcessPath = alert.ProcessPath,
                        Protocol = alert.Protocol,
                        LocalAddress = socket.LocalAddress ?? string.Empty,
                        LocalPort = socket.LocalPort,
                        RemoteAddress = alert.RemoteAddress,
                        RemotePort = alert.RemotePort,
                        Verdict = NetworkConnectionVerdict.Pending,
                        Direction = "Outbound",
                        Details = "Ожидает решения пользователя"
                    });
                }

                // A non-forced prune rebuilds the queue only when it has grown more than 128 past
                // the pending count.
                PruneQueue(force: false);
                return added;
            }
        }

        /// <summary>
        /// Записывает соединение в историю.
        /// </summary>
        public void RecordHistory(NetworkConnectionHistoryItem item)
        {
            // Null items are ignored; items without an id are queued but not indexed, so their
            // verdict cannot be found through _historyById.
            if (item == null)
            {
                return;
            }

            _historyQueue.Enqueue(item);

            if (!string.IsNullOrEmpty(item.Id))
            {
                // Indexer assignment: a repeated id points the index at the newer item while the
                // older one stays in the queue.
                _historyById[item.Id] = item;
            }

            // Trims oldest first until at most MaxHistoryItems remain, removing the index entry of
            // each dropped item; at 2501 entries one item is dequeued.
            while (_historyQueue.Count > MaxHistoryItems && _historyQueue.TryDequeue(out var old))
            {
                if (!string.IsNullOrEmpty(old.Id))
                {
                    _historyById.TryRemove(old.Id, out _);
                }
            }
        }

        /// <summary>
        /// Возвращает историю соединений (последние записи первыми).
        /// </summary>
        public List<NetworkConnectionHistoryItem> GetConnectionHistory()
        {
            // Snapshot ordered by Timestamp, newest first, rather than by insertion order.
            return _historyQueue
                .OrderByDescending(h => h.Timestamp)
                .ToList();
        }

        /// <summary>
        /// Очищает историю соединений.
        /// </summary>
        public void ClearConnectionHistory()
        {
            // The index is cleared first, then the queue is drained one item at a time.
            _historyById.Clear();
            while (_historyQueue.TryDequeue(out _))
            {
            }
        }

        public List<NetworkConnectionAlertDto> GetPendingAlerts()
        {
            // Snapshot of pending alerts, oldest detection first.
            return _pendingById.Values
                .OrderBy(a => a.DetectedAt)
                .ToList();
        }

        private void TryLogHistory(ProcessNetworkSocket socket, string? processPath, string processName, string remote, NetworkConnectionVerdict verdict, string details)
        {
            try
            {
                var dedupKey = $"{processName}|{remote}:{socket.RemotePort}|{verdict}";
                var now = DateTime.UtcNow;
                if (_historyDedup.TryGetValue(dedupKey, out var last))
                {
                    if ((now - last).TotalSeconds < 15)
                    {
                        return;
                    }
                }

                _historyDedup[dedupKey] = now;
                // Instead of expiring single keys, the whole dedup map is emptied once it holds
                // more than MaxPendingAlerts entries, after which any key may be recorded again at
                // once.
                if (_historyDedup.Count > MaxPendingAlerts)
                {
                    _historyDedup.Clear();
                }

                RecordHistory(new NetworkConnectionHistoryItem
                {
                    Timestamp = now,
                    ProcessId = socket.ProcessId,
                    ProcessName = processName,
                    ProcessPath = processPath ?? string.Empty,
                    Protocol = string.IsNullOrWhiteSpace(socket.Protocol) ? "TCP" : socket.Protocol!,
                    LocalAddress = socket.LocalAddress ?? string.Empty,
                    LocalPort = socket.LocalPort,
                    RemoteAddress = remote,
                    RemotePort = socket.RemotePort,
                    Verdict = verdict,
                    Direction = "Outbound",
                    Details = details
                });
            }
            catch
            {
                // Диагностика; сбой сохранения не должен влиять на работу.
            }
        }

        /// <summary>
        /// Применяет решение пользователя к алерту: отправляет в фаерволл
        /// Windows (разрешить/блокировать приложение) или только сохраняет решение для сессии.
        /// </summary>
        public bool ResolveAlert(ResolveNetworkAlertRequest request)
        {
            // Returns false for a null request, a blank id, or an id no longer pending (already
            // resolved, removed as a sibling, or cleared); nothing else changes in those cases.
            if (request == null || string.IsNullOrWhiteSpace(request.AlertId))
            {
                return false;
            }

            // Removing the alert first makes a second resolve of the same id return false.
            if (!_pendingById.TryRemove(request.AlertId, out var source))
            {
                return false;
            }

            // Обновляем результат в истории
            if (_historyById.TryGetValue(request.AlertId, out var historyItem))
            {
                // Sets the history verdict of the alert's own entry from the resolution; a
                // resolution not listed resets it to Pending.
                historyItem.Verdict = request.Resolution switch
                {
                    NetworkAlertResolution.AllowSession => NetworkConnectionVerdict.AllowedBySession,
                    NetworkAlertResolution.BlockSession => NetworkConnectionVerdict.BlockedBySession,
                    NetworkAlertResolution.AutonomousAllow => NetworkConnectionVerdict.AllowedAutonomous,
                    NetworkAlertResolution.AutonomousBlock => NetworkConnectionVerdict.BlockedBySession,
                    NetworkAlertResolution.IgnoreSession => NetworkConnectionVerdict.AllowedAutonomous,
                    NetworkAlertResolution.AlwaysAllow => NetworkConnectionVerdict.AllowedByWhitelist,
                    NetworkAlertResolution.BlockAlways => NetworkConnectionVerdict.BlockedByBlacklist,
                    NetworkAlertResolution.PortAllowAlways => NetworkConnectionVerdict.AllowedBySession,
                    _ => NetworkConnectionVerdict.Pending
                };
            }

            // Path and name come from the stored alert, not from the request, so the keys match
            // the ones the scan built.
            var path = (source.ProcessPath ?? string.Empty).Trim();
            var name = (source.ProcessName ?? string.Empty).Trim();
            
            var sessionKey = BuildSessionKey(path, name);
            var nameKey = BuildNameSessionKey(name);

            // Запоминаем решение для текущей сессии (для обоих ключей)
            SetSessionDecision(sessionKey, request.Resolution);
            // The name key is written only for a non-blank name, matching the scan. Resolutions
            // other than AllowSession, BlockSession and IgnoreSession are stored without expiry.
            if (!string.IsNullOrWhiteSpace(name))
            {
                SetSessionDecision(nameKey, request.Resolution);
            }

            // Удаляем из ожидающих все другие алерты для того же приложения по пути или по имени
            var sessionPeerIds = _pendingById.Values
                .Where(a => (!string.IsNullOrWhiteSpace(path) && string.Equals(a.ProcessPath, path, StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrWhiteSpace(name) && string.Equals(a.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
                .Select(a => a.AlertId)
                .ToList();

            // Sibling ids are collected first and removed afterwards; a sibling matches by
            // case-insensitive path or name, and blank values never match.
            foreach (var peerId in sessionPeerIds)
            {
                _pendingById.TryRemove(peerId, out _);
            }

            // A forced rebuild removes the resolved alert and its siblings from _queue.
            PruneQueue(force: true);

            // Permanent effects per resolution; AllowSession has no case and, like BlockSession
            // and IgnoreSession, leaves only the session decision.
            switch (request.Resolution)
            {
                case NetworkAlertResolution.AlwaysAllow:
                    // The list subject is the path when known, otherwise the name, and the name is
                    // listed as well so name matching also works. A firewall rule needs a path, so
                    // a name-only alert updates the lists without a rule. Only the subject is
                    // written to the store, and only when it is not already there.
                    var alSubject = !string.IsNullOrWhiteSpace(path) ? path! : name;
                    if (!string.IsNullOrWhiteSpace(alSubject))
                    {
                        _blacklistedApps.TryRemove(alSubject!, out _);
                        _whitelistedApps.TryAdd(alSubject!, 0);
                        if (!string.IsNullOrWhiteSpace(name)) {
                            _blacklistedApps.TryRemove(name, out _);
                            _whitelistedApps.TryAdd(name, 0);
                        }
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            ApplyRule(BuildAppRule(path!, name, FirewallAction.Allow));
                        }

                        if (_store != null)
                        {
                            try
                            {
                                var config = _store.Load();
                                if (!config.Settings.FirewallWhitelistedApps.Contains(alSubject!, StringComparer.OrdinalIgnoreCase))
                                {
                                    config.Settings.FirewallWhitelistedApps.Add(alSubject!);
                                    _store.Save(config);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "NetworkAlerts: ошибка сохранения белого списка программы");
                            }
                        }
                    }
                    break;

                case NetworkAlertResolution.BlockAlways:
                    // Same steps as AlwaysAllow with the lists swapped: the app is removed from
                    // the whitelist, added to the blacklist, given a block rule when a path
                    // exists, and the subject is persisted.
                    var blSubject = !string.IsNullOrWhiteSpace(path) ? path! : name;
                    if (!string.IsNullOrWhiteSpace(blSubject))
                    {
                        _whitelistedApps.TryRemove(blSubject!, out _);
                        _blacklistedApps.TryAdd(blSubject!, 0);
                        if (!string.IsNullOrWhiteSpace(name)) {
                            _whitelistedApps.TryRemove(name, out _);
                            _blacklistedApps.TryAdd(name, 0);
                        }
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            ApplyRule(BuildAppRule(path!, name, FirewallAction.Block));
                        }

                        if (_store != null)
                        {
                            try
                            {
                                var config = _store.Load();
                                if (!config.Settings.FirewallBlacklistedApps.Contains(blSubject!, StringComparer.OrdinalIgnoreCase))
                                {
                                    config.Settings.FirewallBlacklistedApps.Add(blSubject!);
                                    _store.Save(config);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "NetworkAlerts: ошибка сохранения чёрного списка программы");
                            }
                        }
                    }
                    break;

                case NetworkAlertResolution.PortAllowAlways:
                    // The alert's remote port is used when positive; otherwise the port from the
                    // request is used.
                    var port = source.RemotePort > 0 ? source.RemotePort : request.RemotePort;
                    if (port > 0)
                    {
                        // Later scans match allowed ports against both remote and local ports.
                        _allowedPorts.TryAdd(port, 0);
                        if (_store != null)
                        {
                            try
                            {
                                var config = _store.Load();
                                if (!config.Settings.FirewallAllowedPorts.Contains(port))
                                {
                                    config.Settings.FirewallAllowedPorts.Add(port);
                                    _store.Save(config);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "NetworkAlerts: ошибка сохранения разрешенного порта");
                            }
                        }
                    }
                    break;

                // Autonomous choices create a firewall rule when a path exists but leave the app
                // lists and the store unchanged.
                case NetworkAlertResolution.AutonomousAllow:
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        ApplyRule(BuildAppRule(path!, name, FirewallAction.Allow));
                    }
                    break;

                case NetworkAlertResolution.AutonomousBlock:
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        ApplyRule(BuildAppRule(path!, name, FirewallAction.Block));
                    }
                    break;

                case NetworkAlertResolution.BlockSession:
                case NetworkAlertResolution.IgnoreSession:
                    // Только сессия: никаких правил в фаерволле
                    break;
            }

            return true;
        }

        /// <summary>
        /// Возвращает true, если приложение находится в белом списке (по пути или по имени).
        /// </summary>
        public bool IsWhitelistedApp(string? processPath, string? processName)
        {
            // A path or name found on the blacklist makes this false even if the whitelist also
            // holds it.
            if (IsBlacklistedApp(processPath, processName)) return false;
            if (!string.IsNullOrWhiteSpace(processPath) && _whitelistedApps.ContainsKey(processPath.Trim()))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(processName) && _whitelistedApps.ContainsKey(processName.Trim()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Возвращает true, если приложение находится в чёрном списке (по пути или по имени).
        /// </summary>
        public bool IsBlacklistedApp(string? processPath, string? processName)
        {
            // The path is tried first, then the name; both are trimmed and compared
            // case-insensitively through the dictionary comparer.
            if (!string.IsNullOrWhiteSpace(processPath) && _blacklistedApps.ContainsKey(processPath.Trim()))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(processName) && _blacklistedApps.ContainsKey(processName.Trim()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Возвращает true, если удаленный или локальный порт разрешен для всех.
        /// </summary>
        public bool IsPortAllowed(int port)
        {
            if (port <= 0) return false;
            return _allowedPorts.ContainsKey(port);
        }

        /// <summary>
        /// Алерт формируется только для TCP-сокетов в состоянии ESTABLISHED или SYN_SENT
        /// (либо без указанного состояния).
        /// </summary>
        private static bool IsAlertableSocket(ProcessNetworkSocket socket)
        {
            // Prefix match: a value such as TCPv6 also passes, while UDP does not.
            var protocol = socket.Protocol ?? string.Empty;
            if (!protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var state = socket.State ?? string.Empty;
            // A missing state counts as alertable, so sockets reported without a state still
            // produce alerts.
            if (string.IsNullOrWhiteSpace(state))
            {
                return true;
            }

            return state.Equals("ESTABLISHED", StringComparison.OrdinalIgnoreCase)
                || state.Equals("SYN_SENT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Удаляет записи о принятых решениях, которые старше <see cref="SeenKeyTtl"/>,
        /// чтобы один и тот же адрес мог снова создать алерт позже.
        /// </summary>
        private void PruneSeenKeys()
        {
            var now = DateTime.UtcNow;
            // Runs at most once a minute, so a key is removed at the first prune that happens more
            // than 10 minutes after it was added.
            if (now - _lastSeenPrune < TimeSpan.FromMinutes(1))
            {
                return;
            }

            _lastSeenPrune = now;
            foreach (var kv in _seenKeys)
            {
                if (now - kv.Value > SeenKeyTtl)
                {
                    _seenKeys.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// Запоминает решение пользователя для данной сессии с TTL.
        /// </summary>
        private void SetSessionDecision(string key, NetworkAlertResolution resolution)
        {
            // The TTL depends on the resolution: AllowSession, BlockSession and IgnoreSession
            // expire 8 hours from now, and any other resolution is stored with DateTime.MaxValue
            // and never expires. Writing a key again also resets its expiry.
            _sessionDecisions[key] = resolution;
            var ttl = (resolution == NetworkAlertResolution.AllowSession || resolution == NetworkAlertResolution.BlockSession || resolution == NetworkAlertResolution.IgnoreSession) ? SessionDecisionTtl : TimeSpan.MaxValue;
            _sessionDecisionExpiry[key] = ttl == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + ttl;
        }

        /// <summary>
        /// Проверяет, действует ли ещё решение сессии (с учётом TTL).
        /// </summary>
        private bool HasActiveSessionDecision(string key)
        {
            // Expiry is lazy: an expired entry is removed here the first time it is checked, and a
            // decision without an expiry entry stays active.
            if (!_sessionDecisions.ContainsKey(key))
            {
                return false;
            }

            if (_sessionDecisionExpiry.TryGetValue(key, out var expiry) && expiry <= DateTime.UtcNow)
            {
                _sessionDecisions.TryRemove(key, out _);
                _sessionDecisionExpiry.TryRemove(key, out _);
                return false;
            }

            return true;
        }

        private void RefreshSettingsCache()
        {
            // Returns early when there is no store or the revision is unchanged; the second check
            // inside the lock stops a waiting caller from reloading what another caller already
            // applied.
            if (_store == null) return;

            var revision = _store.Revision;
            if (revision == _settingsRevision) return;

            lock (_settingsLock)
            {
                if (revision == _settingsRevision) return;
                try
                {
                    var settings = _store.GetSettings();
                    _silentPid0 = settings.FirewallSilentPid0;
                    _aiAutonomousNetworkDecisionsEnabled = settings.AiAutonomousNetworkDecisionsEnabled;
                    _aiAutonomousDecisionMode = string.IsNullOrWhiteSpace(settings.AiAutonomousDecisionMode) ? "AllowSession" : settings.AiAutonomousDecisionMode.Trim();
                    // The lists are rebuilt from the stored settings, trimmed and without blanks,
                    // and whitelist entries also on the blacklist are removed. In-memory entries
                    // absent from the stored settings are dropped.
                    var blacklist = new HashSet<string>(
                        settings.FirewallBlacklistedApps.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    var whitelist = new HashSet<string>(
                        settings.FirewallWhitelistedApps.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    whitelist.ExceptWith(blacklist);

                    _blacklistedApps.Clear();
                    foreach (var app in blacklist)
                    {
                        _blacklistedApps.TryAdd(app, 0);
                    }

                    _whitelistedApps.Clear();
                    foreach (var app in whitelist)
                    {
                        _whitelistedApps.TryAdd(app, 0);
                    }

                    _allowedPorts.Clear();
                    foreach (var port in settings.FirewallAllowedPorts)
                    {
                        if (port > 0)
                        {
                            _allowedPorts.TryAdd(port, 0);
                        }
                    }

                    // The revision is recorded only after a full rebuild; after an exception it
                    // stays old, so the next scan tries again.
                    _settingsRevision = revision;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "NetworkAlerts: не удалось обновить кэш настроек из хранилища");
                }
            }
        }

        /// <summary>
        /// Определяет доверенный системный процесс по имени и по имени файла из пути.
        /// </summary>
        public static bool IsTrustedProcess(string? processName, string? processPath)
        {
            // If reading the file name from the path throws, only the process name is checked.
            string? pathName = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    pathName = Path.GetFileName(processPath);
                }
            }
            catch
            {
                pathName = null;
            }

            // Each candidate matches with or without the .exe suffix: the name svchost matches
            // svchost.exe, and System.exe is cut to System and matches System.
            foreach (var candidate in new[] { processName, pathName })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var cleaned = candidate!.Trim();

                if (TrustedSystemProcesses.Contains(cleaned))
                {
                    return true;
                }

                var noExt = cleaned.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? cleaned[..^4] : cleaned;
                if (TrustedSystemProcesses.Contains(noExt) || TrustedSystemProcesses.Contains(noExt + ".exe"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ключ сессионного решения: приоритет пути процесса (имя может совпадать у разных приложений).
        /// </summary>
        public static string BuildSessionKey(string? processPath, string? processName)
        {
            // Path keys are trimmed and lowercased, so case and spacing differences give the same
            // key; a blank path falls back to the name form, making both keys identical.
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                return "path:" + processPath!.Trim().ToLowerInvariant();
            }
            return "name:" + (processName ?? string.Empty).Trim().ToLowerInvariant();
        }

        public static string BuildNameSessionKey(string? processName)
        {
            return "name:" + (processName ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Источник пути процесса: по умолчанию <see cref="ProcessMetadataEnricher"/>.
        /// В тестах можно задать <see cref="ProcessPathResolver"/>.
        /// </summary>
        private string? ResolveProcessPath(int pid, string processName)
        {
            // The override is used for every PID, including 0; the built-in lookup is skipped for
            // PID 0 and negative PIDs, and blank or failed results give null.
            if (ProcessPathResolver != null)
            {
                try
                {
                    return ProcessPathResolver(pid);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "NetworkAlerts: источник пути PID {Pid} недоступен", pid);
                    return null;
                }
            }

            if (pid <= 0)
            {
                return null;
            }

            try
            {
                var path = ProcessMetadataEnricher.TryGetProcessPath(pid);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "NetworkAlerts: путь процесса {Process} PID {Pid} недоступен", processName, pid);
                return null;
            }
        }

        private HashSet<string>? BuildFirewallRulePathSet()
        {
            // Null tells HasExistingFirewallRuleCached that the rule override is active, and it
            // checks the override before touching the set.
            if (HasFirewallRuleOverride != null)
            {
                return null;
            }

            var now = DateTime.UtcNow;
            // The set is reused for 60 seconds; ApplyRule clears it, so a newly created rule is
            // seen on the next check.
            if (_cachedRulePaths != null && now - _cachedRulePathsTime < _ruleCacheTtl)
            {
                return _cachedRulePaths;
            }

            try
            {
                var paths = _firewall.GetOutboundAllowApplicationRulePaths();
                _cachedRulePaths = paths;
                _cachedRulePathsTime = now;
                return paths;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "NetworkAlerts: не удалось проверить правила Firewall");
                // On failure an empty set is returned but not cached, so the next call queries the
                // firewall again; until then no app counts as having a rule.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private bool HasExistingFirewallRuleCached(string? processPath, string processName, HashSet<string>? rulePaths)
        {
            if (HasFirewallRuleOverride != null)
            {
                try
                {
                    return HasFirewallRuleOverride(processPath ?? string.Empty);
                }
                catch
                {
                    return false;
                }
            }

            // BuildFirewallRulePathSet returns null only while the override is set, and the
            // override branch above returns first, so this fallback ends after one more call.
            if (rulePaths == null)
            {
                return HasExistingFirewallRule(processPath, processName);
            }

            // Only the normalized path is compared, and the process name takes no part, so an app
            // without a path never matches.
            var normalized = NormalizeProcessPath(processPath);
            return normalized != null && rulePaths.Contains(normalized);
        }

        /// <summary>
        /// Surrounding spaces and quotes are removed, environment variables are expanded, forward
        /// slashes become backslashes, trailing backslashes are dropped, and the result is
        /// lowercased. Example: "%SystemRoot%/System32/App.exe" with SystemRoot set to C:\Windows
        /// becomes c:\windows\system32\app.exe. A blank result gives null.
        /// </summary>
        private static string? NormalizeProcessPath(string? processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return null;
            }

            var path = processPath!.Trim().Trim('"');
            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
            }
            catch
            {
                // ignore
            }

            path = path.Replace('/', '\\').TrimEnd('\\');
            return path.Length == 0 ? null : path.ToLowerInvariant();
        }

        private bool HasExistingFirewallRule(string? processPath, string processName)
        {
            if (HasFirewallRuleOverride != null)
            {
                try
                {
                    return HasFirewallRuleOverride(processPath ?? string.Empty);
                }
                catch
                {
                    return false;
                }
            }

            // With neither a path nor a name there is nothing to match.
            if (string.IsNullOrWhiteSpace(processPath) && string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }

            var rulePaths = BuildFirewallRulePathSet();
            return HasExistingFirewallRuleCached(processPath, processName, rulePaths);
        }

        private void ApplyRule(FirewallRuleDto rule)
        {
            try
            {
                // The cache is cleared before the call, so it is dropped even if rule creation
                // fails.
                _cachedRulePaths = null;
                if (ApplyFirewallRuleOverride != null)
                {
                    ApplyFirewallRuleOverride(rule);
                }
                else
                {
                    _firewall.CreateOrUpdateRule(rule);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "NetworkAlerts: не удалось создать правило {Rule}", rule.Name);
            }
        }

        /// <summary>
        /// Строит исходящее правило фаерволла для приложения.
        /// </summary>
        internal static FirewallRuleDto BuildAppRule(string processPath, string? processName, FirewallAction action)
        {
            // The rule name depends only on the action and the file name, so executables with the
            // same file name in different folders get the same name. Example:
            // C:\Apps\my-tool.v2.exe gives my-tool.v2, which becomes
            // StartupMonitor_Allow_my_tool_v2_Auto.
            var safeName = "app";
            try
            {
                var fileName = Path.GetFileNameWithoutExtension(processPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    safeName = fileName;
                }
            }
            catch
            {
                // Оставляем имя "app"
            }
            
            var prefix = action == FirewallAction.Allow ? "Allow" : "Block";

            // Outbound rule for any protocol and any profile, bound to the executable path and
            // grouped under StartupMonitor.
            return new FirewallRuleDto
            {
                Name = $"StartupMonitor_{prefix}_{SanitizeRuleName(safeName)}_Auto",
                Description = action == FirewallAction.Allow
                    ? $"Разрешено пользователем через алерты сети: {processName} ({processPath})"
                    : $"Заблокировано пользователем через алерты сети: {processName} ({processPath})",
                Direction = FirewallDirection.Outbound,
                Action = action,
                Protocol = FirewallProtocol.Any,
                ApplicationPath = processPath,
                Enabled = true,
                Profiles = FirewallProfile.Any,
                Grouping = "StartupMonitor",
                IsManaged = true
            };
        }

        private static string SanitizeRuleName(string name)
        {
            // Every character that is not a letter or digit becomes an underscore and outer
            // underscores are trimmed; a name made only of such characters falls back to app.
            var chars = name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            var trimmed = new string(chars).Trim('_');
            return string.IsNullOrEmpty(trimmed) ? "app" : trimmed;
        }
        /// <summary>
        /// Очищает очередь от записей, которые больше не требуют показа (решение принято).
        /// </summary>
        private void PruneQueue(bool force = false)
        {
            // Unless forced, the rebuild waits until the queue holds more than 128 entries beyond
            // the pending count: 10 pending and 139 queued triggers it, 138 queued does not.
            if (!force && _queue.Count <= _pendingById.Count + 128)
            {
                return;
            }

            // The queue is drained and refilled with the current pending alerts in detection
            // order; with nothing pending it stays empty.
            while (_queue.TryDequeue(out _)) { }
            if (force || _pendingById.Count > 0)
            {
                foreach (var alert in _pendingById.Values.OrderBy(a => a.DetectedAt))
                {
                    _queue.Enqueue(alert);
                }
            }
        }

        /// <summary>
        /// Starts from the configured mode and lets the AI verdict only tighten it. A Block action
        /// always yields BlockSession, and an Allow action yields AllowSession only when the mode
        /// is not BlockSession. Example: mode AllowSession with action BlockAlways ends as
        /// BlockSession, and mode BlockSession with action AllowAlways stays BlockSession. Without
        /// an evaluator, or after a failed evaluation, the mode alone decides.
        /// </summary>
        private async Task ExecuteAutonomousDecisionAsync(string processName, string? processPath, string remoteAddress, int remotePort, string localAddress, int localPort, string protocol, int processId, string sessionKey, string nameKey)
        {
            try
            {
                (string? Purpose, string? Risk, string? Rec, string? Action)? verdict = null;
                if (AiEvaluatorOverride != null)
                {
                    try
                    {
                        verdict = await AiEvaluatorOverride(processName, processPath ?? string.Empty, remoteAddress, remotePort).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "NetworkAlerts: сбой в AiEvaluatorOverride для {Process}", processName);
                    }
                }
                else if (_aiRating != null)
                {
                    try
                    {
                        verdict = await _aiRating.EvaluateNetworkProcessAsync(processName, processPath ?? string.Empty, remoteAddress, remotePort).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "NetworkAlerts: сбой EvaluateNetworkProcessAsync для {Process}", processName);
                    }
                }

                var resolution = string.Equals(_aiAutonomousDecisionMode, "BlockSession", StringComparison.OrdinalIgnoreCase)
                    ? NetworkAlertResolution.BlockSession
                    : NetworkAlertResolution.AllowSession;

                if (verdict.HasValue && !string.IsNullOrWhiteSpace(verdict.Value.Action))
                {
                    if (string.Equals(verdict.Value.Action, "BlockSession", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(verdict.Value.Action, "BlockAlways", StringComparison.OrdinalIgnoreCase))
                    {
                        resolution = NetworkAlertResolution.BlockSession;
                    }
                    else if (string.Equals(verdict.Value.Action, "AllowSession", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(verdict.Value.Action, "AllowAlways", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.Equals(_aiAutonomousDecisionMode, "BlockSession", StringComparison.OrdinalIgnoreCase))
                        {
                            resolution = NetworkAlertResolution.AllowSession;
                        }
                    }
                }

                // Сохраняем решение для текущей сессии
                SetSessionDecision(sessionKey, resolution);
                // Overwrites the provisional decision written by the scan; both possible outcomes
                // are session resolutions, so the 8-hour expiry starts again from now.
                if (!string.IsNullOrWhiteSpace(processName))
                {
                    SetSessionDecision(nameKey, resolution);
                }

                // Логирование автономного решения
                Log.Information("NetworkAlerts (Автономно ИИ): Процесс {Process} ({Path}) -> {Remote}:{Port}. Решение: {Resolution}. Назначение: {Purpose}. Риски: {Risk}. Рекомендация: {Rec}",
                    processName, processPath, remoteAddress, remotePort, resolution, verdict?.Purpose ?? "Назначение не определено", verdict?.Risk ?? "Риски не определены", verdict?.Rec ?? "Автономное действие");

                // The history entry gets a new random id and is not tied to any pending alert.
                RecordHistory(new NetworkConnectionHistoryItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Timestamp = DateTime.UtcNow,
                    ProcessId = processId,
                    ProcessName = processName,
                    ProcessPath = processPath ?? string.Empty,
                    Protocol = protocol,
                    LocalAddress = localAddress,
                    LocalPort = localPort,
                    RemoteAddress = remoteAddress,
                    RemotePort = remotePort,
                    Verdict = resolution == NetworkAlertResolution.AllowSession ? NetworkConnectionVerdict.AllowedBySession : NetworkConnectionVerdict.BlockedBySession,
                    Direction = "Outbound",
                    Details = $"Автономное решение ИИ ({resolution}): {verdict?.Purpose ?? "Назначение не определено"}. {verdict?.Rec ?? "Решение применено автоматически"}"
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "NetworkAlerts: сбой выполнения автономного решения для {Process}", processName);
            }
        }

        /// <summary>
        /// Evaluator exceptions are caught and logged, and the alert stays pending without AI
        /// fields.
        /// </summary>
        private async Task EnrichAlertWithAiAsync(NetworkConnectionAlertDto alert)
        {
            try
            {
                (string? Purpose, string? Risk, string? Rec, string? Action)? verdict = null;
                
                if (AiEvaluatorOverride != null)
                {
                    verdict = await AiEvaluatorOverride(alert.ProcessName, alert.ProcessPath, alert.RemoteAddress, alert.RemotePort).ConfigureAwait(false);
                }
                else if (_aiRating != null)
                {
                    verdict = await _aiRating.EvaluateNetworkProcessAsync(alert.ProcessName, alert.ProcessPath, alert.RemoteAddress, alert.RemotePort).ConfigureAwait(false);
                }

                // The fields are written to the alert object even if it has left the pending set
                // in the meantime.
                if (verdict.HasValue)
                {
                    alert.AiPurpose = verdict.Value.Purpose;
                    alert.AiBlockingRisk = verdict.Value.Risk;
                    alert.AiRecommendation = verdict.Value.Rec;
                    alert.AiRecommendedAction = verdict.Value.Action;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "NetworkAlerts: сбой фонового обогащения алерта {AlertId}", alert.AlertId);
            }
        }

        /// <summary>
        /// The verdict is returned whether or not the alert is still pending, and it is copied into
        /// the alert only if alertId is still pending. Unlike the background paths, evaluator
        /// exceptions propagate to the caller. Null is returned when no evaluator is available.
        /// </summary>
        public async Task<(string? Purpose, string? Risk, string? Rec, string? Action)?> EvaluateAlertAsync(string alertId, string? processName, string? processPath, string remoteAddress, int remotePort)
        {
            (string? Purpose, string? Risk, string? Rec, string? Action)? verdict = null;
            
            if (AiEvaluatorOverride != null)
            {
                verdict = await AiEvaluatorOverride(processName!, processPath!, remoteAddress, remotePort).ConfigureAwait(false);
            }
            else if (_aiRating != null)
            {
                verdict = await _aiRating.EvaluateNetworkProcessAsync(processName, processPath, remoteAddress, remotePort).ConfigureAwait(false);
            }

            if (verdict.HasValue && !string.IsNullOrEmpty(alertId) && _pendingById.TryGetValue(alertId, out var source))
            {
                source.AiPurpose = verdict.Value.Purpose;
                source.AiBlockingRisk = verdict.Value.Risk;
                source.AiRecommendation = verdict.Value.Rec;
                source.AiRecommendedAction = verdict.Value.Action;
            }

            return verdict;
        }
    }
}
