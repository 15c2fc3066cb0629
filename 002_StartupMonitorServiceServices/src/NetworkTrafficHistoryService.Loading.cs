using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace StartupMonitor.Service.Services;

public sealed partial class NetworkTrafficHistoryService
{
    /// <summary>
    /// Reads the saved minutes back from network-traffic-history.json. Buckets whose coverage does
    /// not check out are dropped, and minutes past the retention window are pruned. A missing or
    /// unreadable file leaves the history empty.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var saved = JsonSerializer.Deserialize<List<MinuteTraffic>>(File.ReadAllBytes(_path)) ?? [];
            lock (_sync)
            {
                foreach (var bucket in saved)
                {
                    if (bucket is null) continue;
                    bucket.MinuteUtc = DateTime.SpecifyKind(bucket.MinuteUtc, DateTimeKind.Utc);
                    bucket.ObservedFromUtc = DateTime.SpecifyKind(bucket.ObservedFromUtc, DateTimeKind.Utc);
                    bucket.ObservedToUtc = DateTime.SpecifyKind(bucket.ObservedToUtc, DateTimeKind.Utc);
                    if (ValidateCoverage(bucket))
                        _minutes[bucket.MinuteUtc] = bucket;
                }
                PruneLocked(_time.GetUtcNow().UtcDateTime);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Не удалось загрузить историю сетевого трафика из {Path}", _path);
        }
    }
}
