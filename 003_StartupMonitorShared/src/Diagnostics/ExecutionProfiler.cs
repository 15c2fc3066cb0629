/*
 * Collects per-operation call counts and durations in a process-wide dictionary keyed by operation
 * name. Profile returns a Scope struct holding the start timestamp; disposing it measures the
 * elapsed stopwatch ticks and passes them to Record. Record updates that name's aggregate under
 * the aggregate's own lock. GetSnapshotAndReset copies and zeroes every aggregate, and DrainReport
 * turns the copy into a text table. StartAutoReportAsync calls DrainReport on each timer tick and
 * hands non-empty reports to a log callback. The Enabled flag is checked both when a scope starts
 * and when a value is recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StartupMonitor.Shared.Diagnostics;

/// <summary>
/// Легковесный межсервисный реестр длительностей вызовов без аллокаций в горячем пути.
/// </summary>
public static class ExecutionProfiler
{
    /// <summary>Глобальный переключатель профилирования.</summary>
    public static volatile bool Enabled = true;

    private static readonly ConcurrentDictionary<string, Aggregate> _stats = new(StringComparer.Ordinal);
    /// <summary>
    /// This is milliseconds per stopwatch tick; with a frequency of 10,000,000 ticks per second,
    /// one tick is 0.0001 ms.
    /// </summary>
    private static readonly double _tickToMs = 1000.0 / Stopwatch.Frequency;

    /// <summary>Профилирует блок кода через IDisposable (zero-allocation).</summary>
    public static Scope Profile(string operationName)
    {
        // Returning default gives a Scope with a null name, whose Dispose records nothing, so
        // callers can put either result in a using statement.
        if (!Enabled || string.IsNullOrEmpty(operationName))
            return default;

        return new Scope(operationName, Stopwatch.GetTimestamp());
    }

    /// <summary>Алиас для совместимости.</summary>
    public static Scope Measure(string operationName) => Profile(operationName);

    /// <summary>Записывает измерение вручную.</summary>
    public static void Record(string operationName, long elapsedTicks)
    {
        // Negative elapsed values are dropped. A disabled profiler records nothing, even for
        // scopes that were started while it was enabled.
        if (!Enabled || string.IsNullOrEmpty(operationName) || elapsedTicks < 0) return;

        // Concurrent callers for the same name all end up with the one aggregate stored in the
        // dictionary. The per-aggregate lock keeps the four fields consistent with each other.
        var agg = _stats.GetOrAdd(operationName, _ => new Aggregate());
        lock (agg.Sync)
        {
            agg.Count++;
            agg.TotalTicks += elapsedTicks;
            if (elapsedTicks > agg.MaxTicks) agg.MaxTicks = elapsedTicks;
            if (elapsedTicks < agg.MinTicks) agg.MinTicks = elapsedTicks;
        }
    }

    /// <summary>Записывает измерение через TimeSpan (совместимость).</summary>
    public static void Record(string operationName, TimeSpan elapsed) =>
        Record(operationName, (long)(elapsed.TotalSeconds * Stopwatch.Frequency));

    /// <summary>Срез статистики с атомарным сбросом счётчиков (вызывать из фонового таймера раз в 5 мин).</summary>
    public static List<ProfileSnapshot> GetSnapshotAndReset()
    {
        // When nothing has been recorded since start or Clear, an empty list is returned without
        // taking any lock.
        if (_stats.IsEmpty)
            return new List<ProfileSnapshot>();

        var result = new List<ProfileSnapshot>(_stats.Count);
        foreach (var kv in _stats)
        {
            long snapCount, snapTotal, snapMax;
            // Reading and zeroing happen under the same lock that Record uses, so each measurement
            // lands wholly in this snapshot or wholly in the next one.
            lock (kv.Value.Sync)
            {
                snapCount = kv.Value.Count;
                snapTotal = kv.Value.TotalTicks;
                snapMax = kv.Value.MaxTicks;
                kv.Value.Count = 0;
                kv.Value.TotalTicks = 0;
                kv.Value.MaxTicks = 0;
                kv.Value.MinTicks = long.MaxValue;
            }

            // Names with no calls since the last reset stay in the dictionary but are left out of
            // the result.
            if (snapCount == 0) continue;

            double totalMs = snapTotal * _tickToMs;
            double maxMs = snapMax * _tickToMs;
            double avgMs = snapCount > 0 ? totalMs / snapCount : 0.0;

            result.Add(new ProfileSnapshot
            {
                Name = kv.Key,
                Count = snapCount,
                TotalMs = totalMs,
                MaxMs = maxMs,
                AvgMs = avgMs
            });
        }

        // Entries are sorted by total time, largest first, so the costliest operations head the
        // report.
        result.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
        return result;
    }

    /// <summary>Отчёт и сброс (Drain = основной метод, DumpAndReset = совместимость).</summary>
    public static string DrainReport(string componentName = "")
    {
        var snapshot = GetSnapshotAndReset();
        var name = string.IsNullOrWhiteSpace(componentName) ? "Profiler" : componentName;

        // The empty-case text must keep the phrase that StartAutoReportAsync searches for;
        // otherwise empty reports would be logged.
        if (snapshot.Count == 0)
            return $"[{name}] ExecutionProfiler за 5 мин: вызовов не было.";

        var sb = new StringBuilder(1024);
        sb.Append('[').Append(name).Append("] ExecutionProfiler за 5 мин: ").Append(snapshot.Count).AppendLine(" подпрограмм:");
        sb.AppendLine("  Operation | Count | Avg ms | Max ms | Total ms");

        foreach (var s in snapshot)
        {
            // Rows end with a literal newline and use the invariant culture, so averages and
            // maxima print with two decimals and a dot. TrimEnd below removes the final newline.
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "  {0} | {1} | {2:F2} | {3:F2} | {4:F1}\n",
                s.Name, s.Count, s.AvgMs, s.MaxMs, s.TotalMs);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>Совместимость со старым именем.</summary>
    public static string DumpAndReset(string componentName = "") => DrainReport(componentName);

    /// <summary>Фоновый периодический отчёт (каждые N минут).</summary>
    public static async Task StartAutoReportAsync(TimeSpan interval, Action<string> logAction, CancellationToken ct = default)
    {
        if (logAction == null) return;

        try
        {
            using var timer = new PeriodicTimer(interval);
            // The loop stops once cancellation is requested. Cancellation during the wait throws
            // OperationCanceledException, which is caught below.
            while (!ct.IsCancellationRequested && await timer.WaitForNextTickAsync(ct))
            {
                var report = DrainReport(string.Empty);
                if (!string.IsNullOrWhiteSpace(report) && !report.Contains("вызовов не было", StringComparison.Ordinal))
                {
                    logAction(report);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* Не роняем процесс */ }
    }

    /// <summary>
    /// Removes all aggregates; later calls to Record create fresh ones.
    /// </summary>
    public static void Clear() => _stats.Clear();

    /// <summary>DTO снимка статистики подпрограммы.</summary>
    public sealed class ProfileSnapshot
    {
        public string Name { get; init; } = string.Empty;
        public long Count { get; init; }
        public double TotalMs { get; init; }
        public double MaxMs { get; init; }
        public double AvgMs { get; init; }
    }

    private sealed class Aggregate
    {
        public long Count;
        public long TotalTicks;
        public long MaxTicks;
        public long MinTicks = long.MaxValue;
        public readonly object Sync = new();
    }

    /// <summary>Zero-allocation область профилирования.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly string? _operationName;
        private readonly long _startTimestamp;

        /// <summary>
        /// Only Profile creates a named scope; a default Scope keeps a null name.
        /// </summary>
        internal Scope(string operationName, long startTimestamp)
        {
            _operationName = operationName;
            _startTimestamp = startTimestamp;
        }

        public void Dispose()
        {
            if (_operationName is null)
            {
                return;
            }

            // Elapsed time is the difference of two raw stopwatch timestamps, in the same tick
            // unit that Record and _tickToMs expect.
            ExecutionProfiler.Record(_operationName, Stopwatch.GetTimestamp() - this._startTimestamp);
        }
    }
}
