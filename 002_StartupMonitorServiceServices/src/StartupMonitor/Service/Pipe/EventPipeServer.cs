using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;
using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Pipe;

/// <summary>
/// The <c>StartupMonitorEvents</c> event pipe: sends batches of notifications to connected UIs
/// from <see cref="NotificationService.MessagesBatchReady"/>. Each batch is one line,
/// a JSON array of <see cref="PipeMessage"/>. Clients only read.
/// </summary>
public class EventPipeServer : BackgroundService
{
    private const string PipeName = "StartupMonitorEvents";
    private const int MaxQueuedBatchesPerClient = 1000;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly NotificationService _notifications;
    private readonly ILogger<EventPipeServer> _logger;
    private readonly ConcurrentDictionary<int, Channel<string>> _clients = new();
    private int _nextClientId;

    public EventPipeServer(NotificationService notifications, ILogger<EventPipeServer> logger)
    {
        _notifications = notifications;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("EventPipeServer запущен");
        // Subscribing happens before any client connects. Batches raised while no client is
        // registered are dropped in OnBatchReady.
        _notifications.MessagesBatchReady += OnBatchReady;
        var clientTasks = new ConcurrentDictionary<int, Task>();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                NamedPipeServerStream? pending = null;
                try
                {
                    // A fresh server instance is created for every connection. An unlimited
                    // instance count (-1) lets several UIs be connected at once. The in-buffer is
                    // 0 because the pipe is write-only.
                    pending = NamedPipeServerStreamAcl.Create(
                        PipeName,
                        PipeDirection.Out,
                        maxNumberOfServerInstances: -1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous,
                        inBufferSize: 0,
                        outBufferSize: 65536,
                        PipeSecurityFactory.CreateDefault());

                    await pending.WaitForConnectionAsync(stoppingToken);
                    // Ids only increase, so a reconnecting client never reuses an id still being
                    // removed.
                    int id = Interlocked.Increment(ref _nextClientId);
                    // A client that stops reading loses new batches instead of holding up the others.
                    var queue = Channel.CreateBounded<string>(new BoundedChannelOptions(MaxQueuedBatchesPerClient)
                    {
                        FullMode = BoundedChannelFullMode.DropWrite,
                        SingleReader = true
                    });
                    // The queue is registered before the serving task starts, so batches raised in
                    // between are queued rather than lost.
                    _clients[id] = queue;
                    var pipe = pending;
                    // Clearing pending stops the finally below from disposing a pipe that now
                    // belongs to the client task.
                    pending = null;
                    // CancellationToken.None makes the task always start, so ServeClientAsync's
                    // finally always unregisters the client. The continuation keeps clientTasks
                    // limited to live clients.
                    clientTasks[id] = Task.Run(() => ServeClientAsync(id, pipe, queue, stoppingToken), CancellationToken.None)
                        .ContinueWith(_ => clientTasks.TryRemove(id, out Task? _), TaskScheduler.Default);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "EventPipeServer: не удалось принять клиента");
                    // The one-second pause keeps a repeating creation failure from spinning the
                    // loop.
                    try { await Task.Delay(1000, stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                }
                finally
                {
                    pending?.Dispose();
                }
            }
        }
        finally
        {
            _notifications.MessagesBatchReady -= OnBatchReady;
            // Completing every writer lets each client's ReadAllAsync loop end.
            foreach (var queue in _clients.Values) queue.Writer.TryComplete();
            // Waiting for the client tasks means every pipe is disposed before ExecuteAsync
            // returns.
            await Task.WhenAll(clientTasks.Values);
        }
    }

    private void OnBatchReady(object? sender, List<PipeMessage> batch)
    {
        if (_clients.IsEmpty || batch.Count == 0) return;
        // The batch is serialized once and the same line is shared by every client queue.
        var line = JsonSerializer.Serialize(batch, JsonOptions);
        // TryWrite returns false when a queue is full or completed. That client then misses this
        // batch without any error.
        foreach (var queue in _clients.Values)
            queue.Writer.TryWrite(line);
    }

    private async Task ServeClientAsync(int id, NamedPipeServerStream pipe, Channel<string> queue, CancellationToken ct)
    {
        try
        {
            // AutoFlush pushes each line to the client as soon as it is written.
            using (pipe)
            using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                await foreach (var line in queue.Reader.ReadAllAsync(ct))
                {
                    using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each line gets at most 10 seconds. A client that stops reading ends its
                    // connection through OperationCanceledException.
                    writeCts.CancelAfter(TimeSpan.FromSeconds(10));
                    await writer.WriteLineAsync(line.AsMemory(), writeCts.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("EventPipeServer: клиент {Id} остановлен", id);
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "EventPipeServer: клиент {Id} отключён", id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "EventPipeServer: ошибка канала клиента {Id}", id);
        }
        finally
        {
            // Unregistering here stops batches from queueing for a client whose task has ended.
            _clients.TryRemove(id, out _);
        }
    }
}
