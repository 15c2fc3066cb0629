using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// Periodically lifts expired Port Defender bans
/// (<see cref="ProcessPortDefenderService.ProcessExpiredBans"/>).
/// </summary>
public sealed class AutoUnbanWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ProcessPortDefenderService _portDefender;
    private readonly ILogger<AutoUnbanWorker> _logger;

    public AutoUnbanWorker(ProcessPortDefenderService portDefender, ILogger<AutoUnbanWorker> logger)
    {
        _portDefender = portDefender;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first run comes one interval (30 s) after start, not immediately.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // A failure is logged per tick, so one bad run does not end the worker.
                try
                {
                    var unbanned = _portDefender.ProcessExpiredBans();
                    if (unbanned > 0)
                        _logger.LogInformation("AutoUnban: снято просроченных банов: {Count}", unbanned);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "AutoUnban: ошибка при снятии просроченных банов");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
