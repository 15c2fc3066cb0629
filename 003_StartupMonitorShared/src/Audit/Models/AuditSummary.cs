using System;
using System.Collections.Generic;
using System.Linq;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Audit.Models;

/// <summary>
/// Сводная расчетная статистика полного аудита.
/// </summary>
public class AuditSummary
{
    /// <summary>Общее кол-во объектов автозапуска.</summary>
    public int TotalStartupEntries { get; set; }

    /// <summary>Кол-во активных объектов автозагрузки.</summary>
    public int EnabledEntries { get; set; }

    /// <summary>Кол-во отключенных объектов.</summary>
    public int DisabledEntries { get; set; }

    /// <summary>Кол-во заблокированных объектов IFEO.</summary>
    public int BlockedEntries { get; set; }

    /// <summary>Кол-во объектов автозапуска с обнаруженными признаками угроз CLI.</summary>
    public int CliThreatsCount { get; set; }

    /// <summary>Кол-во записей, помеченных как вредоносные/подозрительные (CIRCL Found).</summary>
    public int CirclFoundCount { get; set; }

    /// <summary>Средняя оценка ИИ важности автозапуска (0-10).</summary>
    public double AverageAiRating { get; set; }

    /// <summary>Кол-во записей с оценкой ИИ.</summary>
    public int RatedEntriesCount { get; set; }

    /// <summary>Кол-во активных процессов.</summary>
    public int TotalProcessesCount { get; set; }

    /// <summary>Кол-во приостановленных процессов.</summary>
    public int SuspendedProcessesCount { get; set; }

    /// <summary>Кол-во процессов с обнаруженными угрозами.</summary>
    public int ProcessThreatsCount { get; set; }

    /// <summary>Суммарная нагрузка CPU всех процессов (%).</summary>
    public double TotalCpuPercent { get; set; }

    /// <summary>Суммарное потребление RAM всех процессов (МБ).</summary>
    public double TotalRamUsedMb { get; set; }

    /// <summary>Расчет статистики на основе переданных списков.</summary>
    public static AuditSummary Calculate(
        IEnumerable<StartupEntry> entries,
        IEnumerable<ProcessInfo>? processes = null,
        SystemPerformanceSnapshot? snapshot = null)
    {
        // Calculate is public and accepts null. Materialising here also avoids enumerating the
        // inputs once per Count below.
        var entryList = entries?.ToList() ?? new List<StartupEntry>();
        var processList = processes?.ToList() ?? new List<ProcessInfo>();

        // A rating of zero or less means unrated and is excluded from both the average and the
        // count. Ratings 8, 0 and 6 give 7.0 over 2 entries.
        var ratedList = entryList.Where(e => e.AiRating > 0).ToList();
        double avgAi = ratedList.Count > 0 ? ratedList.Average(e => e.AiRating) : 0.0;

        // When a system snapshot is given it takes precedence over summing per-process values.
        // Either result is rounded to one decimal.
        double cpu = snapshot != null
            ? Math.Round(snapshot.TotalCpuPercent, 1)
            : Math.Round(processList.Sum(p => p.CpuUsagePercent), 1);

        // Bytes to MiB: 3 221 225 472 bytes gives 3072.0.
        double ram = snapshot != null
            ? Math.Round(snapshot.UsedMemoryBytes / (1024.0 * 1024.0), 1)
            : Math.Round(processList.Sum(p => p.WorkingSetBytes) / (1024.0 * 1024.0), 1);

        // Entries whose status is none of the three counted ones add only to TotalStartupEntries.
        // CirclFoundCount matches the zones "Red" and "Found" in any case, and a null zone matches
        // neither.
        return new AuditSummary
        {
            TotalStartupEntries = entryList.Count,
            EnabledEntries = entryList.Count(e => e.Status == EntryStatus.Enabled),
            DisabledEntries = entryList.Count(e => e.Status == EntryStatus.Disabled),
            BlockedEntries = entryList.Count(e => e.Status == EntryStatus.Blocked),
            CliThreatsCount = entryList.Count(e => e.ThreatInfo != null && e.ThreatInfo.HasThreat),
            CirclFoundCount = entryList.Count(e => string.Equals(e.KasperskyZone, "Red", StringComparison.OrdinalIgnoreCase) || string.Equals(e.KasperskyZone, "Found", StringComparison.OrdinalIgnoreCase)),
            AverageAiRating = Math.Round(avgAi, 1),
            RatedEntriesCount = ratedList.Count,
            TotalProcessesCount = processList.Count,
            SuspendedProcessesCount = processList.Count(p => p.IsSuspended),
            ProcessThreatsCount = processList.Count(p => p.ThreatInfo != null && p.ThreatInfo.HasThreat),
            TotalCpuPercent = cpu,
            TotalRamUsedMb = ram
        };
    }
}
