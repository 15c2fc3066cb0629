using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.Shared.Models.BootTime;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.UI.Services;

public class PipeClient : IDisposable
{
    private const int MaxFrameCharacters = 8 * 1024 * 1024;

    private readonly ConcurrentDictionary<string, long> _lastResponseFailureLogs =
        new(StringComparer.Ordinal);
    private readonly string _pipeName = "StartupMonitor";
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private BoundedLineReader? _responseFrames;
    private bool _disposed;
    private StreamWriter? _writer;
    private NamedPipeClientStream? _eventPipe;
    private StreamReader? _eventReader;
    private CancellationTokenSource? _eventCts;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(70);

    private static Task<T?> DeserializeInBackgroundAsync<T>(string json, JsonSerializerOptions? options)
        => Task.Run(() => JsonSerializer.Deserialize<T>(json, options));

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<List<PipeMessage>>? EventsReceived;
    public event EventHandler<SystemPerformanceSnapshot>? ProcessSnapshotReceived;
    public event EventHandler<UpdateProgressInfo>? UpdateProgressReceived;

    public bool IsConnected => _pipe?.IsConnected ?? false;

    public async Task ConnectAsync()
    {
        if (_disposed)
        {
            return;
        }

        await _sendLock.WaitAsync();
        bool connected = false;
        try
        {
            if (_disposed)
            {
                return;
            }

            _pipe?.Dispose();
            _pipe = new NamedPipeClientStream(
                ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Impersonation);

            await _pipe.ConnectAsync(3000);
            _reader = new StreamReader(_pipe);
            _responseFrames = new BoundedLineReader(_reader, MaxFrameCharacters);
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
            connected = true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                    or UnauthorizedAccessException or ObjectDisposedException)
        {
            // Служба ещё не запущена или вышла — не показываем технический диалог пользователю,
            // но пишем диагностическое сообщение в лог.
            App.Log($"PipeClient: подключение не установлено ({ex.GetType().Name}): {ex.Message}");
            _pipe?.Dispose();
            _pipe = null;
            _reader = null;
            _writer = null;
            _responseFrames = null;
        }
        finally
        {
            _sendLock.Release();
        }

        if (connected)
        {
            Connected?.Invoke(this, EventArgs.Empty);
            StartEventPipe();
        }
        else
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void StartEventPipe()
    {
        _eventCts?.Cancel();
        _eventCts?.Dispose();
        _eventPipe?.Dispose();

        _eventCts = new CancellationTokenSource();
        _ = ConnectAndReadEventsAsync(_eventCts);
    }

    private async Task ConnectAndReadEventsAsync(CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                _eventPipe?.Dispose();
                _eventPipe = new NamedPipeClientStream(".", "StartupMonitorEvents", PipeDirection.In, PipeOptions.Asynchronous);
                await _eventPipe.ConnectAsync(3000, cts.Token);

                _eventReader = new StreamReader(_eventPipe);
                var eventFrames = new BoundedLineReader(_eventReader, MaxFrameCharacters);
                while (!cts.IsCancellationRequested && _eventPipe.IsConnected)
                {
                    var line = await eventFrames.ReadLineAsync(cts.Token);

                    if (line == null) break;

                    List<PipeMessage>? messages = null;
                    try
                    {
                        messages = await DeserializeInBackgroundAsync<List<PipeMessage>>(line, JsonOptions);
                    }
                    catch (Exception ex) when (ex is JsonException or NotSupportedException)
                    {
                        LogResponseFailure(ex, "Events.Batch");
                        continue;
                    }

                    if (messages != null && messages.Count > 0)
                    {
                        EventsReceived?.Invoke(this, messages);
                        foreach (var msg in messages)
                        {
                            if (msg.Type == "ProcessesSnapshot" && !string.IsNullOrEmpty(msg.Payload))
                            {
                                try
                                {
                                    SystemPerformanceSnapshot? snapshot =
                                        await DeserializeInBackgroundAsync<SystemPerformanceSnapshot>(msg.Payload, JsonOptions);
                                    if (snapshot is not null)
                                    {
                                        ProcessSnapshotReceived?.Invoke(this, snapshot);
                                    }
                                }
                                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                                {
                                    LogResponseFailure(ex, "Events.ProcessSnapshot");
                                }
                            }
                            else if (msg.Type == "DownloadUpdateProgress" && !string.IsNullOrEmpty(msg.Payload))
                            {
                                try
                                {
                                    var progress = JsonSerializer.Deserialize<UpdateProgressInfo>(msg.Payload, JsonOptions);
                                    if (progress is not null)
                                    {
                                        UpdateProgressReceived?.Invoke(this, progress);
                                    }
                                }
                                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                                {
                                    LogResponseFailure(ex, "Events.UpdateProgress");
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Типичная причина — обрыв при закрытии приложения на стороне службы: безопасно переподключаемся.
                App.Log($"PipeClient: событийный канал прерван: {ex.Message}");
            }

            try
            {
                await Task.Delay(2000, cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task<PipeMessage?> SendAsync(PipeMessage request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Type);
        if (_disposed)
        {
            return null;
        }

        using var operationScope = ExecutionProfiler.Measure($"UI.Pipe.Send.{request.Type}");
        using var linkedSendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedSendCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await _sendLock.WaitAsync(linkedSendCts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return null;
        }

        NamedPipeClientStream? transport = null;
        bool writeStarted = false;
        try
        {
            transport = _pipe;
            var reader = _reader;
            var writer = _writer;
            if (_disposed || writer is null || reader is null || transport?.IsConnected != true)
            {
                return null;
            }

            ct.ThrowIfCancellationRequested();
            var json = JsonSerializer.Serialize(request, JsonOptions);
            if (json.Length > MaxFrameCharacters)
            {
                throw new InvalidDataException("IPC: исходящий запрос превышает допустимый размер кадра.");
            }

            using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sendCts.CancelAfter(TimeSpan.FromSeconds(10));
            writeStarted = true;
            await writer.WriteLineAsync(json.AsMemory(), sendCts.Token);
            await writer.FlushAsync(sendCts.Token);

            using var responseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            responseCts.CancelAfter(ResponseTimeout);
            var responseFrames = _responseFrames;
            responseFrames ??= _responseFrames = new BoundedLineReader(reader, MaxFrameCharacters);
            var responseJson = await responseFrames.ReadLineAsync(responseCts.Token);
            if (responseJson is null)
            {
                DropConnection(transport);
                return null;
            }

            PipeMessage? response = JsonSerializer.Deserialize<PipeMessage>(responseJson, JsonOptions);
            if (response is null || string.IsNullOrWhiteSpace(response.Type))
            {
                throw new JsonException("IPC: ответ не содержит обязательного типа сообщения.");
            }
            return response;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException
                                    or JsonException or OperationCanceledException)
        {
            if (ex is not OperationCanceledException)
            {
                App.Log($"PipeClient: обмен {request.Type} прерван ({ex.GetType().Name}): {ex.Message}");
            }
            // Таймаут обмена — признак зависшего соединения: переподключаемся, чтобы не оставлять поток
            // и записи подписки вечно заблокированными при недоступной службе.
            if (writeStarted || ex is not OperationCanceledException)
            {
                DropConnection(transport);
            }
            return null;
        }
        finally
        {
            try
            {
                _sendLock.Release();
            }
            catch (ObjectDisposedException ex)
            {
                App.Log($"PipeClient: завершение обмена после Dispose: {ex.Message}");
            }
        }
    }

    // Сбрасывает разорванное соединение (только если оно всё ещё актуально) и сообщает о потере связи.
    private void DropConnection(NamedPipeClientStream? transport)
    {
        if (transport is null || !ReferenceEquals(transport, _pipe))
        {
            return;
        }

        _pipe = null;
        _reader = null;
        _writer = null;
        _responseFrames = null;
        transport.Dispose();

        if (!_disposed)
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task<List<NetworkTrafficHistoryPoint>> GetNetworkTrafficHistoryAsync(
        DateTime fromUtc,
        DateTime toUtc,
        int bucketCount = 60,
        CancellationToken ct = default)
    {
        var request = new NetworkTrafficHistoryRequest(fromUtc, toUtc, bucketCount);
        var response = await SendAsync(new PipeMessage
        {
            Type = "GetNetworkTrafficHistory",
            Payload = JsonSerializer.Serialize(request, JsonOptions)
        }, ct);

        if (response?.Type != "GetNetworkTrafficHistoryResponse" || string.IsNullOrWhiteSpace(response.Payload))
        {
            return new List<NetworkTrafficHistoryPoint>();
        }

        try
        {
            return await DeserializeInBackgroundAsync<List<NetworkTrafficHistoryPoint>>(response.Payload, JsonOptions)
                ?? new List<NetworkTrafficHistoryPoint>();
        }
        catch (JsonException ex)
        {
            App.Log($"PipeClient: повреждена история сетевых измерений: {ex.Message}");
            return new List<NetworkTrafficHistoryPoint>();
        }
    }

    public async Task<List<StartupEntry>> GetAllEntriesAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetAllEntries" });
        if (response?.Type == "GetAllEntriesResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return await DeserializeInBackgroundAsync<List<StartupEntry>>(response.Payload, JsonOptions) ?? new List<StartupEntry>();
        }
        return new List<StartupEntry>();
    }

    public async Task<(bool IsModified, long NewRevision, List<StartupEntry>? Entries)> GetEntriesDeltaAsync(long currentRevision)
    {
        try
        {
            var response = await SendAsync(new PipeMessage
            {
                Type = "GetEntriesDelta",
                Payload = JsonSerializer.Serialize(new EntriesRevisionRequest(currentRevision), JsonOptions)
            });

            if (response is null)
            {
                // Резервный полный кадр сохраняет свежие записи при обрыве или перезапуске службы.
                return await FallbackFullEntriesAsync(currentRevision);
            }

            if (response.Type == "NotModified")
            {
                return (false, currentRevision, null);
            }

            if (response.Type == "GetEntriesDeltaResponse" && !string.IsNullOrEmpty(response.Payload))
            {
                try
                {
                    var delta = await DeserializeInBackgroundAsync<EntriesDeltaResponse>(response.Payload, JsonOptions);
                    if (delta is not null && delta.IsModified)
                    {
                        return (true, delta.NewRevision, delta.Entries);
                    }
                    else if (delta is not null && !delta.IsModified)
                    {
                        return (false, delta.NewRevision, null);
                    }
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }
                return await FallbackFullEntriesAsync(currentRevision);
            }

            // Старая служба без GetEntriesDelta вернула Unknown — резервный полный кадр.
            return await FallbackFullEntriesAsync(currentRevision);
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return await FallbackFullEntriesAsync(currentRevision);
        }
    }

    private async Task<(bool IsModified, long NewRevision, List<StartupEntry>? Entries)> FallbackFullEntriesAsync(long currentRevision)
    {
        try
        {
            var allEntries = await GetAllEntriesAsync();
            // Ревизию не меняем — следующий дельта-запрос попробует восстановить канал без полного обновления.
            return (true, currentRevision, allEntries);
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return (false, currentRevision, null);
        }
    }

    public async Task<List<BlacklistRule>> GetBlacklistAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetBlacklist" });
        if (response?.Type == "GetBlacklistResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return JsonSerializer.Deserialize<List<BlacklistRule>>(response.Payload, JsonOptions) ?? new List<BlacklistRule>();
        }
        return new List<BlacklistRule>();
    }

    public async Task DisableEntryAsync(string entryId)
    {
        await SendAsync(new PipeMessage
        {
            Type = "DisableEntry",
            Payload = JsonSerializer.Serialize(entryId, JsonOptions)
        });
    }

    public async Task EnableEntryAsync(string entryId)
    {
        await SendAsync(new PipeMessage
        {
            Type = "EnableEntry",
            Payload = JsonSerializer.Serialize(entryId, JsonOptions)
        });
    }

    public async Task AddToBlacklistAsync(BlacklistRule rule)
    {
        await SendAsync(new PipeMessage
        {
            Type = "AddToBlacklist",
            Payload = JsonSerializer.Serialize(rule, JsonOptions)
        });
    }

    public async Task RemoveFromBlacklistAsync(string ruleId)
    {
        await SendAsync(new PipeMessage
        {
            Type = "RemoveFromBlacklist",
            Payload = JsonSerializer.Serialize(ruleId, JsonOptions)
        });
    }

    public async Task<string?> GetStatusAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetStatus" });
        if (response?.Type == "StatusResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return response.Payload;
        }
        return null;
    }

    public async Task<bool> RemoveFromSystemAsync(string entryId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "RemoveFromSystem",
            Payload = JsonSerializer.Serialize(entryId, JsonOptions)
        });
        return response?.Type == "Success";
    }

    public async Task<List<RemovedEntry>> GetRemovedEntriesAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetRemovedEntries" });
        if (response?.Type == "GetRemovedEntriesResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return JsonSerializer.Deserialize<List<RemovedEntry>>(response.Payload, JsonOptions) ?? new List<RemovedEntry>();
        }
        return new List<RemovedEntry>();
    }

    public async Task<List<HistoryEntry>> GetHistoryAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetHistory" });
        if (response?.Type == "GetHistoryResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return JsonSerializer.Deserialize<List<HistoryEntry>>(response.Payload, JsonOptions) ?? new List<HistoryEntry>();
        }
        return new List<HistoryEntry>();
    }

    public async Task<Dictionary<string, StartupRating>> GetRatingsAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetRatings" });
        if (response?.Type == "GetRatingsResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            return JsonSerializer.Deserialize<Dictionary<string, StartupRating>>(response.Payload, JsonOptions)
                   ?? new Dictionary<string, StartupRating>();
        }
        return new Dictionary<string, StartupRating>();
    }

