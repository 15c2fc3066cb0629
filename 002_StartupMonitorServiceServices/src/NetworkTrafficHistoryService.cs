/*
 * Samples interface byte counters every five seconds in a background loop and turns the growth
 * between consecutive samples into per-minute UTC buckets. Range queries are answered by
 * resampling those buckets into evenly spaced points of bytes per second. RecordCounters spreads
 * each interval's delta over the minutes it spans in proportion to time and records the covered
 * tick ranges of each minute. GetHistory spreads those covered ranges back over the requested
 * points. All bucket state is shared under _sync, pruned to seven days, and written as JSON
 * through a temporary file every five minutes and at shutdown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using System.Text.Json;

namespace StartupMonitor.Service.Services;

/// <summary>Накапливает минутные итоги локального трафика и пересчитывает выбранный интервал в заданное число точек.</summary>
public sealed partial class NetworkTrafficHistoryService : BackgroundService
{
    /// <summary>Итог трафика за одну минуту UTC.</summary>
    public sealed class MinuteTraffic
    {
        /// <summary>
        /// Version 2 buckets carry CoverageTicks. ValidateCoverage upgrades version 0 buckets.
        /// </summary>
        public int FormatVersion { get; set; }
        public DateTime MinuteUtc { get; set; }
        public DateTime ObservedFromUtc { get; set; }
        public DateTime ObservedToUtc { get; set; }
        public double ReceivedBytes { get; set; }
        public double SentBytes { get; set; }
        /// <summary>
        /// Equals the total length of the coverage ranges. Rates are computed as bytes divided by
        /// this value.
        /// </summary>
        public double MeasuredSeconds { get; set; }
        /// <summary>Непересекающиеся пары [старт, стоп) в 100-нс тиках от начала минуты.</summary>
        public List<long> CoverageTicks { get; set; } = [];
    }
    /// <summary>
    /// When the serialized history exceeds 4 MiB, PersistAsync drops the oldest minutes.
    /// </summary>
    internal const int MaximumHistoryBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Allows 32 ranges per minute, stored as 64 tick values.
    /// </summary>
    private const int MaximumCoverageIntervals = 32;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    private readonly INetworkTrafficCounterSource _source;
    private readonly ILogger<NetworkTrafficHistoryService> _logger;
    private readonly TimeProvider _time;
    private readonly string _path;
    private readonly object _sync = new();
    private readonly SortedDictionary<DateTime, MinuteTraffic> _minutes = [];
    private Dictionary<string, NetworkInterfaceTrafficCounter> _previous = new(StringComparer.Ordinal);
    private DateTime _previousUtc;
    private DateTime _lastPersistUtc;

    public NetworkTrafficHistoryService(
        JsonDataStore store,
        ILogger<NetworkTrafficHistoryService> logger,
        INetworkTrafficCounterSource? source = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _source = source ?? new NetworkTrafficCounterSource();
        _time = timeProvider ?? TimeProvider.System;
        _path = Path.Combine(store.BaseDirectory, "network-traffic-history.json");
        LoadHistory();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so that the host's startup is not held up by the first sample.
        await Task.Yield();
        // Ticks come from the injected TimeProvider, so a substituted provider controls the
        // sampling.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5), _time);
        try
        {
            // The do-while form takes the first sample immediately, before the first tick.
            do
            {
                try
                {
                    RecordCounters(_time.GetUtcNow().UtcDateTime, _source.ReadCounters());
                    if (_time.GetUtcNow().UtcDateTime - _lastPersistUtc >= TimeSpan.FromMinutes(5))
                    {
                        // The timestamp is set before the write, so a failing write is not retried
                        // until five minutes later.
                        _lastPersistUtc = _time.GetUtcNow().UtcDateTime;
                        await PersistAsync(stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or IOException or UnauthorizedAccessException)
                {
                    // Only counter and file errors are absorbed here, and the loop continues on
                    // the next tick.
                    _logger.LogWarning(ex, "Не удалось получить или сохранить локальные счётчики сетевого трафика");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogDebug("Сбор сетевых счётчиков остановлен");
        }
        finally
        {
            // The final save gets its own three-second token because stoppingToken is normally
            // already cancelled at this point.
            using var saveTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await PersistAsync(saveTimeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                _logger.LogWarning(ex, "Не удалось сохранить последние бакеты сетевого трафика при остановке");
            }
        }
    }

    /// <summary>Распределяет прирост счётчиков по минутным бакетам пропорционально времени наблюдения.</summary>
    internal void RecordCounters(DateTime timestampUtc, IReadOnlyList<NetworkInterfaceTrafficCounter> counters)
    {
        ArgumentNullException.ThrowIfNull(counters);
        // Drops null entries, blank ids and negative counters. When an id repeats, the last entry
        // wins.
        var normalized = new Dictionary<string, NetworkInterfaceTrafficCounter>(StringComparer.Ordinal);
        foreach (var counter in counters)
        {
            if (counter is not null && !string.IsNullOrWhiteSpace(counter.Id)
                && counter.ReceivedBytes >= 0 && counter.SentBytes >= 0)
            {
                normalized[counter.Id] = counter;
            }
        }

        lock (_sync)
        {
            // A sample that is not later than the previous one is ignored completely and leaves
            // the baseline unchanged.
            if (timestampUtc <= _previousUtc)
            {
                return;
            }

            var seconds = (timestampUtc - _previousUtc).TotalSeconds;
            // The delta is distributed only if the gap is at most 30 seconds and the same number
            // of interfaces reports. Otherwise the sample just becomes the new baseline.
            var coverageMode = seconds is > 0 and <= 30 && normalized.Count > 0 && normalized.Count == _previous.Count;
            double receivedTotal = 0, sentTotal = 0;
            foreach (var (id, current) in normalized)
            {
                if (!_previous.TryGetValue(id, out var previous)
                    || current.ReceivedBytes < previous.ReceivedBytes || current.SentBytes < previous.SentBytes)
                {
                    // Счётчик сброшен или интерфейс появился: разрыв не заполняем
                    // нулями и не экстраполируем.
                    coverageMode = false;
                    break;
                }

                // Deltas are summed across interfaces, so buckets hold machine-wide totals.
                receivedTotal += current.ReceivedBytes - previous.ReceivedBytes;
                sentTotal += current.SentBytes - previous.SentBytes;
            }

            if (coverageMode)
            {
                // Example: previous sample at 10:00:57, current at 10:01:02, 8000 bytes received.
                // The 10:00 minute gets 3/5 of the delta (4800 bytes), and the 10:01 minute gets
                // 3200 bytes.
                for (var segment = _previousUtc; segment < timestampUtc;)
                {
                    var minute = new DateTime(segment.Ticks - (segment.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc);
                    var next = timestampUtc < minute.AddMinutes(1) ? timestampUtc : minute.AddMinutes(1);
                    if (!_minutes.TryGetValue(minute, out var bucket))
                    {
                        _minutes[minute] = bucket = new MinuteTraffic
                        {
                            FormatVersion = 2,
                            MinuteUtc = minute,
                            ObservedFromUtc = segment
                        };
                    }
                    // Starting at ObservedToUtc skips the part of the minute that is already
                    // recorded, so overlapping time is not counted twice.
                    var observedFrom = segment < bucket.ObservedToUtc ? bucket.ObservedToUtc : segment;
                    // If AddCoverage refuses a new range because the minute already holds 32
                    // ranges, that share of the delta is not stored anywhere.
                    if (observedFrom < next && AddCoverage(bucket, observedFrom, next))
                    {
                        var observed = (next - observedFrom).TotalSeconds;
                        bucket.ObservedToUtc = next;
                        bucket.ReceivedBytes += receivedTotal * observed / seconds;
                        bucket.SentBytes += sentTotal * observed / seconds;
                        bucket.MeasuredSeconds += observed;
                    }
                    segment = next;
                }
            }

            // The baseline advances even when nothing was distributed, so the next interval is
            // measured from this sample.
            _previous = normalized;
            _previousUtc = timestampUtc;
            PruneLocked(timestampUtc);
        }
    }

    private static bool AddCoverage(MinuteTraffic bucket, DateTime fromUtc, DateTime toUtc)
    {
        // Ranges are stored as offsets from the start of the minute. A range that begins exactly
        // where the last one ended extends it, so continuous sampling keeps a single range per
        // minute.
        long fromTicks = (fromUtc - bucket.MinuteUtc).Ticks;
        long toTicks = (toUtc - bucket.MinuteUtc).Ticks;
        if (bucket.CoverageTicks.Count > 0 && bucket.CoverageTicks[^1] == fromTicks)
        {
            bucket.CoverageTicks[^1] = toTicks;
            return true;
        }
        // Лимит отрезков исчерпан: новый отрезок в минуте не учитывается.
        if (bucket.CoverageTicks.Count >= MaximumCoverageIntervals * 2)
        {
            return false;
        }
        bucket.CoverageTicks.Add(fromTicks);
        bucket.CoverageTicks.Add(toTicks);
        return true;
    }

    /// <summary>Возвращает ровно <paramref name="request"/>.BucketCount неперекрывающихся значений в пределах заданного интервала.</summary>
    public IReadOnlyList<NetworkTrafficHistoryPoint> GetHistory(NetworkTrafficHistoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A valid request has 1 to 240 points over a positive span of at most seven days.
        if (request.BucketCount is < 1 or > 240 || request.ToUtc <= request.FromUtc
            || request.ToUtc - request.FromUtc > Retention)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Диапазон должен быть положительным, не больше семи суток, число бакетов 1..240.");
        }

        var received = new double[request.BucketCount];
        var sent = new double[request.BucketCount];
        var available = new double[request.BucketCount];
        // Width of each point in ticks, as a double. For example, one hour split into 60 points
        // gives 600 000 000 ticks, or 60 seconds per point.
        var bucketTicks = (double)(request.ToUtc - request.FromUtc).Ticks / request.BucketCount;
        lock (_sync)
        {
            foreach (var bucket in _minutes.Values)
            {
                // Skips minutes outside the request and minutes with no measured time, which also
                // prevents a division by zero below.
                if (bucket.ObservedToUtc <= request.FromUtc || bucket.ObservedFromUtc >= request.ToUtc || bucket.MeasuredSeconds <= 0)
                {
                    continue;
                }
                for (int segmentIndex = 0; segmentIndex < bucket.CoverageTicks.Count; segmentIndex += 2)
                {
                    var segmentFrom = bucket.MinuteUtc.AddTicks(bucket.CoverageTicks[segmentIndex]);
                    var segmentTo = bucket.MinuteUtc.AddTicks(bucket.CoverageTicks[segmentIndex + 1]);
                    if (segmentTo <= request.FromUtc || segmentFrom >= request.ToUtc)
                    {
                        continue;
                    }
                    var segmentStart = segmentFrom > request.FromUtc ? segmentFrom : request.FromUtc;
                    var segmentEnd = segmentTo < request.ToUtc ? segmentTo : request.ToUtc;
                    // Each covered range is clipped to the request and mapped to the point indices
                    // it touches. Clamping places a range ending exactly at ToUtc in the last
                    // point.
                    int firstIndex = Math.Clamp((int)((segmentStart - request.FromUtc).Ticks / bucketTicks), 0, request.BucketCount - 1);
                    int lastIndex = Math.Clamp((int)((segmentEnd - request.FromUtc).Ticks / bucketTicks), 0, request.BucketCount - 1);
                    for (var index = firstIndex; index <= lastIndex; index++)
                    {
                        var bucketStart = request.FromUtc.AddTicks((long)(index * bucketTicks));
                        // The last point ends exactly at ToUtc, so rounding of bucketTicks leaves
                        // no uncovered tail.
                        var bucketEnd = index == request.BucketCount - 1 ? request.ToUtc : request.FromUtc.AddTicks((long)((index + 1) * bucketTicks));
                        var intersectionStart = segmentStart > bucketStart ? segmentStart : bucketStart;
                        var intersectionEnd = segmentEnd < bucketEnd ? segmentEnd : bucketEnd;
                        double overlapSeconds = (intersectionEnd - intersectionStart).TotalSeconds;
                        if (overlapSeconds <= 0)
                        {
                            continue;
                        }
                        // A minute's bytes are shared out by overlap over its measured seconds.
                        // The array available collects the seconds actually covered.
                        received[index] += bucket.ReceivedBytes * overlapSeconds / bucket.MeasuredSeconds;
                        sent[index] += bucket.SentBytes * overlapSeconds / bucket.MeasuredSeconds;
                        available[index] += overlapSeconds;
                    }
                }
            }
        }

        var points = new NetworkTrafficHistoryPoint[request.BucketCount];
        for (var index = 0; index < points.Length; index++)
        {
            // Each value is an average rate over the covered time only. For example, 6000 bytes
            // over 30 covered seconds gives 200 B/s even when the point is 60 seconds wide. Points
            // with no coverage report zero and hasData false. Point timestamps are midpoints.
            var hasData = available[index] > 0;
            points[index] = new NetworkTrafficHistoryPoint(
                request.FromUtc.AddTicks((long)((index + 0.5) * bucketTicks)),
                hasData ? received[index] / available[index] : 0,
                hasData ? sent[index] / available[index] : 0,
                hasData);
        }
        return points;
    }

    private void PruneLocked(DateTime nowUtc)
    {
        // SortedDictionary keeps keys ascending, so the first entry is always the oldest minute.
        var cutoff = nowUtc - Retention;
        while (_minutes.Count > 0 && _minutes.First().Key < cutoff)
        {
            _minutes.Remove(_minutes.First().Key);
        }
    }

    private static bool ValidateCoverage(MinuteTraffic bucket)
    {
        // A version 0 bucket is one continuous range. It is accepted only if its span matches
        // MeasuredSeconds within a microsecond, and it is then rewritten as a single coverage
        // pair.
        if (bucket.FormatVersion == 0)
        {
            if (Math.Abs((bucket.ObservedToUtc - bucket.ObservedFromUtc).TotalSeconds - bucket.MeasuredSeconds) > 0.000001)
                return false;
            bucket.CoverageTicks = [
                (bucket.ObservedFromUtc - bucket.MinuteUtc).Ticks,
                (bucket.ObservedToUtc - bucket.MinuteUtc).Ticks
            ];
            bucket.FormatVersion = 2;
        }

        if (bucket.FormatVersion != 2 || bucket.CoverageTicks is null || bucket.CoverageTicks.Count == 0
            || bucket.CoverageTicks.Count % 2 != 0 || bucket.CoverageTicks.Count > MaximumCoverageIntervals * 2)
            return false;

        // Ranges must be ordered, non-overlapping (touching is allowed), non-empty and inside the
        // minute. The first start and the last end must match ObservedFromUtc and ObservedToUtc,
        // and the total length must equal MeasuredSeconds.
        long covered = 0, previous = -1;
        for (int index = 0; index < bucket.CoverageTicks.Count; index += 2)
        {
            long start = bucket.CoverageTicks[index], end = bucket.CoverageTicks[index + 1];
            if (start < 0 || start < previous || end <= start || end > TimeSpan.TicksPerMinute)
                return false;
            covered += end - start;
            previous = end;
        }
        return bucket.MinuteUtc.AddTicks(bucket.CoverageTicks[0]) == bucket.ObservedFromUtc
            && bucket.MinuteUtc.AddTicks(bucket.CoverageTicks[^1]) == bucket.ObservedToUtc
            && Math.Abs(covered / (double)TimeSpan.TicksPerSecond - bucket.MeasuredSeconds) <= 0.000001;
    }

    internal async Task PersistAsync(CancellationToken ct)
    {
        byte[] data;
        lock (_sync)
        {
            PruneLocked(_time.GetUtcNow().UtcDateTime);
            // Serializing under the lock gives a consistent snapshot. The file I/O runs after the
            // lock is released.
            data = JsonSerializer.SerializeToUtf8Bytes(_minutes.Values);
            // Ограничение размера файла: при превышении удаляются самые старые минуты.
            while (data.Length > MaximumHistoryBytes && _minutes.Count > 0)
            {
                // Estimates how many minutes fit, from the average size per minute, and removes
                // the rest plus one from the oldest end. Example: 1000 minutes serialized to 5 MiB
                // leaves 800 that fit, so 201 are removed, and the loop serializes again to check.
                int removeCount = Math.Max(1, _minutes.Count - (int)(_minutes.Count * (long)MaximumHistoryBytes / data.Length) + 1);
                foreach (var key in _minutes.Keys.Take(removeCount).ToArray())
                {
                    _minutes.Remove(key);
                }
                data = JsonSerializer.SerializeToUtf8Bytes(_minutes.Values);
            }
        }
        // Writing to a temporary file first means a write interrupted midway leaves the previous
        // history file in place.
        var temporary = _path + ".tmp";
        await File.WriteAllBytesAsync(temporary, data, ct).ConfigureAwait(false);
        // If cancellation arrives after the write, the temporary file is left without replacing
        // the history.
        ct.ThrowIfCancellationRequested();
        File.Move(temporary, _path, overwrite: true);
        _lastPersistUtc = _time.GetUtcNow().UtcDateTime;
    }
}
