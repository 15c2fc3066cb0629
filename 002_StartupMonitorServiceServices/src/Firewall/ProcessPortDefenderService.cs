using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StartupMonitor.Service.Services.Runtime;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall
{
    /// <summary>
    /// Порт Defender — защита конкретных listening-портов системы от сканирования/брутфорса.
    /// 
    /// Принцип работы:
    /// 1. При получении снимка сокетов проверяется LocalPort каждого сокета на предмет наличия в правилах защиты.
    /// 2. Для входящих TCP-соединений со статусом ESTABLISHED/SYN_RECEIVED отслеживается счётчик подключений с одного IP в заданный промежуток времени (скользящее окно).
    /// 3. Если число новых входящих подключений от IP превышает порог, он немедленно блокируется через Windows Firewall.
    /// 4. Логируется бан, отправляется уведомление во фронтенд, а также сохраняется в файл бана.
    /// </summary>
    public sealed class ProcessPortDefenderService : IDisposable
    {
        /// <summary>
        /// Case-insensitive property names let hand-edited files with different casing still load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };

        private readonly IPortDefenderFirewall _firewall;
        private readonly ProcessNetworkTracker _networkTracker;
        private readonly NotificationService _notifications;
        private readonly JsonDataStore _dataStore;
        private readonly ILogger<ProcessPortDefenderService> _logger;

        // Индекс активных правил по локальному порту. Перестраивается в RebuildRuleIndex под _sync.
        private Dictionary<int, (int RuleId, PortDefenderRuleConfig Rule)[]> _rulesByPort = new();
        private bool _needsProcessPaths;

        private readonly SlidingWindowTracker _windowTracker = new(10, null, 10000);
        private readonly ConcurrentDictionary<string, ActiveBanDto> _activeBans = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, (int RepeatCount, DateTime LastBanUtc)> _repeatHistory = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _previousConnectionKeys = new();
        private readonly object _sync = new();
        private PortDefenderConfigDto _config = new();
        private readonly string _bansFilePath;
        private readonly string _configFilePath;

        private readonly ActivityGate _wake = new();
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private volatile bool _uiActive;
        private bool _disposed;

        /// <summary>
        /// Создаёт сервис Порта Defender.
        /// </summary>
        public ProcessPortDefenderService(
            IPortDefenderFirewall firewall,
            ProcessNetworkTracker networkTracker,
            NotificationService notifications,
            JsonDataStore dataStore,
            ILogger<ProcessPortDefenderService> logger)
            : this(firewall, networkTracker, notifications, dataStore, logger, startMonitoring: true)
        {
        }

        /// <summary>
        /// Internal ctor: <paramref name="startMonitoring"/><c>=false</c> оставляет фоновый цикл неактивным.
        /// </summary>
        internal ProcessPortDefenderService(
            IPortDefenderFirewall firewall,
            ProcessNetworkTracker networkTracker,
            NotificationService notifications,
            JsonDataStore dataStore,
            ILogger<ProcessPortDefenderService> logger,
            bool startMonitoring)
        {
            _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
            _networkTracker = networkTracker ?? throw new ArgumentNullException(nameof(networkTracker));
            _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            var dataDir = _dataStore.BaseDirectory;
            _bansFilePath = Path.Combine(dataDir, "firewall-bans.json");
            _configFilePath = Path.Combine(dataDir, "firewall-defender.json");

            // The config must be loaded before RebuildRuleIndex reads it.
            LoadConfig();
            RebuildRuleIndex();
            // Bans are restored before polling starts, so restored addresses are skipped from the
            // first snapshot.
            LoadActiveBans();
            if (startMonitoring)
            {
                StartLoop();
            }
        }

        // ---------------------------------------------------------
        // Жизненный цикл фонового поллинга (@"ProcessNetworkTracker")
        // ---------------------------------------------------------

        /// <summary>
        /// Запоминает, активен ли пользовательский интерфейс.
        /// </summary>
        public void SetUiActive(bool active)
        {
            if (_uiActive == active) return;
            _uiActive = active;
        }

        /// <summary>
        /// Критерий работы фонового цикла: работа есть только когда сервис не освобождён, защита включена глобально (<see cref="PortDefenderConfigDto.IsGloballyEnabled"/>) <b>и</b> есть защищаемые правила по портам.
        /// </summary>
        internal bool HasWork()
        {
            lock (_sync)
            {
                // The lock gives a consistent read of _config and the rule index, which SaveConfig
                // replaces under the same lock.
                return !_disposed && _config.IsGloballyEnabled && _rulesByPort.Count > 0;
            }
        }

        private void StartLoop()
        {
            var existing = _loop;
            // A running loop is left alone, so a second start never creates a parallel loop.
            if (existing is not null && !existing.IsCompleted) return;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _loop = RunAsync(_cts.Token);
        }

        private void StopLoop()
        {
            var cts = _cts;
            _cts = null;
            if (cts is null) return;
            // GetResult blocks until the loop has finished, and cancellation surfaces here as
            // OperationCanceledException.
            try { cts.Cancel(); _loop?.GetAwaiter().GetResult(); }
            catch (OperationCanceledException e) { _logger.LogDebug(e, "PortDefender: фоновый опрос отменён при освобождении ресурсов"); }
            finally { _loop = null; cts.Dispose(); }
        }

        // Холодный запуск с задержкой 2 с; затем цикл проверяет @"HasWork" перед каждым снимком сокетов.
        private async Task RunAsync(CancellationToken ct)
        {
            // A cancel during the start delay ends the task before the polling loop begins.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            // Без работы цикл ждёт пробуждения через @"_wake.Pulse" без ограничения по времени.
            var idle = Timeout.InfiniteTimeSpan;
            await SleepAwareLoop.RunAsync(_wake, HasWork, TimeSpan.FromSeconds(3), idle,
                _ =>
                {
                    try
                    {
                        var sockets = _networkTracker.GetSockets(-1);
                        ProcessSocketSnapshot(sockets);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "PortDefender: Ошибка при периодическом сканировании сокетов");
                    }
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false);
        }

        // ---------------------------------------------------------
        // Конфигурация (DTO Copy-on-Read)
        // ---------------------------------------------------------

        /// <summary>
        /// Возвращает текущую конфигурацию Порта Defender. Чтобы избежать незащищённого параллельного доступа, все чтения происходят под блокировкой <c>_sync</c>.
        /// </summary>
        public PortDefenderConfigDto GetConfig()
        {
            lock (_sync)
            {
                return CopyConfiguration(_config);
            }
        }

        /// <summary>
        /// Lists and rules are copied element by element, so the copy shares no mutable list or
        /// rule with the source. Null lists become empty and null rules are dropped.
        /// </summary>
        private static PortDefenderConfigDto CopyConfiguration(PortDefenderConfigDto source) => new()
        {
            IsGloballyEnabled = source.IsGloballyEnabled,
            DefaultBanDurationMinutes = source.DefaultBanDurationMinutes,
            TrustPrivateNetworks = source.TrustPrivateNetworks,
            WhitelistIps = [.. source.WhitelistIps ?? []],
            ProtectedPorts = [.. source.ProtectedPorts ?? []],
            MaxAttempts = source.MaxAttempts,
            WindowUnit = source.WindowUnit,
            WindowSeconds = source.WindowSeconds,
            BanDurationMinutes = source.BanDurationMinutes,
            AutoEscalate = source.AutoEscalate,
            Rules = [.. (source.Rules ?? []).Where(r => r is not null).Select(r => new PortDefenderRuleConfig
            {
                LocalPort = r.LocalPort,
                ProcessPath = r.ProcessPath,
                IsEnabled = r.IsEnabled,
                ThresholdCount = r.ThresholdCount,
                WindowUnit = r.WindowUnit,
                BanDurationMinutes = r.BanDurationMinutes,
                AutoEscalate = r.AutoEscalate,
                WhitelistIps = [.. r.WhitelistIps ?? []],
            })],
        };

        /// <summary>
        /// Сохраняет новую конфигурацию Порта Defender. Любое изменение конфигурации полностью пере-строит внутренние таблицы правил (<c>_rulesByPort</c>) и синхронизирует ProtectedPorts с правилами.
        /// </summary>
        public void SaveConfig(PortDefenderConfigDto config)
        {
            ArgumentNullException.ThrowIfNull(config);

            // Клонируем DTO вызывающего, чтобы его последующие изменения не достигали состояния сервиса.
            var snapshot = CopyConfiguration(config);

            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                NormalizeAndSynchronizeRules(snapshot);
                // This throws on a write failure, which leaves _config and the rule index
                // untouched. Memory and disk therefore never diverge on a failed save.
                SaveConfigToFile(snapshot);
                _config = snapshot;

                // Existing connections on newly protected ports count as new on the next snapshot,
                // and no window counter can point at a rule id that now belongs to another rule.
                _previousConnectionKeys.Clear();
                _windowTracker.Clear();
                RebuildRuleIndex();
                // Будим фоновый цикл: защищаемые порты/правила могли только что появиться.
                _wake.Pulse();
            }

            _logger.LogInformation("PortDefender: Конфигурация обновлена. Портов: {PortCount}, Правил: {RuleCount}, Активен: {Enabled}", snapshot.ProtectedPorts.Count, snapshot.Rules.Count, snapshot.IsGloballyEnabled);
        }

        // ---------------------------------------------------------
        // Активные баны
        // ---------------------------------------------------------

        /// <summary>
        /// Возвращает копии всех текущих активных банов.
        /// </summary>
        public IReadOnlyList<ActiveBanDto> GetActiveBans()
        {
            // Returns copies, so callers cannot change stored bans.
            return _activeBans.Values.Select(ban => new ActiveBanDto
            {
                Ip = ban.Ip,
                TargetPort = ban.TargetPort,
                TargetProcess = ban.TargetProcess,
                Protocol = ban.Protocol,
                BanStartedUtc = ban.BanStartedUtc,
                ExpiresAtUtc = ban.ExpiresAtUtc,
                AttackRate = ban.AttackRate,
                Reason = ban.Reason,
                RepeatCount = ban.RepeatCount,
                RuleName = ban.RuleName,
            }).ToList();
        }

        public bool UnbanIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            // Keys are stored trimmed, so the lookup must use the trimmed form.
            var normalized = ip.Trim();

            // При неудаче или исключении бан остаётся активным, чтобы разблокировку можно было повторить.
            FirewallOperationResult result;
            // The lock covers the firewall call, so an unban cannot interleave with snapshot
            // processing or a ban of the same address.
            lock (_sync)
            {
                try
                {
                    // Both directions: a timed block from the UI (AddTimedBan) covers both.
                    result = _firewall.UnblockIp(new UnblockIpRequest { Ip = normalized, Direction = FirewallDirection.Both });
                    if (!result.Success)
                    {
                        _logger.LogWarning("PortDefender: IP {Ip} не разблокирован, сохранён для повтора: {Message}", normalized, result.Message);
                        return false;
                    }
                    // The entry is removed only after the firewall confirmed the unblock. Repeat
                    // history is kept, so a new ban within 24 hours still escalates.
                    _activeBans.TryRemove(normalized, out _);

                    // Сбрасываем счётчики окна для этого IP.
                    _windowTracker.ResetRulesForIp(normalized);
                    _logger.LogInformation("PortDefender: IP {Ip} разблокирован", normalized);
                    SaveActiveBansToFile();
                    return result.Success;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "PortDefender: Ошибка при разблокировке IP {Ip}", normalized);
                    return false;
                }
            }
        }

        /// <summary>
        /// Keeps a timed block made through BlockIp (BanDurationMinutes) with the bans kept here,
        /// so it is listed, lifted and expired like a Port Defender ban.
        /// </summary>
        public void AddTimedBan(BlockIpRequest request, string? ruleName)
        {
            var nowUtc = DateTime.UtcNow;
            var ip = request.Ip.Trim();
            lock (_sync)
            {
                _activeBans[ip] = new ActiveBanDto
                {
                    Ip = ip,
                    BanStartedUtc = nowUtc,
                    ExpiresAtUtc = nowUtc.AddMinutes(request.BanDurationMinutes!.Value),
                    Reason = request.Reason ?? string.Empty,
                    RuleName = ruleName,
                };
                SaveActiveBansToFile();
            }
        }

        public int ClearAllBans()
        {
            // Values are copied first, and only successful unbans are counted. Each call locks on
            // its own, and failed addresses remain banned.
            var activeIps = _activeBans.Values.ToList();
            var count = 0;
            foreach (var ban in activeIps)
            {
                if (UnbanIp(ban.Ip)) count++;
            }
            return count;
        }

        /// <summary>
        /// Снимает просроченные баны и возвращает количество успешно разблокированных IP.
        /// </summary>
        public int ProcessExpiredBans()
        {
            // UnbanIp takes _sync again. Monitor locks are re-entrant on the same thread, and
            // holding the lock keeps snapshot processing out for the whole sweep.
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                // Materialized before unbanning, because UnbanIp removes entries from the
                // dictionary being scanned.
                var expiredBans = _activeBans.Values
                    .Where(b => b.ExpiresAtUtc.HasValue && b.ExpiresAtUtc.Value <= now)
                    .ToList();

                var unbanned = 0;
                foreach (var ban in expiredBans)
                {
                    _logger.LogInformation("PortDefender: Срок бана IP {Ip} истёк ({ExpiresUtc:u}). Авторазбан.", ban.Ip, ban.ExpiresAtUtc);
                    if (UnbanIp(ban.Ip)) unbanned++;
                }
                return unbanned;
            }
        }

        // ---------------------------------------------------------
        // Обработка снимков сокетов
        // ---------------------------------------------------------

        /// <summary>
        /// Обработка снимка доступных сокетов для детекции сканирующих запросов.
        /// Снимок TCP-соединений → превысил порог или нет → блокировка.
        /// Тело <see cref="ProcessSocketSnapshotCore"/> выполняется под <c>_sync</c>.
        /// </summary>
        public void ProcessSocketSnapshot(IReadOnlyList<TcpSocketInfo> sockets)
        {
            ArgumentNullException.ThrowIfNull(sockets);

            lock (_sync)
            {
                if (_disposed) return;   // После Dispose ничего не делаем.
                ProcessSocketSnapshotCore(sockets);
            }
        }

        private void ProcessSocketSnapshotCore(IReadOnlyList<TcpSocketInfo> sockets)
        {
            // An empty snapshot clears the previous keys, so connections seen later all count as
            // new.
            if (sockets.Count == 0)
            {
                // Пустой снимок — соединения действительно закрылись. Сбрасываем дельта-кэш.
                _previousConnectionKeys.Clear();
                return;
            }

            PortDefenderConfigDto config;
            // The caller already holds _sync. The re-entrant lock just reads the current config
            // reference.
            lock (_sync)
            {
                config = _config;
            }

            // With protection off, the previous keys are left as they were.
            if (!config.IsGloballyEnabled) return;

            // RebuildRuleIndex replaces the whole dictionary rather than changing it in place, so
            // this local reference stays consistent for the entire pass.
            var indexedRules = _rulesByPort;
            if (indexedRules.Count == 0) return;

            var currentConnectionKeys = new HashSet<string>(Math.Max(16, sockets.Count), StringComparer.OrdinalIgnoreCase);
            foreach (var sock in sockets)
            {
                if (sock is null) continue;
                // Any protocol label that starts with "TCP" passes.
                if (sock.Protocol?.StartsWith("TCP", StringComparison.OrdinalIgnoreCase) != true) continue;

                // Учитываем только входящие TCP-соединения (ESTABLISHED / SYN_RCVD / SYN_RECEIVED).
                if (!IsIncomingTcpState(sock.State)) continue;

                // Process id and both endpoints form the key. Several connections from one address
                // with different source ports each count separately.
                var connKey = $"{sock.ProcessId}|{sock.LocalAddress}:{sock.LocalPort}|{sock.RemoteAddress}:{sock.RemotePort}";
                _ = currentConnectionKeys.Add(connKey);

                // Only connections absent from the previous snapshot are counted. A long-lived
                // connection adds to the window once, not on every poll.
                if (_previousConnectionKeys.Contains(connKey)) continue; // Это уже учтённое соединение.

                // Правила ищутся по локальному порту.
                if (!indexedRules.TryGetValue(sock.LocalPort, out var matchingRules)) continue;

                var remoteAddr = sock.RemoteAddress;

                // Обрабатываем только адреса, которые можно заблокировать.
                if (!FirewallGuard.IsBlockableAddress(remoteAddr, out var validationFailure))
                {
                    continue;
                }

                // Доверенные частные сети.
                if (config.TrustPrivateNetworks && ProcessNetworkSocket.CheckIsPrivateAddress(remoteAddr)) continue;

                // Глобальный белый список.
                if (IsIpWhitelisted(remoteAddr, config.WhitelistIps)) continue;

                // The key was already added to the current set, so a connection that is open at
                // unban time is not counted afterwards.
                if (_activeBans.ContainsKey(remoteAddr))
                {
                    continue; // Бан уже активен — FW-правило держит блок, новые события не нужны.
                }

                foreach (var (ruleId, rule) in matchingRules)
                {
                    // Фильтр на уровне процессе (по пути или имени).
                    if (!string.IsNullOrWhiteSpace(rule.ProcessPath) && !MatchesProcess(rule.ProcessPath, sock.ProcessName, sock.ProcessPath)) continue;

                    // Белый список правила.
                    if (IsIpWhitelisted(remoteAddr, rule.WhitelistIps)) continue;

                    // Счётчик ведётся по паре IP + правило в окне, заданном @"PortDefenderRuleConfig.WindowUnit".
                    var windowSpan = GetTimeSpanForUnit(rule.WindowUnit);

                    // Counting is per address and per rule, so two rules on the same port each
                    // keep their own window for the same connections.
                    var attackTriggered = _windowTracker.RecordConnectionAndCheckThreshold(
                        $"{remoteAddr}|{ruleId}", rule.ThresholdCount, windowSpan, out var currentAttackRate);

                    if (attackTriggered)
                    {
                        // The process name is preferred, then the path, then "System" when neither
                        // is known.
                        if (TriggerBan(remoteAddr, rule, currentAttackRate, sock.ProcessName ?? sock.ProcessPath ?? "System"))
                        {
                            break;
                        }

                        // The ban did not happen (exempt address, firewall failure or exception),
                        // so the key is dropped from the current set. The same connection then
                        // counts as new in the next snapshot and the address is retried. On either
                        // outcome only the first triggered rule is handled.
                        currentConnectionKeys.Remove(connKey);
                        break;
                    }
                }
            }

            _previousConnectionKeys = currentConnectionKeys;
        }

        /// <summary>
        /// Преобразует снимок сокетов трекера в TCP-сокеты (с путями процессов, если их требуют правила) и обрабатывает его.
        /// </summary>
        public void ProcessSocketSnapshot(IReadOnlyList<ProcessNetworkSocket> sockets)
        {
            ArgumentNullException.ThrowIfNull(sockets);

            var tcpSockets = new List<TcpSocketInfo>(sockets.Count);

            // Путь процесса запрашивается один раз на PID и только если его требуют правила.
            bool needsProcessPaths;
            lock (_sync)
            {
                needsProcessPaths = _needsProcessPaths;
            }
            var processPaths = needsProcessPaths ? new Dictionary<int, string?>() : null;
            for (var i = 0; i < sockets.Count; i++)
            {
                var sock = sockets[i];
                if (sock is null) continue;
                if (sock.Protocol?.StartsWith("TCP", StringComparison.OrdinalIgnoreCase) != true) continue;

                string? processPath = null;
                // Paths are looked up only when some rule filters by process and the PID is
                // positive. A failed lookup is cached as null, so each PID is queried at most once
                // per snapshot.
                if (processPaths is not null && sock.ProcessId > 0 &&
                    !processPaths.TryGetValue(sock.ProcessId, out processPath))
                {
                    processPath = ProcessMetadataEnricher.TryGetProcessPath(sock.ProcessId);
                    processPaths[sock.ProcessId] = processPath;
                }
                tcpSockets.Add(new TcpSocketInfo(sock, processPath));
            }

            ProcessSocketSnapshot(tcpSockets);
        }

        // ---------------------------------------------------------
        // БАН & УВЕДОМЛЕНИЯ
        // ---------------------------------------------------------

        /// <summary>
        /// Блокирует атакующий IP через firewall, записывает активный бан, сохраняет файл банов и отправляет уведомления во фронтенд.
        /// </summary>
        private bool TriggerBan(string ip, PortDefenderRuleConfig rule, int attackRate, string processName)
        {
            try
            {
                PortDefenderConfigDto configSnapshot;
                DateTime nowUtc;
                int repeatCount;
                (int RepeatCount, DateTime LastBanUtc) repeatSnapshot;
                int effectiveMinutes;
                DateTime? expiresUtc;

                lock (_sync)
                {
                    configSnapshot = _config;
                }

                // Пропускаем частные сети, если им доверяют.
                if (configSnapshot.TrustPrivateNetworks && ProcessNetworkSocket.CheckIsPrivateAddress(ip))
                {
                    _logger.LogDebug("PortDefender: Бан IP {Ip} пропущен (частная сеть, TrustPrivateNetworks=true).", ip);
                    return false;
                }

                // Глобальный белый список.
                if (IsIpWhitelisted(ip, configSnapshot.WhitelistIps))
                {
                    _logger.LogDebug("PortDefender: Бан IP {Ip} пропущен (глобальный WhitelistIps).", ip);
                    return false;
                }

                // Белый список правила.
                if (IsIpWhitelisted(ip, rule.WhitelistIps))
                {
                    _logger.LogDebug("PortDefender: Бан IP {Ip} пропущен (whitelist правила, порт {Port}).", ip, rule.LocalPort);
                    return false;
                }

                nowUtc = DateTime.UtcNow;

                // Обновление истории рецидивов.
                repeatCount = 1;
                if (_repeatHistory.TryGetValue(ip, out repeatSnapshot))
                {
                    // Рецидив засчитывается, только если предыдущий бан был не более 24 часов назад.
                    var elapsed = nowUtc - repeatSnapshot.LastBanUtc;
                    if (elapsed.TotalHours <= 24)
                    {
                        // The count grows only for bans within 24 hours of the previous one. For
                        // example, a previous x2 ban 3 hours ago gives x3, while one 25 hours ago
                        // starts again at x1. The int.MaxValue check stops overflow, and Math.Max
                        // lifts zero or negative stored counts to at least 1.
                        repeatCount = repeatSnapshot.RepeatCount < int.MaxValue ? Math.Max(1, repeatSnapshot.RepeatCount + 1) : int.MaxValue;
                    }
                }

                // Расчёт длительности с учётом AutoEscalate.
                effectiveMinutes = CalculateEscalatedDuration(rule.BanDurationMinutes, repeatCount, rule.AutoEscalate);

                // Дата истечения бана (null — бессрочно).
                expiresUtc = effectiveMinutes > 0 ? nowUtc.AddMinutes(effectiveMinutes) : null;

                var unitText = rule.WindowUnit switch
                {
                    Shared.Models.Firewall.TimeWindowUnit.Seconds => "сек",
                    Shared.Models.Firewall.TimeWindowUnit.Minutes => "мин",
                    Shared.Models.Firewall.TimeWindowUnit.Hours => "час",
                    _ => "окно",
                };

                var triggerReason = $"PortDefender: флуд на порт {rule.LocalPort} ({attackRate} подкл./{unitText}, порог {rule.ThresholdCount}), рецидив: x{repeatCount}";

                // A duration of 0 is passed through as a permanent block.
                var blockRequest = new BlockIpRequest
                {
                    Ip = ip,
                    Direction = FirewallDirection.Inbound,
                    Aggregated = true,
                    BanDurationMinutes = effectiveMinutes,
                    Reason = triggerReason,
                };

                var result = _firewall.BlockIp(blockRequest);

                if (!result.Success)
                {
                    _logger.LogWarning("PortDefender: IP {Ip} не заблокирован: {Message}", ip, result.Message);
                    return false;
                }

                // History is written only after the firewall accepted the block, so failed
                // attempts never raise the escalation level.
                _repeatHistory[ip] = (repeatCount, nowUtc);

                _logger.LogWarning("PortDefender: Атака с IP {Ip} заблокирована на {Minutes}м (рецидив: {Repeat}). Результат FW: {Result}", ip, effectiveMinutes, repeatCount, result.Message);

                var ban = new ActiveBanDto
                {
                    Ip = ip,
                    TargetPort = rule.LocalPort,
                    TargetProcess = processName,
                    BanStartedUtc = nowUtc,
                    ExpiresAtUtc = expiresUtc,
                    AttackRate = attackRate,
                    Reason = triggerReason,
                    RepeatCount = repeatCount,
                    RuleName = result.RuleName,
                };

                // Replaces any earlier entry for the same address (case-insensitive), so each IP
                // has at most one active ban.
                _activeBans[ip] = ban;
                SaveActiveBansToFile();

                // Сбрасываем счётчики окна для забаненного IP.
                _windowTracker.ResetRulesForIp(ip);

                // Уведомления во фронтенд: событие бана и текстовое оповещение.
                try
                {
                    // A notification failure is only logged. The block, the saved ban and the true
                    // result stand.
                    _notifications.Enqueue(new PipeMessage
                    {
                        Type = "PortDefenderAttackBlocked",
                        Payload = JsonSerializer.Serialize(ban, JsonOptions),
                        Timestamp = nowUtc,
                    });

                    var minutesText = effectiveMinutes > 0 ? $"{effectiveMinutes} мин" : "навсегда";
                    _notifications.Enqueue(new PipeMessage
                    {
                        Type = "ActionNotice",
                        Payload = JsonSerializer.Serialize(new ActionNoticePayload(ip, $"Port Defender: заблокирован {ip} (порт {rule.LocalPort}, {attackRate} подкл./{unitText}, бан на {minutesText})"), JsonOptions),
                        Timestamp = nowUtc,
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "PortDefender: Не удалось отправить уведомление о бане {Ip}", ip);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PortDefender: Ошибка при обработке бана для IP {Ip}", ip);
                return false;
            }
        }

        /// <summary>
        /// Расчет адаптивной эскалации длительности бана по графу рецидивизма атакующего ("Adaptive Penalty Escalation").
        /// Первая атака (1): Базовое время.
        /// Рецидив x2: Минимум 30 минут.
        /// Рецидив x3: Минимум 1 час.
        /// Рецидив x4: Минимум 24 часа.
        /// Рецидив x5 и выше: бессрочный бан (0 минут).
        /// Бесконечный бан (0 минут): сохраняется бесконечным навсегда.
        /// </summary>
        public static int CalculateEscalatedDuration(int baseDurationMinutes, int repeatCount, bool autoEscalate)
        {
            // A base of zero (permanent) or less, or escalation turned off, returns the base
            // unchanged, so a permanent ban stays permanent.
            if (!autoEscalate || baseDurationMinutes <= 0) return baseDurationMinutes;
            // With a 15-minute base: x2 gives max(30, 30) = 30, x3 gives max(60, 60) = 60, x4
            // gives max(120, 1440) = 1440, and x5 or higher gives 0, which means permanent. With a
            // 100-minute base, x2 gives 200 and x3 gives 400.
            return repeatCount switch
            {
                <= 1 => baseDurationMinutes,
                2 => Math.Max(baseDurationMinutes * 2, 30),
                3 => Math.Max(baseDurationMinutes * 4, 60),
                4 => Math.Max(baseDurationMinutes * 8, 1440),
                _ => 0,
            };
        }

        /// <summary>
        /// Возвращает длительность окна для единицы времени правила.
        /// </summary>
        private static TimeSpan GetTimeSpanForUnit(Shared.Models.Firewall.TimeWindowUnit unit) => unit switch
        {
            Shared.Models.Firewall.TimeWindowUnit.Seconds => TimeSpan.FromSeconds(1),
            Shared.Models.Firewall.TimeWindowUnit.Minutes => TimeSpan.FromMinutes(1),
            Shared.Models.Firewall.TimeWindowUnit.Hours => TimeSpan.FromHours(1),
            _ => TimeSpan.FromMinutes(1),
        };

        // ---------------------------------------------------------
        // Вспомогательные методы
        // ---------------------------------------------------------

        /// <summary>
        /// Проверяет, является ли состояние соединения входящим (status ESTABLISHED) или запрос на подключение (SYN_RCVD/SYN_RECEIVED).
        /// </summary>
        private static bool IsIncomingTcpState(string? state)
        {
            if (string.IsNullOrEmpty(state)) return false;
            return state.Equals("ESTABLISHED", StringComparison.OrdinalIgnoreCase) ||
                   state.Equals("SYN_RCVD", StringComparison.OrdinalIgnoreCase) ||
                   state.Equals("SYN_RECEIVED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет соответствие процесса указанному в правиле фильтру (путь или имя файла).
        /// </summary>
        private static bool MatchesProcess(string targetRulePath, string? procName, string? procPath)
        {
            // An empty filter matches any process.
            if (string.IsNullOrWhiteSpace(targetRulePath)) return true;

            var normalizedRule = targetRulePath.Trim();

            // При полном пути: сравниваем с полным путём процесса.
            if (Path.IsPathRooted(normalizedRule))
            {
                return !string.IsNullOrWhiteSpace(procPath) && string.Equals(normalizedRule, procPath, StringComparison.OrdinalIgnoreCase);
            }

            // При имени файла: сравниваем с путём процесса, а также с именем процесса.
            if (!string.IsNullOrEmpty(procPath) && string.Equals(procPath, normalizedRule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A relative rule also matches by file name: "bin\sshd.exe" and "sshd.exe" both match
            // a process named sshd.exe.
            if (!string.IsNullOrEmpty(procName))
            {
                var ruleFileName = Path.GetFileName(normalizedRule);
                if (string.Equals(procName, ruleFileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(procName, normalizedRule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Проверяет, находится ли IP-адрес (или его подсеть) в списке разрешённых адресов.
        /// </summary>
        public static bool IsIpWhitelisted(string ip, IEnumerable<string>? whitelist)
        {
            if (whitelist is null) return false;

            foreach (var item in whitelist)
            {
                if (string.IsNullOrWhiteSpace(item)) continue;

                var refStr = item.Trim();

                // Точное совпадение IP.
                if (string.Equals(refStr, ip, StringComparison.OrdinalIgnoreCase)) return true;

                // Проверка CIDR формата ("192.168.1.1/24").
                if (refStr.Contains('/') && IPAddress.TryParse(ip, out var remoteAddr))
                {
                    if (IsInSubnet(remoteAddr, refStr)) return true;
                }

                // Проверка маски с подстановочным знаком ("192.168.1.*").
                if (refStr.EndsWith('*'))
                {
                    var prefix = refStr[..^1]; // Убираем "*" в конце
                    if (ip.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Проверяет бинарно, попадает ли IP-адрес в заданную подсеть (CIDR).
        /// </summary>
        private static bool IsInSubnet(IPAddress address, string cidr)
        {
            var parts = cidr.Split('/');
            if (parts.Length != 2) return false;
            if (!IPAddress.TryParse(parts[0], out var baseAddress)) return false;
            if (!int.TryParse(parts[1], out int prefixLength)) return false;

            var addrBytes = address.GetAddressBytes();
            var baseBytes = baseAddress.GetAddressBytes();

            // An IPv4 address (4 bytes) never matches an IPv6 range (16 bytes), or the other way
            // round.
            if (addrBytes.Length != baseBytes.Length) return false;

            var maxLength = addrBytes.Length * 8;
            // The prefix may be 0 to 32 for IPv4 or 0 to 128 for IPv6, and /0 covers every address
            // of that family.
            if (prefixLength < 0 || prefixLength > maxLength) return false;

            var bytesCount = prefixLength / 8;
            var remainingBits = prefixLength % 8;

            // Сравнение полных байтов
            for (var i = 0; i < bytesCount; i++)
            {
                if (addrBytes[i] != baseBytes[i]) return false;
            }

            // Сравнение оставшихся бит в следующем байте
            if (remainingBits > 0 && bytesCount < addrBytes.Length)
            {
                // byteMask: remainingBits=1 → 0x80, 2 → 0xC0, 3 → 0xE0, ..., 7 → 0xFE.
                var mask = (byte)(0xFF << (8 - remainingBits));
                if ((addrBytes[bytesCount] & mask) != (baseBytes[bytesCount] & mask)) return false;
            }

            return true;
        }

        // ---------------------------------------------------------
        // Конфигурация и Файлы банов
        // ---------------------------------------------------------

        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var loadedConfig = JsonSerializer.Deserialize<PortDefenderConfigDto>(json, JsonOptions);
                    if (loadedConfig is not null)
                    {
                        NormalizeAndSynchronizeRules(loadedConfig);
                        _config = loadedConfig;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PortDefender: Ошибка при чтении {Path}", _configFilePath);
            }

            // Начальная конфигурация по умолчанию.
            var cfg = new PortDefenderConfigDto
            {
                IsGloballyEnabled = true,
                DefaultBanDurationMinutes = 15,
                ProtectedPorts = [3389],
                Rules = [],
            };
            NormalizeAndSynchronizeRules(cfg);
            _config = cfg;
        }

        private static void NormalizeAndSynchronizeRules(PortDefenderConfigDto config)
        {
            if (config is null) return;
            config.ProtectedPorts ??= [];
            config.Rules ??= [];

            // Валидация и нормализация правил (защита от ручных опечаток или очень больших чисел)
            config.Rules.RemoveAll(rule => rule is null || rule.LocalPort < 1 || rule.LocalPort > 65535);

            foreach (var rule in config.Rules)
            {
                // The threshold is at least 1, so a rule can never trigger on zero connections.
                rule.ThresholdCount = Math.Clamp(rule.ThresholdCount, 1, 1000000);
                // 525600 minutes is 365 days. Even x8 escalation (4,204,800) stays well inside
                // int.
                rule.BanDurationMinutes = Math.Clamp(rule.BanDurationMinutes, 0, 525600); // Допускаем 0 (бесконечный бан)
                // Unknown units fall back to minutes, the same default GetTimeSpanForUnit uses.
                if (!Enum.IsDefined(rule.WindowUnit)) rule.WindowUnit = Shared.Models.Firewall.TimeWindowUnit.Minutes;
                rule.WhitelistIps ??= [];
            }

            // Синхронизация ProtectedPorts с портами правил (порты правил добавляются в ProtectedPorts).
            var protectedPortsDistinct = config.ProtectedPorts
                .Where(p => p is >= 1 and <= 65535)
                .Distinct()
                .OrderBy(p => p)
                .ToList();

            // Ports of valid rules are merged into ProtectedPorts, so any port with a rule is
            // listed as protected.
            var rulePorts = config.Rules
                .Where(r => r.LocalPort is >= 1 and <= 65535)
                .Select(r => r.LocalPort)
                .ToHashSet();

            foreach (var rulePort in rulePorts)
            {
                if (!protectedPortsDistinct.Contains(rulePort))
                {
                    protectedPortsDistinct.Add(rulePort);
                }
            }

            protectedPortsDistinct.Sort();
            config.ProtectedPorts = protectedPortsDistinct;

            // И наоборот: для каждого защищаемого порта должно быть правило.
            var rulesPortsSet = config.Rules
                .Where(r => r.LocalPort is >= 1 and <= 65535)
                .Select(r => r.LocalPort)
                .ToHashSet();

            // Every protected port gets a rule built from the global values. A MaxAttempts or
            // BanDurationMinutes of 0 or less falls back to 10 attempts and 15 minutes, so a zero
            // global value never means a permanent ban here.
            foreach (var port in config.ProtectedPorts)
            {
                if (!rulesPortsSet.Contains(port))
                {
                    // Добавляем стандартное правило для этого порта, чтобы гарантировать работоспособность защиты без манипуляций в UI.
                    config.Rules.Add(new PortDefenderRuleConfig
                    {
                        LocalPort = port,
                        ProcessPath = null,
                        IsEnabled = true,
                        ThresholdCount = config.MaxAttempts > 0 ? config.MaxAttempts : 10,
                        WindowUnit = config.WindowUnit,
                        BanDurationMinutes = config.BanDurationMinutes > 0 ? config.BanDurationMinutes : 15,
                        AutoEscalate = config.AutoEscalate,
                        WhitelistIps = config.WhitelistIps is not null ? [.. config.WhitelistIps] : [],
                    });
                }
            }

            // Создаем HashSet защищаемых портов
            var protectedSet = new HashSet<int>(config.ProtectedPorts);

            // Убираем правила без фильтра процесса, чей порт не входит в ProtectedPorts.
            config.Rules.RemoveAll(r => r.LocalPort > 0 && string.IsNullOrWhiteSpace(r.ProcessPath) && !protectedSet.Contains(r.LocalPort));
        }

        // ---------------------------------------------------------
        // Эффективные правила и индекс по портам
        // ---------------------------------------------------------

        /// <summary>
        /// Собирает эффективные <see cref="PortDefenderRuleConfig"/> конфигурации в один плоский список: включённые правила из <see cref="PortDefenderConfigDto.Rules"/>, а для портов из <see cref="PortDefenderConfigDto.ProtectedPorts"/> без собственного правила — правило с глобальными параметрами.
        /// </summary>
        private static List<PortDefenderRuleConfig> GetEffectiveRules(PortDefenderConfigDto cfg)
        {
            var rules = new List<PortDefenderRuleConfig>();

            if (cfg.Rules is not null)
            {
                // Only enabled rules take part.
                rules.AddRange(cfg.Rules.Where(static r => r.IsEnabled));
            }

            // Порты, для которых уже есть правила, не дублируются.
            if (cfg.ProtectedPorts is not null && cfg.ProtectedPorts.Count > 0)
            {
                // Disabled rules still occupy their port here. A protected port whose only rule is
                // disabled gets no fallback rule and is not watched.
                var taken = (cfg.Rules ?? []).Select(static r => r.LocalPort).ToHashSet();
                foreach (var port in cfg.ProtectedPorts)
                {
                    if (port is >= 1 and <= 65535 && !taken.Contains(port))
                    {
                        rules.Add(new PortDefenderRuleConfig
                        {
                            LocalPort = port,
                            IsEnabled = true,
                            ThresholdCount = cfg.MaxAttempts > 0 ? cfg.MaxAttempts : 10,
                            WindowUnit = cfg.WindowUnit,
                            BanDurationMinutes = cfg.BanDurationMinutes > 0 ? cfg.BanDurationMinutes : 15,
                            AutoEscalate = cfg.AutoEscalate,
                            WhitelistIps = cfg.WhitelistIps is not null ? [.. cfg.WhitelistIps] : [],
                        });
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// Перестраивает <c>_rulesByPort</c> из эффективных правил и определяет, нужны ли пути процессов (<c>_needsProcessPaths</c>).
        /// </summary>
        private void RebuildRuleIndex()
        {
            // Rule ids are positions in the effective list, so they change whenever the index is
            // rebuilt. This is why SaveConfig clears the window tracker, whose keys embed these
            // ids.
            _rulesByPort = GetEffectiveRules(_config)
                .Select((rule, id) => (RuleId: id, Rule: rule))
                .GroupBy(t => t.Rule.LocalPort)
                .ToDictionary(g => g.Key, g => g.ToArray());

            // True only when some effective rule has a process filter, and otherwise path lookups
            // are skipped.
            _needsProcessPaths = _rulesByPort.Values.Any(static rules =>
                rules.Any(static t => !string.IsNullOrWhiteSpace(t.Rule.ProcessPath)));
        }

        private void SaveConfigToFile(PortDefenderConfigDto snapshot)
        {
            try
            {
                var json = JsonSerializer.Serialize(snapshot, JsonOptions);

                WriteAtomic(_configFilePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PortDefender: Ошибка при сохранении конфигурации в {Path}", _configFilePath);
                throw;
            }
        }

        private void LoadActiveBans()
        {
            try
            {
                if (!File.Exists(_bansFilePath)) return;

                var json = File.ReadAllText(_bansFilePath);
                var list = JsonSerializer.Deserialize<List<ActiveBanDto>>(json, JsonOptions);
                if (list is null) return;

                var now = DateTime.UtcNow;
                var pruned = false;

                foreach (var ban in list)
                {
                    if (ban is null || string.IsNullOrWhiteSpace(ban.Ip)) continue;

                    if (ban.ExpiresAtUtc.HasValue && ban.ExpiresAtUtc.Value <= now)
                    {
                        try
                        {
                            // Startup cleanup removes both directions, as a normal unban does.
                            var result = _firewall.UnblockIp(new UnblockIpRequest
                            {
                                Ip = ban.Ip,
                                Direction = FirewallDirection.Both
                            });
                            _logger.LogInformation("PortDefender: Просроченный бан IP {Ip} (истёк {ExpiresUtc:u}) удалён из firewall при старте. Результат: {Result}", ban.Ip, ban.ExpiresAtUtc, result.Success ? "Успешно" : result.Message);
                            if (result.Success)
                            {
                                pruned = true;
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "PortDefender: Не удалось удалить просроченный бан IP {Ip} из firewall при старте", ban.Ip);
                        }
                    }

                    // Bans whose expired firewall rule could not be removed stay in the active
                    // set. Their past ExpiresAtUtc lets ProcessExpiredBans retry them later.
                    _activeBans[ban.Ip] = ban;
                    // Восстановление истории рецидивов.
                    _repeatHistory[ban.Ip] = (ban.RepeatCount, ban.BanStartedUtc);
                }

                // Обновляем JSON файл, если какие-то баны были просрочены или удалены из firewall.
                if (pruned)
                {
                    SaveActiveBansToFile();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PortDefender: Ошибка при загрузке активных банов из {Path}", _bansFilePath);
            }
        }

        private void SaveActiveBansToFile()
        {
            try
            {
                var list = _activeBans.Values.ToList();
                var json = JsonSerializer.Serialize(list, JsonOptions);

                // Атомарная запись, как и в @"SaveConfigToFile".
                WriteAtomic(_bansFilePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PortDefender: Ошибка при сохранении банов в {Path}", _bansFilePath);
            }
        }

        /// <summary>
        /// Записывает файл атомарно: содержимое пишется во временный файл в <b>той же директории</b>, затем файл переименовывается с перезаписью. При сбое на диске остаётся либо старый, либо новый файл целиком.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // A unique name and CreateNew keep two writers from sharing a temp file. Keeping it
            // beside the target makes the move a rename on the same volume.
            var tempFile = path + '.' + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(content);
                    writer.Flush();
                    // Data reaches the disk before the rename, so the file is never replaced by
                    // one whose content is still only in cache.
                    stream.Flush(flushToDisk: true);
                }
                // If the move fails, the finally block removes the temp file and the old file
                // stays intact.
                File.Move(tempFile, path, overwrite: true);
            }
            finally
            {
                // После успешного переименования временного файла уже нет; при ошибке удаляем его.
                if (File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "PortDefender: не удалось удалить временный файл {Path}", tempFile); }
                }
            }
        }

        /// <summary>
        /// Освобождает ресурсы сервиса. Безопасно для повторного вызова.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                // A second Dispose returns here without stopping the loop twice.
                if (_disposed) return;
                _disposed = true;
            }

            // Остановка цикла — вне _sync, чтобы не ждать его завершения под блокировкой.
            StopLoop();
            // Disposed only after the loop has stopped, because the loop waits on this gate.
            _wake.Dispose();
        }
    }
}
