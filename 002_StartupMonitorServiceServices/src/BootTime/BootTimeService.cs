/*
 * Builds one boot-time report from two reads of the Windows diagnostics log: recent boot sessions
 * and the startup degradation events. Nothing is cached; every GetReport call reads the log again.
 */
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models.BootTime;

namespace StartupMonitor.Service.Services.BootTime;

/// <summary>
/// Windows boot time report from the Diagnostics-Performance log
/// (via <see cref="WindowsDiagnosticsLogReader"/>).
/// </summary>
public class BootTimeService
{
    /// <summary>
    /// Caps on how much of the log is read per report, and on how many degradations are kept.
    /// </summary>
    private const int MaxSessions = 20;
    private const int MaxDegradationEvents = 50;
    private const int TopOffendersCount = 10;

    private readonly WindowsDiagnosticsLogReader _reader;

    public BootTimeService(ILogger<BootTimeService> logger)
    {
        _reader = new WindowsDiagnosticsLogReader(logger);
    }

    /// <summary>Recent boots (newest first) and the slowest startup components.</summary>
    public BootTimeReport GetReport()
    {
        // The reader returns sessions newest first, so the first one is the latest boot; an empty
        // log gives a null LatestBoot and a count of 0.
        var sessions = _reader.ReadBootSessions(MaxSessions);
        var degradations = _reader.ReadDegradationEvents(MaxDegradationEvents);
        // Only the 50 degradation events read are ranked, and the 10 with the largest
        // DegradationTimeMs are kept.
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
