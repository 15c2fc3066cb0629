using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Менеджер контрольных снимков автозагрузки. Создает исторические слепки состояния
/// и предоставляет механизмы для сравнения текущего состояния с ними.
/// </summary>
public class SnapshotManager
{
    private readonly JsonDataStore _store;
    private readonly ILogger<SnapshotManager> _logger;

    public SnapshotManager(JsonDataStore store, ILogger<SnapshotManager> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Создает новый снимок текущей конфигурации автозагрузки и сохраняет его.
    /// </summary>
    /// <param name="name">Название снимка</param>
    /// <param name="description">Описание или примечание к снимку</param>
    /// <returns>Созданный снимок</returns>
    public BaselineSnapshot CreateSnapshot(string? name = null, string? description = null)
    {
        var config = _store.Load();
        // Every stored entry goes into the snapshot, whatever its status. ToList takes a separate
        // list, so the snapshot does not share the configuration's list.
        var activeEntries = config.Entries.ToList();

        // A null or whitespace name falls back to a label built from local time. CreatedAt below
        // is UTC, so the two can differ by the zone offset.
        var snapshotName = !string.IsNullOrWhiteSpace(name) 
            ? name.Trim() 
            : $"Снимок {DateTime.Now:dd.MM.yyyy HH:mm}";

        var snapshot = new BaselineSnapshot
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 12),
            Name = snapshotName,
            Description = description?.Trim(),
            CreatedAt = DateTime.UtcNow,
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.ToString(),
            Entries = activeEntries.Select(StartupEntrySnapshotItem.FromStartupEntry).ToList()
        };

        _store.SaveSnapshot(snapshot);
        _logger.LogInformation("Создан контрольный снимок автозапуска '{Name}' (ID: {Id}, записей: {Count})", 
            snapshot.Name, snapshot.Id, snapshot.EntriesCount);

        return snapshot;
    }

    /// <summary>
    /// Получает полный список всех сохраненных контрольных снимков.
    /// </summary>
    /// <returns>Список снимков</returns>
    public List<BaselineSnapshot> GetSnapshots()
    {
        return _store.GetSnapshots();
    }

    /// <summary>
    /// Удаляет снимок по идентификатору.
    /// </summary>
    /// <param name="snapshotId">ID снимка</param>
    /// <returns>Признак успешного удаления</returns>
    public bool DeleteSnapshot(string snapshotId)
    {
        var success = _store.DeleteSnapshot(snapshotId);
        if (success)
        {
            _logger.LogInformation("Удалён контрольный снимок ID: {Id}", snapshotId);
        }
        return success;
    }

    /// <summary>
    /// Сравнивает текущее состояние локальной автозагрузки со сохраненным снимком.
    /// </summary>
    /// <param name="snapshotId">ID контрольного снимка для сравнения</param>
    /// <returns>Результат сравнения SnapshotComparisonResult</returns>
    public (bool success, string? errorMessage, SnapshotComparisonResult? result) CompareWithSnapshot(string snapshotId)
    {
        // An unknown ID is reported through the returned tuple, not by an exception. The result is
        // null only in that case.
        var snapshot = _store.GetSnapshot(snapshotId);
        if (snapshot == null)
        {
            _logger.LogWarning("Запрос на сравнение с несуществующим снимком ID: {Id}", snapshotId);
            return (false, $"Контрольный снимок с ID '{snapshotId}' не найден.", null);
        }

        // The current state is reloaded on every call, so each comparison sees the latest stored
        // entries.
        var config = _store.Load();
        var currentEntries = config.Entries.ToList();

        var result = SnapshotComparator.Compare(snapshot, currentEntries);
        
        _logger.LogInformation("Выполнено сравнение со снимком '{Name}': +{Added} новых, -{Removed} удалено, ~{Modified} изменено, {Unchanged} без изменений", 
            snapshot.Name, result.AddedEntries.Count, result.RemovedEntries.Count, result.ModifiedEntries.Count, result.UnchangedCount);

        return (true, null, result);
    }
}
