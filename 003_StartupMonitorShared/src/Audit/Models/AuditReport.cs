using System.Collections.Generic;
using System.Linq;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Audit.Models;

/// <summary>
/// Основной транспортный объект полного аудиторского отчета Startup Monitor.
/// </summary>
public class AuditReport
{
    /// <summary>Метаданные окружения и состояния.</summary>
    public AuditMetadata Metadata { get; set; } = new();

    /// <summary>Агрегированные показатели и статистика.</summary>
    public AuditSummary Summary { get; set; } = new();

    /// <summary>Список записей автозапуска и IFEO.</summary>
    public List<StartupEntry> StartupEntries { get; set; } = new();

    /// <summary>Список работающих процессов.</summary>
    public List<ProcessInfo> ActiveProcesses { get; set; } = new();

    /// <summary>Данные счетчиков производительности системы.</summary>
    public SystemPerformanceSnapshot? PerformanceSnapshot { get; set; }

    /// <summary>Сконструировать отчет из собранных списков данных.</summary>
    public static AuditReport Create(
        IEnumerable<StartupEntry> entries,
        IEnumerable<ProcessInfo>? processes = null,
        SystemPerformanceSnapshot? snapshot = null,
        string appVersion = "1.0.15",
        bool isServiceConnected = true,
        bool strictMode = false,
        bool silentMode = false)
    {
        // Null inputs become empty lists. ToList materialises each sequence once, so the summary
        // and the stored lists see the same items even for lazy or single-pass sequences.
        var entryList = entries?.ToList() ?? new List<StartupEntry>();
        var processList = processes?.ToList() ?? new List<ProcessInfo>();

        // Summary is computed once from these lists. Editing StartupEntries or ActiveProcesses
        // later does not update it.
        return new AuditReport
        {
            Metadata = AuditMetadata.CreateCurrent(appVersion, isServiceConnected, strictMode, silentMode),
            Summary = AuditSummary.Calculate(entryList, processList, snapshot),
            StartupEntries = entryList,
            ActiveProcesses = processList,
            PerformanceSnapshot = snapshot
        };
    }
}