    public async Task CleanStaleAsync()
    {
        await SendAsync(new PipeMessage { Type = "CleanStale" });
    }

    public async Task<AiConfigPayload?> GetAiConfigAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetAiConfig" });
        if (response?.Type == "GetAiConfigResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<AiConfigPayload>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    public async Task SetAiConfigAsync(string? apiKey, string? apiUrl = null, string? model = null)
    {
        var payload = JsonSerializer.Serialize(new AiConfigPayload(apiKey, apiUrl, model), JsonOptions);
        await SendAsync(new PipeMessage { Type = "SetAiConfig", Payload = payload });
    }

    public async Task<(bool Success, string? Message)> TestAiConnectionAsync(string? apiKey, string? apiUrl = null, string? model = null)
    {
        var payload = JsonSerializer.Serialize(new AiConfigPayload(apiKey, apiUrl, model), JsonOptions);
        var response = await SendAsync(new PipeMessage { Type = "TestAiConnection", Payload = payload });
        if (response?.Type == "TestAiConnectionResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<TestAiResultPayload>(response.Payload, JsonOptions);
                if (result is not null)
                    return (result.Success, result.Message);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return (false, LocalizationService.Instance["PipeAiTestNoResult"]);
    }

    public async Task SetRemoteNotificationConfigAsync(
        bool telegramEnabled,
        string? telegramBotToken,
        string? telegramChatId,
        bool discordWebhookEnabled,
        string? discordWebhookUrl,
        bool notifyOnNewEntry,
        bool notifyOnThreat,
        bool notifyOnBlocked)
    {
        var payload = JsonSerializer.Serialize(new RemoteNotificationConfigPayload(
            telegramEnabled, telegramBotToken, telegramChatId,
            discordWebhookEnabled, discordWebhookUrl,
            notifyOnNewEntry, notifyOnThreat, notifyOnBlocked), JsonOptions);
        await SendAsync(new PipeMessage { Type = "SetRemoteNotificationConfig", Payload = payload });
    }

    public async Task<(bool Success, string? Message)> TestRemoteNotificationAsync(string channel)
    {
        var payload = JsonSerializer.Serialize(new TestRemoteNotificationPayload(channel), JsonOptions);
        var response = await SendAsync(new PipeMessage { Type = "TestRemoteNotification", Payload = payload });
        if (response?.Type == "TestRemoteNotificationResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<TestRemoteNotificationResultPayload>(response.Payload, JsonOptions);
                if (result is not null)
                    return (result.Success, result.Message);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return (false, LocalizationService.Instance["PipeRemoteTestNoResult"]);
    }

    public async Task SetKasperskyConfigAsync(bool enabled, string? apiKey, string? apiUrl)
    {
        var payload = JsonSerializer.Serialize(new KasperskyConfigDto { Enabled = enabled, ApiKey = apiKey, ApiUrl = apiUrl }, JsonOptions);
        await SendAsync(new PipeMessage { Type = "SetKasperskyConfig", Payload = payload });
    }

    public async Task SetAutoGuardConfigAsync(AutoGuardConfigPayload config)
    {
        var payload = JsonSerializer.Serialize(config, JsonOptions);
        await SendAsync(new PipeMessage { Type = "SetAutoGuardConfig", Payload = payload });
    }

    public async Task<KasperskyTestResult?> TestKasperskyConnectionAsync(string? apiKey, string? apiUrl)
    {
        var payload = JsonSerializer.Serialize(new KasperskyConfigDto { Enabled = true, ApiKey = apiKey, ApiUrl = apiUrl }, JsonOptions);
        var response = await SendAsync(new PipeMessage { Type = "TestKasperskyConnection", Payload = payload });
        if (response?.Type == "TestKasperskyConnectionResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<KasperskyTestResult>(response.Payload, JsonOptions);
                if (result is not null)
                    return result;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new KasperskyTestResult { Success = false, Message = LocalizationService.Instance["PipeKasperskyTestNoResult"] };
    }

    public async Task<StartupEntry?> ScanKasperskyEntryAsync(string entryId)
    {
        var response = await SendAsync(new PipeMessage { Type = "ScanKasperskyEntry", Payload = JsonSerializer.Serialize(entryId, JsonOptions) });
        if (response?.Type == "ScanKasperskyEntryResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<StartupEntry>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    public async Task SetKillOnDisableAsync(bool value)
    {
        await SendAsync(new PipeMessage { Type = "SetKillOnDisable", Payload = JsonSerializer.Serialize(value, JsonOptions) });
    }

    public async Task SetCpuThrottleAsync(bool enabled, int threshold)
    {
        await SendAsync(new PipeMessage
        {
            Type = "SetCpuThrottle",
            Payload = JsonSerializer.Serialize(new CpuThrottlePayload(enabled, threshold), JsonOptions)
        });
    }

    public async Task SetStrictModeAsync(bool enabled)
    {
        await SendAsync(new PipeMessage
        {
            Type = "SetStrictMode",
            Payload = JsonSerializer.Serialize(new StrictModePayload(enabled), JsonOptions)
        });
    }

    public async Task SetLanguageAsync(string lang)
    {
        await SendAsync(new PipeMessage { Type = "SetLanguage", Payload = lang });
    }

    public async Task<StartupEntry?> ReRateEntryAsync(string entryId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "ReRateEntry",
            Payload = JsonSerializer.Serialize(entryId, JsonOptions)
        });
        if (response?.Payload is not null)
        {
            try
            {
                return JsonSerializer.Deserialize<StartupEntry>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    public async Task<StartupEntry?> SetUserRatingAsync(string entryId, int stars, bool resetToAi = false)
    {
        var request = new SetUserRatingRequest
        {
            EntryId = entryId,
            Stars = stars,
            ResetToAi = resetToAi
        };

        var response = await SendAsync(new PipeMessage
        {
            Type = "SetUserRating",
            Payload = JsonSerializer.Serialize(request, JsonOptions)
        });

        if (response?.Payload is not null)
        {
            try
            {
                return JsonSerializer.Deserialize<StartupEntry>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }

        return null;
    }

    // <summary>
    // Восстанавливает ранее удалённую запись автозагрузки.
    // </summary>
    public async Task<bool> RestoreEntryAsync(string removedId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "RestoreEntry",
            Payload = JsonSerializer.Serialize(removedId, JsonOptions)
        });
        return response?.Type == "Success";
    }

    // ===== Process Monitor =====

    /// Подписка на push-события метрик процессов.
    public async Task SubscribeProcessMetricsAsync()
    {
        await SendAsync(new PipeMessage { Type = "SubscribeProcessMetrics" });
    }

    /// Отписка от push-событий метрик процессов.
    public async Task UnsubscribeProcessMetricsAsync()
    {
        await SendAsync(new PipeMessage { Type = "UnsubscribeProcessMetrics" });
    }

    /// <summary>
    /// Получает текущий снимок системных процессов и метрик.
    /// </summary>
    public async Task<SystemPerformanceSnapshot?> GetProcessesAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetProcesses" });
        if (response?.Type == "ProcessesSnapshot" && !string.IsNullOrEmpty(response.Payload))
        {
            return await DeserializeInBackgroundAsync<SystemPerformanceSnapshot>(response.Payload, JsonOptions);
        }
        return null;
    }

    /// <summary>
    /// Завершает работу выбранного процесса в службе мониторинга.
    /// </summary>
    public async Task<ProcessActionResultPayload?> KillProcessAsync(int pid, string? processName = null)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "KillProcessById",
            Payload = JsonSerializer.Serialize(new KillProcessPayload(pid, processName), JsonOptions)
        });
        if (!string.IsNullOrEmpty(response?.Payload))
        {
            try { return JsonSerializer.Deserialize<ProcessActionResultPayload>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new ProcessActionResultPayload(response?.Type == "Success", response?.Payload ?? "", 0);
    }

    /// <summary>
    /// Блокирует запуск выбранного файла на стороне службы.
    /// </summary>
    public async Task<ProcessActionResultPayload?> BlockProcessAsync(int pid, string filePath, string? processName = null)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "BlockProcess",
            Payload = JsonSerializer.Serialize(new BlockProcessPayload(pid, filePath, processName), JsonOptions)
        });
        if (!string.IsNullOrEmpty(response?.Payload))
        {
            try { return JsonSerializer.Deserialize<ProcessActionResultPayload>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new ProcessActionResultPayload(response?.Type == "Success", response?.Payload ?? "", 0);
    }

    /// <summary>
    /// Временно приостанавливает выполнение выбранного процесса без его завершения.
    /// </summary>
    public async Task<ProcessActionResultPayload?> SuspendProcessAsync(int pid, string? processName = null)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "SuspendProcess",
            Payload = JsonSerializer.Serialize(new SuspendProcessPayload(pid, processName), JsonOptions)
        });
        if (!string.IsNullOrEmpty(response?.Payload))
        {
            try { return JsonSerializer.Deserialize<ProcessActionResultPayload>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new ProcessActionResultPayload(response?.Type == "Success", response?.Payload ?? "", 0);
    }

    /// <summary>
    /// Возобновляет работу ранее приостановленного процесса.
    /// </summary>
    public async Task<ProcessActionResultPayload?> ResumeProcessAsync(int pid, string? processName = null)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "ResumeProcess",
            Payload = JsonSerializer.Serialize(new ResumeProcessPayload(pid, processName), JsonOptions)
        });
        if (!string.IsNullOrEmpty(response?.Payload))
        {
            try { return JsonSerializer.Deserialize<ProcessActionResultPayload>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new ProcessActionResultPayload(response?.Type == "Success", response?.Payload ?? "", 0);
    }

    // <summary>
    // Устанавливает задержку запуска для записи автозагрузки.
    // </summary>
    public async Task<(bool Success, string? Error)> SetDelayedEntryAsync(string entryId, int delaySeconds = 30)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "SetDelayedEntry",
            Payload = JsonSerializer.Serialize(new SetDelayedEntryPayload(entryId, delaySeconds), JsonOptions)
        });
        if (response?.Type == "Success")
            return (true, null);
        return (false, response?.Payload ?? LocalizationService.Instance["PipeDelaySetError"]);
    }

    // <summary>
    // Отменяет задержку запуска для записи автозагрузки.
    // </summary>
    public async Task<(bool Success, string? Error)> CancelDelayedEntryAsync(string entryId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "CancelDelayedEntry",
            Payload = JsonSerializer.Serialize(new CancelDelayedEntryPayload(entryId), JsonOptions)
        });
        if (response?.Type == "Success")
            return (true, null);
        return (false, response?.Payload ?? LocalizationService.Instance["PipeDelayCancelError"]);
    }

    // <summary>
    // Принудительно запускает отложенную запись автозагрузки немедленно, вне зависимости от таймера.
    // </summary>
    public async Task<(bool Success, string? Message)> LaunchDelayedEntryAsync(string entryId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "LaunchDelayedEntry",
            Payload = JsonSerializer.Serialize(new LaunchDelayedEntryPayload(entryId), JsonOptions)
        });
        if (response?.Type == "Success")
            return (true, response.Payload ?? LocalizationService.Instance["PipeLaunchSuccess"]);
        return (false, response?.Payload ?? LocalizationService.Instance["PipeLaunchError"]);
    }

    // ===== Snapshot Commands =====
    // <summary>
    // Создает новый снимок текущих записей автозагрузки.
    // </summary>
    public async Task<(bool Success, string? Error, BaselineSnapshot? Snapshot)> CreateSnapshotAsync(string? name = null, string? description = null)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "CreateSnapshot",
            Payload = JsonSerializer.Serialize(new CreateSnapshotPayload(name, description), JsonOptions)
        });
        if (response?.Type == "Success" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                var snapshot = JsonSerializer.Deserialize<BaselineSnapshot>(response.Payload, JsonOptions);
                return (true, null, snapshot);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return (false, string.Format(LocalizationService.Instance["PipeSnapshotParseError"], ex.Message), null);
            }
        }
        return (false, response?.Payload ?? LocalizationService.Instance["PipeSnapshotCreateError"], null);
    }

    // <summary>
    // Возвращает список сохраненных снимков конфигурации.
    // </summary>
    public async Task<List<BaselineSnapshot>> GetSnapshotsAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetSnapshots" });
        if (response?.Type == "Success" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<List<BaselineSnapshot>>(response.Payload, JsonOptions) ?? new();
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return new();
            }
        }
        return new();
    }

    // <summary>
    // Удаляет выбранный снимок конфигурации.
    // </summary>
    public async Task<(bool Success, string? Error)> DeleteSnapshotAsync(string snapshotId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "DeleteSnapshot",
            Payload = JsonSerializer.Serialize(new DeleteSnapshotPayload(snapshotId), JsonOptions)
        });
        return (response?.Type == "Success", response?.Payload);
    }

    // <summary>
    // Сравнивает снимок конфигурации с текущей системой.
    // </summary>
    public async Task<(bool Success, string? Error, SnapshotComparisonResult? Result)> CompareSnapshotAsync(string snapshotId)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "CompareSnapshot",
            Payload = JsonSerializer.Serialize(new CompareSnapshotPayload(snapshotId), JsonOptions)
        });
        if (response?.Type == "Success" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<SnapshotComparisonResult>(response.Payload, JsonOptions);
                return (true, null, result);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return (false, string.Format(LocalizationService.Instance["PipeCompareParseError"], ex.Message), null);
            }
        }
        return (false, response?.Payload ?? LocalizationService.Instance["PipeCompareError"], null);
    }

    // ==================== Boot Time Commands ====================

    public async Task<BootTimeReport?> GetBootTimeReportAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetBootTimeReport", Payload = "{}" });
        if (response?.Type == "Success" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<BootTimeReport>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return null;
            }
        }
        return null;
    }

    // <summary>
    // Временно приостанавливает автоматическое наблюдение до явного возобновления.
    // </summary>
    public async Task<bool> PauseMonitoringAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "PauseMonitoring", Payload = "{}" });
        return response?.Type == "Success";
    }

    // <summary>
    // Возобновляет автоматическое наблюдение.
    // </summary>
    public async Task<bool> ResumeMonitoringAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "ResumeMonitoring", Payload = "{}" });
        return response?.Type == "Success";
    }

    // <summary>
    // Возвращает состояние наблюдения и признак временной паузы.
    // </summary>
    public async Task<MonitoringStatePayload?> GetMonitoringStateAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetMonitoringState", Payload = "{}" });
        if (response?.Type == "MonitoringStateResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<MonitoringStatePayload>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return null;
            }
        }
        return null;
    }

    // <summary>
    // Возвращает диагностическую информацию службы.
    // </summary>
    public async Task<ServiceInfoPayload?> GetServiceInfoAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetServiceInfo", Payload = "{}" });
        if (response?.Type == "ServiceInfoResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<ServiceInfoPayload>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return null;
            }
        }
        return null;
    }

    public async Task<List<ProcessNetworkSocket>> GetProcessNetworkConnectionsAsync(int pid = -1)
    {
        var response = await SendAsync(new PipeMessage
        {
            Type = "GetProcessNetworkConnections",
            Payload = pid > 0 ? pid.ToString() : "{}"
        });
        if (response?.Type == "ProcessNetworkConnectionsResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<List<ProcessNetworkSocket>>(response.Payload, JsonOptions)
                       ?? new List<ProcessNetworkSocket>();
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return new List<ProcessNetworkSocket>();
            }
        }
        return new List<ProcessNetworkSocket>();
    }

    public async Task<ProcessModulesResponse?> GetProcessModulesAsync(int pid, bool includeHandles = true)
    {
        var request = new GetProcessModulesRequest { ProcessId = pid, IncludeHandles = includeHandles };
        var response = await SendAsync(new PipeMessage
        {
            Type = "GetProcessModules",
            Payload = JsonSerializer.Serialize(request, JsonOptions)
        });
        if (response?.Type == "ProcessModulesResponse" && !string.IsNullOrEmpty(response.Payload))
        {
            try
            {
                return JsonSerializer.Deserialize<ProcessModulesResponse>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return new ProcessModulesResponse
                {
                    ProcessId = pid,
                    Success = false,
                    ErrorMessage = $"Ошибка десериализации ответа: {ex.Message}"
                };
            }
        }
        return new ProcessModulesResponse
        {
            ProcessId = pid,
            Success = false,
            ErrorMessage = response?.Payload ?? "Служба не вернула ответ на запрос модулей процесса."
        };
    }

    // ==================== Updater Methods ====================

    public async Task<UpdateCheckResult?> CheckForUpdatesAsync()
    {
        var uiVersion = typeof(PipeClient).Assembly.GetName().Version?.ToString(3) ?? "1.4.0";
        var localDateUtc = GetLocalProcessDateUtc();
        var request = new CheckForUpdatesRequest(uiVersion, localDateUtc);
        var response = await SendAsync(new PipeMessage { Type = "CheckForUpdates", Payload = JsonSerializer.Serialize(request, JsonOptions) });
        if (response?.Type == "CheckForUpdatesResponse" && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { return JsonSerializer.Deserialize<UpdateCheckResult>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    public async Task<bool> DownloadUpdateAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "DownloadUpdate" });
        return response?.Type == "Success";
    }

    public async Task<(bool Success, string Message)> InstallUpdateAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "InstallUpdate" });
        if (response?.Type == "InstallUpdateResponse" && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(response.Payload);
                var success = document.RootElement.TryGetProperty("success", out var s) && s.GetBoolean();
                var message = document.RootElement.TryGetProperty("error", out var m) ? m.GetString() ?? "" : "";
                return (success, message);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return (false, response?.Payload ?? "Ошибка при запуске обновления.");
    }

    public async Task<UpdateProgressInfo?> GetUpdateStatusAsync()
    {
        var response = await SendAsync(new PipeMessage { Type = "GetUpdateStatus" });
        if (response?.Type == "UpdateStatusResponse" && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { return JsonSerializer.Deserialize<UpdateProgressInfo>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    public async Task<bool> SetUpdateSettingsAsync(UpdateSettingsPayload settings)
    {
        var response = await SendAsync(new PipeMessage { Type = "SetUpdateSettings", Payload = JsonSerializer.Serialize(settings, JsonOptions) });
        return response?.Type == "Success";
    }

    // ==================== Firewall / Ban (Port Defender) Methods ====================

    /// <summary>
    /// Получает сводное состояние подсистемы брандмауэра Windows.
    /// </summary>
    public async Task<FirewallStatusDto?> GetFirewallStatusAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "GetFirewallStatus" }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { return JsonSerializer.Deserialize<FirewallStatusDto>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Блокирует входящий/исходящий трафик до указанного IP-адреса или подсети.
    /// </summary>
    public async Task<FirewallOperationResult> BlockIpAsync(BlockIpRequest request, CancellationToken ct = default)
    {
        if (request is null) return FirewallOperationResult.Fail("Запрос блокировки IP не может быть null.");
        var response = await SendAsync(new PipeMessage { Type = "BlockIp", Payload = JsonSerializer.Serialize(request, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions); if (result is not null) return result; }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось заблокировать IP-адрес.");
    }

    /// <summary>
    /// Удаляет ранее созданные правила блокировки для указанного IP-адреса или подсети.
    /// </summary>
    public async Task<FirewallOperationResult> UnblockIpAsync(string ip, FirewallDirection direction = FirewallDirection.Both, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ip)) return FirewallOperationResult.Fail("IP-адрес не указан.");
        var request = new UnblockIpRequest { Ip = ip.Trim(), Direction = direction };
        var response = await SendAsync(new PipeMessage { Type = "UnblockIp", Payload = JsonSerializer.Serialize(request, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions); if (result is not null) return result; }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось разблокировать IP-адрес.");
    }

    /// <summary>
    /// Блокирует заранее выбранный порт согласно переданному запросу.
    /// </summary>
    public async Task<FirewallOperationResult> BlockPortAsync(BlockPortRequest request, CancellationToken ct = default)
    {
        if (request is null) return FirewallOperationResult.Fail("Запрос блокировки порта не может быть null.");
        var response = await SendAsync(new PipeMessage { Type = "BlockPort", Payload = JsonSerializer.Serialize(request, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions); if (result is not null) return result; }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось заблокировать порт.");
    }

    /// <summary>
    /// Разблокирует заранее выбранный порт согласно переданному запросу.
    /// </summary>
    public async Task<FirewallOperationResult> UnblockPortAsync(int port, FirewallProtocol protocol = FirewallProtocol.Any, FirewallDirection direction = FirewallDirection.Inbound, string? appPath = null, CancellationToken ct = default)
    {
        var request = new UnblockPortRequest { Port = port, Protocol = protocol, Direction = direction, ApplicationPath = appPath };
        var response = await SendAsync(new PipeMessage { Type = "UnblockPort", Payload = JsonSerializer.Serialize(request, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions); if (result is not null) return result; }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось разблокировать порт.");
    }

    /// <summary>
    /// Получает текущую конфигурацию Port Defender из службы мониторинга.
    /// </summary>
    public async Task<PortDefenderConfigDto?> GetPortDefenderConfigAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "GetPortDefenderConfig" }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { return JsonSerializer.Deserialize<PortDefenderConfigDto>(response.Payload, JsonOptions); }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Применяет и сохраняет пользовательские настройки Port Defender в службе мониторинга.
    /// </summary>
    public async Task<FirewallOperationResult> SetPortDefenderConfigAsync(PortDefenderConfigDto config, CancellationToken ct = default)
    {
        if (config is null) return FirewallOperationResult.Fail("Конфигурация не может быть null.");
        var response = await SendAsync(new PipeMessage { Type = "SetPortDefenderConfig", Payload = JsonSerializer.Serialize(config, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try { var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions); if (result is not null) return result; }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        if (response?.Type == "Success") return FirewallOperationResult.Ok("Конфигурация Port Defender успешно сохранена.");
        return FirewallOperationResult.Fail(response is not null ? "Служба отклонила запрос конфигурации." : "Таймаут или обрыв IPC-связи со службой.");
    }

    /// <summary>
    /// Получает список активных временных блокировок, действующих в текущий момент.
    /// </summary>
    public async Task<List<ActiveBanDto>> GetActiveBansAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "GetActiveBans" }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var bans = JsonSerializer.Deserialize<List<ActiveBanDto>>(response.Payload, JsonOptions);
                if (bans is not null) return bans;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return new List<ActiveBanDto>();
    }

    /// <summary>
    /// Снимает все активные временные блокировки IP-адресов, выданные Port Defender.
    /// </summary>
    public async Task<bool> ClearAllBansAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "ClearAllBans" }, ct);
        return response?.Type == "Success";
    }

    /// <summary>
    /// Получает из службы все правила брандмауэра Windows, включая созданные вручную.
    /// </summary>
    public async Task<List<FirewallRuleDto>?> GetAllFirewallRulesAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "GetAllFirewallRules" }, ct);
        if (response?.Type == "GetAllFirewallRulesResponse" && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var payload = JsonSerializer.Deserialize<FirewallRulesPayload>(response.Payload, JsonOptions);
                if (payload?.Rules is not null) return payload.Rules;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
            try
            {
                return JsonSerializer.Deserialize<List<FirewallRuleDto>>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Создаёт новое либо обновляет существующее правило брандмауэра Windows по его имени.
    /// </summary>
    public async Task<FirewallOperationResult> CreateOrUpdateFirewallRuleAsync(FirewallRuleDto rule, CancellationToken ct = default)
    {
        if (rule is null) return FirewallOperationResult.Fail("Правило брандмауэра не может быть null.");
        var payload = new CreateRulePayload(rule);
        var response = await SendAsync(new PipeMessage { Type = "CreateFirewallRule", Payload = JsonSerializer.Serialize(payload, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions);
                if (result is not null) return result;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось создать правило брандмауэра.");
    }

    /// <summary>
    /// Удаляет правило брандмауэра Windows с указанным именем и направлением.
    /// </summary>
    public async Task<FirewallOperationResult> DeleteFirewallRuleAsync(string name, FirewallDirection direction = FirewallDirection.Both, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name)) return FirewallOperationResult.Fail("Имя правила не указано.");
        var payload = new DeleteRulePayload(name.Trim(), direction);
        var response = await SendAsync(new PipeMessage { Type = "DeleteFirewallRule", Payload = JsonSerializer.Serialize(payload, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions);
                if (result is not null) return result;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось удалить правило брандмауэра.");
    }

    /// <summary>
    /// Включает или выключает правило брандмауэра Windows по его имени и направлению.
    /// </summary>
    public async Task<FirewallOperationResult> ToggleFirewallRuleAsync(string name, FirewallDirection direction, bool enable, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name)) return FirewallOperationResult.Fail("Имя правила не указано.");
        var payload = new ToggleRulePayload(name.Trim(), direction, enable);
        var response = await SendAsync(new PipeMessage { Type = "ToggleFirewallRule", Payload = JsonSerializer.Serialize(payload, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions);
                if (result is not null) return result;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось переключить правило брандмауэра.");
    }

    /// <summary>
    /// Устанавливает режим фильтрации брандмауэра: запрет всего трафика, кроме явно разрешённого
    /// (<see cref="FirewallFilteringMode.DefaultDeny"/>), или режим наблюдения
    /// (<see cref="FirewallFilteringMode.Monitoring"/>).
    /// </summary>
    public async Task<FirewallOperationResult> SetFirewallFilteringModeAsync(FirewallFilteringMode mode, CancellationToken ct = default)
    {
        var payload = new FilteringModePayload(mode);
        var response = await SendAsync(new PipeMessage { Type = "SetFirewallFilteringMode", Payload = JsonSerializer.Serialize(payload, JsonOptions) }, ct);
        if (response is not null && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var result = JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions);
                if (result is not null) return result;
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        if (response?.Type == "Success") return FirewallOperationResult.Ok(response.Payload ?? "Режим фильтрации обновлён.");
        return FirewallOperationResult.Fail(response?.Payload ?? "Не удалось установить режим фильтрации.");
    }

    /// <summary>
    /// Запрашивает текущий режим фильтрации брандмауэра (<see cref="FirewallFilteringMode.Monitoring"/> или
    /// <see cref="FirewallFilteringMode.DefaultDeny"/>).
    /// </summary>
    public async Task<FirewallFilteringMode> GetFirewallFilteringModeAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new PipeMessage { Type = "GetFirewallFilteringMode" }, ct);
        if (response?.Type == "GetFirewallFilteringModeResponse" && !string.IsNullOrWhiteSpace(response.Payload))
        {
            try
            {
                var payload = JsonSerializer.Deserialize<FilteringModePayload>(response.Payload, JsonOptions);
                if (payload is not null) return payload.Mode;
            }
            catch (Exception ex) { LogResponseFailure(ex); }
            try
            {
                // Резервный разбор: сервер мог вернуть просто число/строку перечисления без обёртки.
                return JsonSerializer.Deserialize<FirewallFilteringMode>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
            }
        }
        return FirewallFilteringMode.Monitoring;
    }

    /// <summary>
    /// Запрашивает у службы штатное завершение: сохранение состояния и закрытие сервиса.
    /// Возвращает true, если сервис подтвердил получение запроса до разрыва канала.
    /// </summary>
    public async Task<bool> RequestServiceShutdownAsync(int timeoutMs = 3000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            var response = await SendAsync(new PipeMessage { Type = "ShutdownService" }, cts.Token);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex, nameof(RequestServiceShutdownAsync));
            return false;
        }
    }

    // ===== Network Alert Resolution Commands (handled by service) =====

    /// <summary>
    /// Применяет выбранное решение пользователя к сетевому оповещению со стороны службы.
    /// </summary>
    public async Task<bool> ResolveNetworkAlertAsync(ResolveNetworkAlertRequest request, CancellationToken ct = default)
    {
        if (request is null)
        {
            return false;
        }

        try
        {
            var response = await SendAsync(new PipeMessage
            {
                Type = "ResolveNetworkAlert",
                Payload = JsonSerializer.Serialize(request, JsonOptions)
            }, ct);

            if (response is null)
            {
                return false;
            }

            if (response.Type == "ResolveNetworkAlertResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<ResolveNetworkAlertResultPayload>(response.Payload, JsonOptions);
                    return payload?.Success ?? false;
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                    return false;
                }
            }

            return response.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return false;
        }
    }

    // <summary>
    // Возвращает сетевые оповещения, ожидающие решения пользователя.
    // </summary>
    public async Task<List<NetworkConnectionAlertDto>> GetPendingNetworkAlertsAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetPendingNetworkAlerts" }, ct);
            if (response is null || string.IsNullOrWhiteSpace(response.Payload))
            {
                return new List<NetworkConnectionAlertDto>();
            }

            if (response.Type == "GetPendingNetworkAlertsResponse")
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<NetworkAlertsPayload>(response.Payload, JsonOptions);
                    if (payload?.Alerts is not null)
                    {
                        return payload.Alerts;
                    }
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }

                try
                {
                    return JsonSerializer.Deserialize<List<NetworkConnectionAlertDto>>(response.Payload, JsonOptions) ?? new List<NetworkConnectionAlertDto>();
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return new List<NetworkConnectionAlertDto>();
    }

    public async Task<List<NetworkConnectionHistoryItem>> GetConnectionHistoryAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetConnectionHistory" }, ct);
            if (response is null || string.IsNullOrWhiteSpace(response.Payload))
                return new List<NetworkConnectionHistoryItem>();

            if (response.Type == "GetConnectionHistoryResponse")
            {
                return JsonSerializer.Deserialize<List<NetworkConnectionHistoryItem>>(response.Payload, JsonOptions)
                       ?? new List<NetworkConnectionHistoryItem>();
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return new List<NetworkConnectionHistoryItem>();
    }

    public async Task<bool> ClearConnectionHistoryAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "ClearConnectionHistory" }, ct);
            return response is not null && response.Type == "ClearConnectionHistoryResponse";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return false;
        }
    }

    public async Task<EvaluateNetworkAlertResponsePayload?> EvaluateNetworkAlertAsync(
        string alertId, string processName, string processPath,
        string remoteAddress, int remotePort, CancellationToken ct = default)
    {
        NamedPipeClientStream? tempPipe = null;
        try
        {
            var request = new EvaluateNetworkAlertRequest(
                alertId, processName, processPath, remoteAddress, remotePort);

            tempPipe = new NamedPipeClientStream(
                ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await tempPipe.ConnectAsync(3000, ct).ConfigureAwait(false);

            using var tempReader = new System.IO.StreamReader(tempPipe);
            using var tempWriter = new System.IO.StreamWriter(tempPipe) { AutoFlush = true };

            var requestJson = JsonSerializer.Serialize(new PipeMessage
            {
                Type = "EvaluateNetworkAlert",
                Payload = JsonSerializer.Serialize(request, JsonOptions)
            }, JsonOptions);
            await tempWriter.WriteLineAsync(requestJson.AsMemory(), ct).ConfigureAwait(false);
            await tempWriter.FlushAsync(ct).ConfigureAwait(false);

            using var responseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            responseCts.CancelAfter(TimeSpan.FromSeconds(30));
            var responseJson = await tempReader.ReadLineAsync(responseCts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            var response = JsonSerializer.Deserialize<PipeMessage>(responseJson, JsonOptions);
            if (response?.Type == "EvaluateNetworkAlertResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                return JsonSerializer.Deserialize<EvaluateNetworkAlertResponsePayload>(response.Payload, JsonOptions);
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (TimeoutException ex)
        {
            LogResponseFailure(ex);
            return null;
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return null;
        }
        finally
        {
            try
            {
                tempPipe?.Dispose();
            }
            catch (ObjectDisposedException ex)
            {
                LogResponseFailure(ex);
            }
        }
    }

    public async Task SetAiAutonomousDecisionsAsync(bool enabled, string mode, CancellationToken ct = default)
    {
        try
        {
            var payload = new AiAutonomousDecisionsPayload(enabled, mode);
            var request = new PipeMessage
            {
                Type = "SetAiAutonomousDecisions",
                Payload = JsonSerializer.Serialize(payload, JsonOptions)
            };
            await SendAsync(request, ct);
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
    }

    /// <summary>
    /// Включает или выключает получение сетевых оповещений службой мониторинга.
    /// </summary>
    public async Task<bool> SetNetworkAlertsEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage
            {
                Type = "SetAlertsEnabled",
                Payload = JsonSerializer.Serialize(new AlertsEnabledPayload(enabled), JsonOptions)
            }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return false;
        }
    }

    public async Task<bool> GetNetworkAlertsEnabledAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetAlertsEnabled" }, ct);
            if (response?.Type == "GetAlertsEnabledResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<AlertsEnabledPayload>(response.Payload, JsonOptions);
                    if (payload is not null)
                    {
                        return payload.Enabled;
                    }
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }

                // Резервный разбор: сервер мог вернуть просто bool без обёртки.
                try
                {
                    return JsonSerializer.Deserialize<bool>(response.Payload, JsonOptions);
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    // ===== Firewall Configuration Backup / Import =====

    /// <summary>
    /// Экспортирует весь набор пользовательских правил и платформенных настроек брандмауэра для локального
    /// сохранения резервной копии в файле. В случае сбоя связи возвращает <see langword="null"/>, чтобы вызывающий
    /// код показал сообщение об ошибке, а не сохранил пустую копию поверх актуальных данных.
    /// </summary>
    public async Task<FirewallBackupDto?> ExportFirewallRulesAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "ExportFirewallRules" }, ct);
            if (response is null || string.IsNullOrWhiteSpace(response.Payload))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<FirewallBackupDto>(response.Payload, JsonOptions);
            }
            catch (Exception ex)
            {
                LogResponseFailure(ex);
                return null;
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return null;
        }
    }

    /// <summary>
    /// Импортирует резервную копию правил брандмауэра. <paramref name="overwrite"/> определяет поведение
    /// при совпадении имени правила с уже существующим: <see langword="true"/> заменяет его,
    /// <see langword="false"/> пропускает дубликаты (счётчик <c>Skipped</c> в результате).
    /// При сбое связи возвращает (0, 0).
    /// </summary>
    public async Task<(int Imported, int Skipped)> ImportFirewallRulesAsync(FirewallBackupDto backup, bool overwrite = false, CancellationToken ct = default)
    {
        if (backup is null)
        {
            return (0, 0);
        }

        try
        {
            var response = await SendAsync(new PipeMessage
            {
                Type = "ImportFirewallRules",
                Payload = JsonSerializer.Serialize(new ImportFirewallRulesRequest(backup, overwrite), JsonOptions)
            }, ct);

            if (response?.Type == "ImportFirewallRulesResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                try
                {
                    var result = JsonSerializer.Deserialize<FirewallImportResultPayload>(response.Payload, JsonOptions);
                    if (result is not null)
                    {
                        return (result.Imported, result.Skipped);
                    }
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }
            }

            // Служба отклонила импорт или ответ пуст — считаем, что ничего не сохранено.
            return (0, 0);
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return (0, 0);
        }
    }

    // ===== Security Presets =====

    /// <summary>
    /// Применяет один из наборов правил брандмауэра (<see cref="SecurityPresetType"/>)
    /// к текущей конфигурации. Возвращает число созданных правил; 0 — если правила не созданы
    /// или связь со службой прервана.
    /// </summary>
    public async Task<int> ApplySecurityPresetAsync(SecurityPresetType presetType, CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage
            {
                Type = "ApplySecurityPreset",
                Payload = JsonSerializer.Serialize(new ApplySecurityPresetRequest(presetType), JsonOptions)
            }, ct);

            if (response?.Type == "ApplySecurityPresetResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                try
                {
                    var result = JsonSerializer.Deserialize<SecurityPresetResultPayload>(response.Payload, JsonOptions);
                    if (result is not null)
                    {
                        return result.AppliedCount;
                    }
                }
                catch (Exception ex)
                {
                    LogResponseFailure(ex);
                }
            }

            // Либо сбой связи, либо пресет не содержит правил/отклонён — создаётся 0 правил.
            return 0;
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return 0;
        }
    }

    private DateTime? GetLocalProcessDateUtc()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                var lastWrite = System.IO.File.GetLastWriteTimeUtc(path);
                var creation = System.IO.File.GetCreationTimeUtc(path);
                return lastWrite > creation ? lastWrite : creation;
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        try
        {
            _eventCts?.Cancel();
        }
        catch (Exception ex) { LogResponseFailure(ex, "Dispose.CancelEvents"); }

        ReleaseResource(_eventPipe, "событийный канал");
        ReleaseResource(_pipe, "командный канал");
        ReleaseResource(_eventReader, "читатель событий");
        ReleaseResource(_reader, "читатель ответов");
        ReleaseResource(_writer, "писатель запросов");
        ReleaseResource(_eventCts, "источник отмены событий");
        ReleaseResource(_sendLock, "семафор запросов");

        _pipe = null;
        _reader = null;
        _writer = null;
        _eventPipe = null;
        _eventReader = null;
    }

    private void ReleaseResource(IDisposable? resource, string name)
    {
        try
        {
            resource?.Dispose();
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex, "Dispose." + name);
        }
    }

    private void LogResponseFailure(
        Exception exception,
        [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
    {
        if (exception is OperationCanceledException || _disposed && exception is ObjectDisposedException)
        {
            return;
        }
        const long cooldownMilliseconds = 30_000L;
        long now = Environment.TickCount64;
        if (_lastResponseFailureLogs.TryGetValue(operation, out long last))
        {
            if (now - last < cooldownMilliseconds ||
                !_lastResponseFailureLogs.TryUpdate(operation, now, last))
            {
                return;
            }
        }
        else if (!_lastResponseFailureLogs.TryAdd(operation, now))
        {
            return;
        }
        App.Log($"PipeClient: {operation}: операция завершилась с ошибкой {exception.GetType().Name}; используется резервный результат.");
    }

    // ==================== Firewall-AllowDeny Feature Proxies ====================

    /// <summary>Получает глобальный флаг блокировки запросов от неизвестных процессов (PID 0).</summary>
    public async Task<bool> GetFirewallSilentPid0Async(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetFirewallSilentPid0" }, ct);
            if (response?.Type == "GetFirewallSilentPid0Response" && !string.IsNullOrEmpty(response.Payload))
            {
                var payload = JsonSerializer.Deserialize<FirewallSilentPid0Payload>(response.Payload, JsonOptions);
                return payload?.Silent ?? true;
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return true;
    }

    /// <summary>Изменяет глобальный флаг блокировки запросов от неизвестных процессов (PID 0).</summary>
    public async Task<bool> SetFirewallSilentPid0Async(bool silent, CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new FirewallSilentPid0Payload(silent), JsonOptions);
            var response = await SendAsync(new PipeMessage { Type = "SetFirewallSilentPid0", Payload = payload }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    /// <summary>Получает белый список путей приложений.</summary>
    public async Task<List<string>> GetFirewallWhitelistAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetFirewallWhitelist" }, ct);
            if (response?.Type == "GetFirewallWhitelistResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                return JsonSerializer.Deserialize<List<string>>(response.Payload, JsonOptions) ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return new List<string>();
    }

    /// <summary>Добавляет путь приложения в белый список правил.</summary>
    public async Task<bool> AddToFirewallWhitelistAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new FirewallAppActionPayload(path.Trim()), JsonOptions);
            var response = await SendAsync(new PipeMessage { Type = "AddToFirewallWhitelist", Payload = payload }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    /// <summary>Удаляет путь приложения из белого списка правил.</summary>
    public async Task<bool> RemoveFromFirewallWhitelistAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new FirewallAppActionPayload(path.Trim()), JsonOptions);
            var response = await SendAsync(new PipeMessage { Type = "RemoveFromFirewallWhitelist", Payload = payload }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    /// <summary>Получает черный список путей приложений.</summary>
    public async Task<List<string>> GetFirewallBlacklistAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetFirewallBlacklist" }, ct);
            if (response?.Type == "GetFirewallBlacklistResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                return JsonSerializer.Deserialize<List<string>>(response.Payload, JsonOptions) ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return new List<string>();
    }

    /// <summary>Добавляет путь приложения в черный список с указанием причины блокировки.</summary>
    public async Task<bool> AddToFirewallBlacklistAsync(string path, string? reason = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new FirewallAppActionPayload(path.Trim(), reason), JsonOptions);
            var response = await SendAsync(new PipeMessage { Type = "AddToFirewallBlacklist", Payload = payload }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    /// <summary>Удаляет путь приложения из черного списка.</summary>
    public async Task<bool> RemoveFromFirewallBlacklistAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new FirewallAppActionPayload(path.Trim()), JsonOptions);
            var response = await SendAsync(new PipeMessage { Type = "RemoveFromFirewallBlacklist", Payload = payload }, ct);
            return response?.Type == "Success";
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return false;
    }

    /// <summary>Получает полную матрицу прав доступа приложений (Allow/Ask/Block).</summary>
    public async Task<List<AppAccessMatrixItemDto>> GetAppAccessMatrixAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "GetAppAccessMatrix" }, ct);
            if (response?.Type == "GetAppAccessMatrixResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                return JsonSerializer.Deserialize<List<AppAccessMatrixItemDto>>(response.Payload, JsonOptions) ?? new List<AppAccessMatrixItemDto>();
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
        }
        return new List<AppAccessMatrixItemDto>();
    }

    /// <summary>Устанавливает глобальное состояние доступа для конкретного приложения.</summary>
    public async Task<FirewallOperationResult> SetAppAccessControlStateAsync(SetAppAccessStateRequest request, CancellationToken ct = default)
    {
        if (request is null) return FirewallOperationResult.Fail("Запрос пуст.");
        try
        {
            var response = await SendAsync(new PipeMessage { Type = "SetAppAccessControlState", Payload = JsonSerializer.Serialize(request, JsonOptions) }, ct);
            if (response?.Type == "SetAppAccessControlStateResponse" && !string.IsNullOrWhiteSpace(response.Payload))
            {
                return JsonSerializer.Deserialize<FirewallOperationResult>(response.Payload, JsonOptions) ?? FirewallOperationResult.Fail("Пустой ответ службы.");
            }
        }
        catch (Exception ex)
        {
            LogResponseFailure(ex);
            return FirewallOperationResult.Fail(ex.Message);
        }
        return FirewallOperationResult.Fail("Нет связи со службой контроля доступа.");
    }

}
