using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models.BootTime;

namespace StartupMonitor.Service.Services.BootTime;

/// <summary>
/// Отчёт о времени загрузки Windows из журнала Diagnostics-Performance
/// (через <see cref="WindowsDiagnosticsLogReader"/>).
/// </summary>
public class BootTimeService
{
    private const int MaxSessions = 20;
    private const int MaxDegradationEvents = 50;
    private const int TopOffendersCount = 10;

    private readonly WindowsDiagnosticsLogReader _reader;

    public BootTimeService(ILogger<BootTimeService> logger)
    {
        _reader = new WindowsDiagnosticsLogReader(logger);
    }

    /// <summary>Последние загрузки (новые первыми) и самые медленные компоненты старта.</summary>
    public BootTimeReport GetReport()
    {
        var sessions = _reader.ReadBootSessions(MaxSessions);
        var degradations = _reader.ReadDegradationEvents(MaxDegradationEvents);
        return new BootTimeReport
        {
            LatestBoot = sessions.FirstOrDefault(),
            RecentSessions = sessions,
            TopOffenders = degradations
                .OrderByDescending(d => d.DegradationTimeMs)
                .Take(TopOffendersCount)
                .ToList(),
            TotalSessionsRecorded = sessions.Count,
            GeneratedAt = DateTime.UtcNow
        };
    }
}
