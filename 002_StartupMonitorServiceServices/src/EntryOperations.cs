/*
 * Carries out the system side of entry actions as stateless static calls: each switch-based action
 * sorts the entry with KindOf, hands it to per-kind helpers and turns any exception into a (false,
 * message) result. State that has to survive between calls lives in two places: the entry's
 * RawData, where disable writes the DisabledBackup JSON that enable reads and removes, and the
 * JSON payload that RemoveFromSystem returns and RestoreToSystem parses. The backup records below
 * are that payload format. The kill helpers share ProcessHashCache across rule passes, and
 * enrichment writes its findings straight into the entry.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using StartupMonitor.Service.Services.Wmi;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using Ts = Microsoft.Win32.TaskScheduler;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Acts on autostart entries where their watcher found them: disable/enable (reversible switch
/// that keeps the entry in the list), remove/restore (the entry goes to the removed list with a
/// payload to put it back), process kill/suspend/resume, and entry enrichment (file path, hash,
/// signature, publisher, command-line heuristics).
///
/// Per kind:
/// - registry values (Run keys and the other registry locations): disable deletes the value and
///   keeps it in RawData["DisabledBackup"]; remove deletes it and returns it as the payload.
/// - startup folder files: disable renames "x.lnk" to "x.lnk.disabled" (the watchers skip that
///   suffix); remove moves the file into removed-files beside the service.
/// - services: start mode Disabled/Automatic; remove deletes the service (WMI Win32_Service).
/// - scheduled tasks: Enabled flag; remove deletes the task and keeps its XML.
/// - WMI subscriptions: WmiSubscriptionHelper (binding removed on disable, all parts on remove).
/// - AppX startup tasks: AppxStartupTaskHelper.WriteState.
/// </summary>
public static class EntryOperations
{
    /// <summary>
    /// RawData key that links disable to enable; enable deletes it after writing the value back, so
    /// a later disable starts fresh.
    /// </summary>
    private const string DisabledBackupKey = "DisabledBackup";
    /// <summary>
    /// Appended to the whole file name, so "App.lnk" becomes "App.lnk.disabled" and the original
    /// name is recovered by dropping it.
    /// </summary>
    private const string DisabledSuffix = ".disabled";
    private const string OwnServiceName = "StartupMonitor";
    /// <summary>
    /// Index 0, the service executable, is what IsOwnService checks; IsSelfEntry checks both names.
    /// </summary>
    private static readonly string[] OwnExeNames = ["StartupMonitor.Service.exe", "StartupMonitor.UI.exe"];

    /// <summary>Files larger than this are hashed only on a full hash scan.</summary>
    private const long QuickHashLimitBytes = 100L * 1024 * 1024;

    /// <summary>
    /// The same options are used to write and read the payloads, and property names match
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Process image hashes for hash rules, keyed by path, size and write time.</summary>
    private static readonly ConcurrentDictionary<string, string> ProcessHashCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These records are the stored payload shapes. Changing a field changes payloads that are
    /// already saved and that RestoreToSystem must still read. MultiData is used only for
    /// MultiString values and Data for every other kind.
    /// </summary>
    internal sealed record RegistryValueBackup(string Hive, string KeyPath, string ValueName, RegistryValueKind Kind, string? Data, string[]? MultiData);
    internal sealed record FileBackup(string OriginalPath, string BackupPath);
    internal sealed record ServiceBackup(string Name, string DisplayName, string PathName, string StartMode, string? StartName, string ServiceType, string ErrorControl, bool IsDriver);
    internal sealed record TaskBackup(string Path, string Xml);
    internal sealed record AppxBackup(string PackageFamilyName, string TaskId);

    /// <summary>
    /// Unsupported covers every location KindOf does not recognise, and each action answers it with
    /// an error result.
    /// </summary>
    private enum EntryKind { Registry, StartupFolder, Service, Task, Wmi, Appx, Unsupported }

    // ── Disable / enable ──

    public static (bool success, string? error) DisableFromSystem(StartupEntry entry)
    {
        // Every exception from the helpers below is returned as (false, message), so callers only
        // have to check the tuple.
        try
        {
            switch (KindOf(entry.Location, entry.LocationDetail))
            {
                case EntryKind.Registry:
                    // A null backup means the key or value was already gone; disable still
                    // succeeds and enable then rebuilds the value from the command line.
                    var backup = DeleteRegistryValue(entry);
                    if (backup != null) entry.RawData[DisabledBackupKey] = JsonSerializer.Serialize(backup, PayloadJson);
                    return (true, null);
                case EntryKind.StartupFolder:
                    var path = entry.FilePath;
                    // The live file is renamed; if only the ".disabled" file exists the entry is
                    // already disabled, which also counts as success.
                    if (File.Exists(path))
                    {
                        File.Move(path, path + DisabledSuffix);
                        return (true, null);
                    }
                    return File.Exists(path + DisabledSuffix) ? (true, null) : (false, $"Файл не найден: {path}");
                case EntryKind.Service:
                    // Enable always sets Automatic, whatever start mode the service had before.
                    SetServiceStartMode(entry, "Disabled");
                    return (true, null);
                case EntryKind.Task:
                    SetTaskEnabled(entry.LocationDetail, false);
                    return (true, null);
                case EntryKind.Wmi:
                    var wmi = WmiSubscriptionHelper.DisableSubscription(entry);
                    // The WMI disable result is kept so enable can bind the same filter and
                    // consumer again.
                    entry.RawData[DisabledBackupKey] = JsonSerializer.Serialize(wmi, PayloadJson);
                    return (true, null);
                case EntryKind.Appx:
                    // A detail that is not in "TaskId (Folder)" form throws here and is reported
                    // through the catch.
                    var (pfn, taskId) = ParseAppxDetail(entry.LocationDetail);
                    return AppxStartupTaskHelper.WriteState(pfn, taskId, false)
                        ? (true, null)
                        : (false, $"Не удалось записать состояние задачи AppX {taskId}");
                default:
                    return (false, $"Отключение не поддерживается для {entry.Location}");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static (bool success, string? error) EnableFromSystem(StartupEntry entry)
    {
        try
        {
            switch (KindOf(entry.Location, entry.LocationDetail))
            {
                case EntryKind.Registry:
                    // A stored backup is used first; an entry disabled without one is rebuilt from
                    // its command line or file path.
                    var saved = entry.RawData.GetValueOrDefault(DisabledBackupKey);
                    var backup = !string.IsNullOrEmpty(saved)
                        ? JsonSerializer.Deserialize<RegistryValueBackup>(saved, PayloadJson)!
                        : BackupFromCommandLine(entry);
                    WriteRegistryValue(backup);
                    // Only reached after a successful write, so a failed enable keeps the backup
                    // for the next try.
                    entry.RawData.Remove(DisabledBackupKey);
                    return (true, null);
                case EntryKind.StartupFolder:
                    var path = entry.FilePath;
                    // Mirror of disable: the ".disabled" file is renamed back, and an
                    // already-enabled file also counts as success.
                    if (File.Exists(path + DisabledSuffix))
                    {
                        File.Move(path + DisabledSuffix, path);
                        return (true, null);
                    }
                    return File.Exists(path) ? (true, null) : (false, $"Файл не найден: {path}");
                case EntryKind.Service:
                    SetServiceStartMode(entry, "Automatic");
                    return (true, null);
                case EntryKind.Task:
                    SetTaskEnabled(entry.LocationDetail, true);
                    return (true, null);
                case EntryKind.Wmi:
                    // Without a stored payload the filter and consumer are taken from RawData, and
                    // LocationDetail stands in as the consumer path.
                    var wmiSaved = entry.RawData.GetValueOrDefault(DisabledBackupKey);
                    var wmi = !string.IsNullOrEmpty(wmiSaved)
                        ? JsonSerializer.Deserialize<WmiDisablePayload>(wmiSaved, PayloadJson)!
                        : new WmiDisablePayload(entry.RawData.GetValueOrDefault("FilterPath") ?? "", entry.RawData.GetValueOrDefault("ConsumerPath") ?? entry.LocationDetail);
                    // The binding cannot be recreated without the filter, so enable stops with an
                    // error.
                    if (string.IsNullOrEmpty(wmi.FilterPath))
                        return (false, "Неизвестен фильтр событий подписки WMI");
                    WmiSubscriptionHelper.EnableSubscription(wmi);
                    entry.RawData.Remove(DisabledBackupKey);
                    return (true, null);
                case EntryKind.Appx:
                    var (pfn, taskId) = ParseAppxDetail(entry.LocationDetail);
                    return AppxStartupTaskHelper.WriteState(pfn, taskId, true)
                        ? (true, null)
                        : (false, $"Не удалось записать состояние задачи AppX {taskId}");
                default:
                    return (false, $"Включение не поддерживается для {entry.Location}");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // ── Remove / restore ──

    /// <summary>
    /// Takes the entry out of the system; the payload holds what RestoreToSystem needs to put it
    /// back. A disabled entry is removed from where its disable put it.
    /// </summary>
    public static (bool success, string? error, string? payload) RemoveFromSystem(StartupEntry entry)
    {
        try
        {
            switch (KindOf(entry.Location, entry.LocationDetail))
            {
                case EntryKind.Registry:
                    // A live value is deleted and its backup becomes the payload; for a disabled
                    // entry the value is gone, so the DisabledBackup JSON of the same shape is
                    // used instead.
                    var backup = DeleteRegistryValue(entry);
                    if (backup != null) return (true, null, JsonSerializer.Serialize(backup, PayloadJson));
                    var saved = entry.RawData.GetValueOrDefault(DisabledBackupKey);
                    return !string.IsNullOrEmpty(saved)
                        ? (true, null, saved)
                        : (false, $"Значение реестра не найдено: {entry.LocationDetail}", null);
                case EntryKind.StartupFolder:
                    var path = entry.FilePath;
                    // The live file is taken first, else the disabled one; the payload keeps the
                    // path without the suffix, so restore brings the file back enabled.
                    var source = File.Exists(path) ? path : File.Exists(path + DisabledSuffix) ? path + DisabledSuffix : null;
                    if (source == null) return (false, $"Файл не найден: {path}", null);
                    var backupDir = Path.Combine(AppContext.BaseDirectory, "removed-files");
                    Directory.CreateDirectory(backupDir);
                    // The GUID prefix keeps two removed files with the same name apart, as in "<32
                    // hex digits>_App.lnk".
                    var backupPath = Path.Combine(backupDir, $"{Guid.NewGuid():N}_{Path.GetFileName(path)}");
                    File.Move(source, backupPath);
                    return (true, null, JsonSerializer.Serialize(new FileBackup(path, backupPath), PayloadJson));
                case EntryKind.Service:
                    // DeleteService throws when WMI reports a nonzero code, and the catch turns
                    // that into an error result.
                    return (true, null, JsonSerializer.Serialize(DeleteService(entry), PayloadJson));
                case EntryKind.Task:
                    return (true, null, JsonSerializer.Serialize(DeleteTask(entry.LocationDetail), PayloadJson));
                case EntryKind.Wmi:
                    // Unlike the other kinds this uses default serializer options, and
                    // RestoreToSystem reads it back with default options as well.
                    return (true, null, JsonSerializer.Serialize(WmiSubscriptionHelper.RemoveSubscription(entry)));
                case EntryKind.Appx:
                    var (pfn, taskId) = ParseAppxDetail(entry.LocationDetail);
                    // AppX removal only switches the task off; the payload names the package and
                    // task so restore can switch it on again.
                    return AppxStartupTaskHelper.WriteState(pfn, taskId, false)
                        ? (true, null, JsonSerializer.Serialize(new AppxBackup(pfn, taskId), PayloadJson))
                        : (false, $"Не удалось записать состояние задачи AppX {taskId}", null);
                default:
                    return (false, $"Удаление не поддерживается для {entry.Location}", null);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message, null);
        }
    }

    public static (bool success, string? error) RestoreToSystem(RemovedEntry removed)
    {
        // An empty payload cannot be restored, so the call stops before anything is parsed.
        if (string.IsNullOrWhiteSpace(removed.RestorePayload))
            return (false, "Нет данных для восстановления записи");
        try
        {
            var payload = removed.RestorePayload;
            switch (KindOf(removed.Location, removed.LocationDetail))
            {
                case EntryKind.Registry:
                    WriteRegistryValue(JsonSerializer.Deserialize<RegistryValueBackup>(payload, PayloadJson)!);
                    return (true, null);
                case EntryKind.StartupFolder:
                    var file = JsonSerializer.Deserialize<FileBackup>(payload, PayloadJson)!;
                    // Restore refuses to overwrite a file that has come back at the original path,
                    // and it fails when the backup copy is missing.
                    if (File.Exists(file.OriginalPath))
                        return (false, $"Файл уже существует: {file.OriginalPath}");
                    if (!File.Exists(file.BackupPath))
                        return (false, $"Резервная копия не найдена: {file.BackupPath}");
                    // The startup folder may have been deleted since the removal, so it is created
                    // again first.
                    Directory.CreateDirectory(Path.GetDirectoryName(file.OriginalPath)!);
                    File.Move(file.BackupPath, file.OriginalPath);
                    return (true, null);
                case EntryKind.Service:
                    CreateService(JsonSerializer.Deserialize<ServiceBackup>(payload, PayloadJson)!);
                    return (true, null);
                case EntryKind.Task:
                    RegisterTask(JsonSerializer.Deserialize<TaskBackup>(payload, PayloadJson)!);
                    return (true, null);
                case EntryKind.Wmi:
                    // Read with default options, matching how RemoveFromSystem wrote the WMI
                    // payload.
                    WmiSubscriptionHelper.RestoreSubscription(JsonSerializer.Deserialize<WmiSubscriptionPayload>(payload)!);
                    return (true, null);
                case EntryKind.Appx:
                    var appx = JsonSerializer.Deserialize<AppxBackup>(payload, PayloadJson)!;
                    return AppxStartupTaskHelper.WriteState(appx.PackageFamilyName, appx.TaskId, true)
                        ? (true, null)
                        : (false, $"Не удалось записать состояние задачи AppX {appx.TaskId}");
                default:
                    return (false, $"Восстановление не поддерживается для {removed.Location}");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Drops stored entries that a full scan no longer finds. Entries from locations the scan
    /// could not read, entries detected while it ran and entries switched off on purpose
    /// (disabled, blocked, delayed: they are absent from the system by design) are kept. An empty
    /// scan is taken as a failed scan.
    /// </summary>
    public static void CleanupStaleEntries(List<StartupEntry> entries, JsonDataStore store, List<StartupEntry> scan,
        ILogger logger, DateTime startedUtc, IReadOnlyCollection<EntryLocation> failed)
    {
        // Pruning against an empty scan would drop every live entry, so an empty result stops the
        // cleanup.
        if (scan.Count == 0)
        {
            logger.LogWarning("Очистка устаревших записей пропущена: сканирование не вернуло ни одной записи");
            return;
        }

        var removed = 0;
        // Iterates over a copy because matching entries are removed from the list inside the loop.
        foreach (var entry in entries.ToList())
        {
            // Entries from locations the scan failed to read, or detected at or after startedUtc,
            // are not judged by this scan.
            if (failed.Contains(entry.Location) || entry.DetectedAt >= startedUtc) continue;
            if (entry.Status == EntryStatus.Disabled || entry.Status == EntryStatus.Blocked || entry.Status == EntryStatus.Delayed) continue;
            // Entries the scan still contains are kept; only the ones it lacks fall through to
            // removal.
            if (SystemScannerService.VerifyInScan(entry, scan)) continue;

            entries.Remove(entry);
            removed++;
            // Every pruned entry leaves a "Removed" history record with Action "StaleCleanup".
            store.AddHistory(new HistoryEntry
            {
                ChangeType = "Removed",
                EntryName = entry.Name,
                EntryPath = entry.FilePath,
                Location = entry.Location.ToString(),
                Action = "StaleCleanup"
            });
            logger.LogInformation("Запись {Name} ({Location}) больше не найдена в системе и удалена из списка", entry.Name, entry.Location);
        }

        if (removed > 0)
            logger.LogInformation("Очистка устаревших записей: удалено {Count}", removed);
    }

    // ── Identity checks ──

    public static bool IsProtectedProcessName(string name) => SystemProtectionHelper.IsProtectedProcessName(name);

    /// <summary>The StartupMonitor Windows service itself.</summary>
    public static bool IsOwnService(StartupEntry entry)
    {
        // Matched either as the service named StartupMonitor or by the service executable's file
        // name in any location.
        if (entry.Location == EntryLocation.Service && string.Equals(entry.LocationDetail, OwnServiceName, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(FileNameOf(entry), OwnExeNames[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Any autostart entry of this program: the service or the window.</summary>
    public static bool IsSelfEntry(StartupEntry entry)
    {
        if (IsOwnService(entry)) return true;
        var fileName = FileNameOf(entry);
        // The running process path also counts, so a copy of the program under another file name
        // is still seen as this program.
        return OwnExeNames.Any(n => string.Equals(fileName, n, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrEmpty(Environment.ProcessPath) && string.Equals(entry.FilePath, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsProtectedSystemEntry(StartupEntry entry) => SystemProtectionHelper.IsProtectedSystemEntry(entry);

    // ── Processes ──

    /// <summary>
    /// Kills the running processes started from the entry's file. Host processes (svchost,
    /// rundll32…), protected system processes and this program are never touched.
    /// </summary>
    public static void KillProcess(StartupEntry entry)
    {
        try
        {
            // Checked before any process is listed, so this program's own entries never lead to a
            // kill.
            if (IsSelfEntry(entry)) return;
            var path = ExecutableOf(entry);
            // A missing path or a host executable ends the call before any process is looked up.
            if (string.IsNullOrWhiteSpace(path) || SystemProtectionHelper.IsHostProcess(path)) return;
            var name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(name) || IsProtectedProcessName(name)) return;
            // With a directory only processes running from exactly that file are killed; a bare
            // "app.exe" kills every process named "app".
            var hasDirectory = path.Contains('\\') || path.Contains('/');

            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // The service's own process is skipped even when its name matches.
                    if (process.Id == Environment.ProcessId) continue;
                    if (hasDirectory)
                    {
                        var processPath = ProcessMetadataEnricher.TryGetProcessPath(process.Id);
                        // An unreadable process path is null, never equals the entry path, and so
                        // leaves that process alone.
                        if (!string.Equals(processPath, path, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    // A failure on one process is ignored, so the remaining matches are still
                    // killed.
                    try { process.Kill(entireProcessTree: true); } catch { }
                }
            }
        }
        catch
        {
            // Killing is best effort: the removal or disable that follows still runs.
        }
    }

    public static void TerminateAllBlocked(List<StartupEntry> entries)
    {
        // Runs over a snapshot of the blocked entries, so the caller's list may change while this
        // runs.
        foreach (var entry in entries.Where(e => e.Status == EntryStatus.Blocked).ToList())
            KillProcess(entry);
    }

    public static bool HasActiveKillRules(List<BlacklistRule> rules) => rules.Any(IsKillRule);

    /// <summary>
    /// Kills running processes that a kill rule (KillProcess, KillAndRemove, RemoveAndBlock)
    /// matches, by path, wildcard, name, SHA-256 or publisher, as BlacklistManager matches entries.
    /// </summary>
    public static void KillProcessesByRules(IEnumerable<BlacklistRule> rules, ILogger? logger = null)
    {
        // The rules are filtered once; with no kill rule the process list is never read.
        var killRules = rules.Where(IsKillRule).ToList();
        if (killRules.Count == 0) return;
        using var scope = ExecutionProfiler.Measure("Service.KillProcessesByRules");

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // PIDs 0 and 4 are the Idle and System processes, which are skipped together
                    // with this service.
                    if (process.Id <= 4 || process.Id == Environment.ProcessId) continue;
                    var name = process.ProcessName;
                    // ProcessName has no extension, so ".exe" is added for the host check.
                    if (IsProtectedProcessName(name) || SystemProtectionHelper.IsHostProcess(name + ".exe")) continue;

                    string? path = null;
                    var pathRead = false;
                    // The image path is read at most once per process, and only if some rule asks
                    // for it; name rules never read it.
                    string? GetPath()
                    {
                        if (!pathRead) { path = ProcessMetadataEnricher.TryGetProcessPath(process.Id); pathRead = true; }
                        return path;
                    }

                    // The first matching rule decides, and its value is what the log names.
                    var rule = killRules.FirstOrDefault(r => RuleMatchesProcess(r, name, GetPath));
                    if (rule == null) continue;

                    // The whole process tree is killed, so child processes the target started go
                    // with it.
                    process.Kill(entireProcessTree: true);
                    logger?.LogInformation("Чёрный список: процесс {Name} (PID {Pid}) завершён по правилу {Rule}", name, process.Id, rule.Value);
                }
                catch (Exception ex)
                {
                    // Processes that exit or refuse access during the check are logged at debug
                    // level and the loop goes on.
                    logger?.LogDebug(ex, "Чёрный список: не удалось проверить или завершить процесс PID {Pid}", process.Id);
                }
            }
        }
    }

    public static (bool success, string message) SuspendProcess(int pid, string? name)
        => ChangeProcessState(pid, name, suspend: true);

    public static (bool success, string message) ResumeProcess(int pid, string? name)
        => ChangeProcessState(pid, name, suspend: false);

    // ── Enrichment ──

    /// <summary>
    /// Fills what the lists and the rating need: the resolved file path, SHA-256 (when missing,
    /// or always with fullHashScan; big files only then), publisher and resource language from
    /// the version info, the Authenticode signature (unless skipVerify) and the command-line
    /// heuristics. skipNetwork leaves files on network shares unread. resolveVirusTotal makes a
    /// startup-folder shortcut describe the program it starts (target hash and signature, and the
    /// command line when none is known), which is the file hash reputation services know.
    /// </summary>
    public static void ResolveAndEnrichEntry(StartupEntry entry, bool skipVerify = false, bool skipNetwork = true,
        bool resolveVirusTotal = false, bool fullHashScan = false)
    {
        using var scope = ExecutionProfiler.Measure("Service.ResolveAndEnrich");
        // The resolved path is also what is hashed and verified, unless a shortcut target replaces
        // it below.
        var resolved = ResolveFilePath(entry.FilePath, entry.CommandLine);
        // A startup-folder entry's FilePath is the file in the folder itself; disable and remove
        // act on it, so it is never rewritten.
        if (!string.IsNullOrEmpty(resolved) && entry.Location != EntryLocation.StartupFolder)
            entry.FilePath = resolved;

        var target = resolved;
        // Only a startup-folder ".lnk" is followed to its target, and only when resolveVirusTotal
        // is set.
        if (resolveVirusTotal && entry.Location == EntryLocation.StartupFolder
            && string.Equals(Path.GetExtension(entry.FilePath), ".lnk", StringComparison.OrdinalIgnoreCase))
        {
            var (shortcutTarget, arguments) = ReadShortcut(entry.FilePath);
            if (!string.IsNullOrEmpty(shortcutTarget))
            {
                target = shortcutTarget;
                // Example: target "C:\App\app.exe" with arguments "/min" gives the command line
                // "\"C:\App\app.exe\" /min"; a command line that is already set is kept.
                if (string.IsNullOrWhiteSpace(entry.CommandLine))
                    entry.CommandLine = string.IsNullOrWhiteSpace(arguments) ? $"\"{shortcutTarget}\"" : $"\"{shortcutTarget}\" {arguments}";
            }
        }

        // The heuristics use only strings, so ThreatInfo is set even when the file turns out to be
        // unreadable or on a network share.
        entry.ThreatInfo = CliHeuristicAnalyzer.Analyze(entry.CommandLine, entry.FilePath);

        // With skipNetwork a "\\server\share" target is never opened, and hash, publisher and
        // signature stay as they were.
        if (string.IsNullOrEmpty(target) || (skipNetwork && IsNetworkPath(target))) return;
        try
        {
            var info = new FileInfo(target);
            if (!info.Exists) return;

            // The hash is taken when missing, or always on a full scan; in quick mode a 150 MB
            // file with no hash keeps an empty SHA256.
            if (string.IsNullOrEmpty(entry.SHA256) || fullHashScan)
            {
                if (fullHashScan || info.Length <= QuickHashLimitBytes)
                {
                    var hash = BlacklistManager.ComputeSha256(target);
                    if (!string.IsNullOrEmpty(hash)) entry.SHA256 = hash;
                }
            }

            var version = FileVersionInfo.GetVersionInfo(target);
            // Version-info publisher and language fill only empty fields, and a valid signer below
            // overwrites the publisher.
            if (string.IsNullOrWhiteSpace(entry.Publisher) && !string.IsNullOrWhiteSpace(version.CompanyName))
                entry.Publisher = version.CompanyName.Trim();
            if (string.IsNullOrWhiteSpace(entry.Language) && !string.IsNullOrWhiteSpace(version.Language))
                entry.Language = version.Language;

            if (!skipVerify)
            {
                // All four signature fields are overwritten on every verified run, including when
                // the file is unsigned.
                var signature = AuthenticodeVerifier.VerifyFile(target);
                entry.SignatureStatus = signature.Status;
                entry.IsSigned = signature.IsSigned;
                entry.SignerName = signature.SignerName;
                entry.SignatureIssuer = signature.IssuerName;
                // The certificate's subject is the trustworthy publisher name.
                if (signature.IsSigned && !string.IsNullOrWhiteSpace(signature.SignerName))
                    entry.Publisher = signature.SignerName;
            }
        }
        catch
        {
            // An unreadable file leaves the entry as far as it got.
        }
    }

    // ── Kind dispatch ──

    /// <summary>
    /// Registry entries are recognised by their detail ("HKLM\…", "HKCU\…", or a CLSID for the
    /// scanner's context-menu handlers), so every registry location and alias is covered.
    /// </summary>
    private static EntryKind KindOf(EntryLocation location, string? detail)
    {
        // The fixed locations are decided first; everything left is a registry entry only when its
        // detail names a hive or, for context-menu handlers, a CLSID.
        if (location == EntryLocation.StartupFolder) return EntryKind.StartupFolder;
        if (location == EntryLocation.Service || location == EntryLocation.Driver) return EntryKind.Service;
        if (location == EntryLocation.ScheduledTask) return EntryKind.Task;
        if (location == EntryLocation.WmiSubscription) return EntryKind.Wmi;
        if (location == EntryLocation.AppxStartupTask) return EntryKind.Appx;
        if (!string.IsNullOrEmpty(detail)
            && (detail.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)
                || detail.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)
                || (detail.StartsWith('{') && location == EntryLocation.Registry_ShellContextMenuHandlers)))
            return EntryKind.Registry;
        return EntryKind.Unsupported;
    }

    // ── Registry ──

    /// <summary>
    /// Maps a detail to hive, key and value. "HKCU\user\…" (a profile from HKEY_USERS, as the
    /// watchers name it) is resolved back to that profile's SID.
    /// </summary>
    private static (string Hive, string KeyPath, string ValueName) ParseRegistryDetail(EntryLocation location, string detail)
    {
        // For a CLSID the command is the default value (empty value name) of the server key.
        if (detail.StartsWith('{'))
        {
            // Scanner context-menu handler: the server path is the CLSID's default value.
            using var inproc = Registry.ClassesRoot.OpenSubKey($@"CLSID\{detail}\InprocServer32");
            // InprocServer32 is used when it exists, otherwise LocalServer32.
            var server = inproc != null ? "InprocServer32" : "LocalServer32";
            return ("HKCR", $@"CLSID\{detail}\{server}", string.Empty);
        }

        // The hive is the text before the first backslash, upper-cased, so "hklm\…" and "HKLM\…"
        // both map to HKLM.
        var separator = detail.IndexOf('\\');
        var hive = detail[..separator].ToUpperInvariant();
        var rest = detail[(separator + 1)..];
        if (hive == "HKCU")
        {
            // Example: "HKCU\<user>\Software\X\Run\App" becomes HKU with "<sid>\Software\X\Run"
            // and value "App"; a path starting with "Software" stays under HKCU.
            var firstSegment = rest.Split('\\')[0];
            if (!firstSegment.Equals("Software", StringComparison.OrdinalIgnoreCase))
            {
                var profile = WatcherHelper.GetUserProfiles().FirstOrDefault(p => string.Equals(p.username, firstSegment, StringComparison.OrdinalIgnoreCase));
                // When no profile matches, the hive stays HKCU, which RootKey maps to the
                // service's own current user.
                if (!string.IsNullOrEmpty(profile.sid))
                {
                    hive = "HKU";
                    rest = profile.sid + rest[firstSegment.Length..];
                }
            }
        }

        // Active Setup entries name the component key; the command is its StubPath value.
        if (location == EntryLocation.Registry_ActiveSetup)
            return (hive, rest, "StubPath");

        // Example: "HKLM\Software\Microsoft\Windows\CurrentVersion\Run\App" gives key
        // "Software\Microsoft\Windows\CurrentVersion\Run" and value "App".
        var lastSeparator = rest.LastIndexOf('\\');
        return (hive, rest[..lastSeparator], rest[(lastSeparator + 1)..]);
    }

    /// <summary>
    /// Any hive not listed, HKCU included, opens the current user's hive.
    /// </summary>
    private static RegistryKey RootKey(string hive) => hive switch
    {
        "HKLM" => Registry.LocalMachine,
        "HKU" => Registry.Users,
        "HKCR" => Registry.ClassesRoot,
        _ => Registry.CurrentUser
    };

    /// <summary>Reads the raw value (environment variables unexpanded) and deletes it; null if absent.</summary>
    private static RegistryValueBackup? DeleteRegistryValue(StartupEntry entry)
    {
        var (hive, keyPath, valueName) = ParseRegistryDetail(entry.Location, entry.LocationDetail);
        // Opened writable because the value is deleted below; a missing key returns null rather
        // than throwing.
        using var key = RootKey(hive).OpenSubKey(keyPath, writable: true);
        if (key == null) return null;
        // Environment names stay unexpanded, so "%ProgramFiles%\App\app.exe" is kept as written
        // and restored with its ExpandString kind.
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value == null) return null;

        // Strings go to Data and string arrays to MultiData; any other kind, such as a DWORD, is
        // kept as its text in Data.
        var backup = new RegistryValueBackup(hive, keyPath, valueName, key.GetValueKind(valueName),
            value as string ?? (value is string[] ? null : value.ToString()), value as string[]);
        // The value was just read, and a missing value at this point is not an error.
        key.DeleteValue(valueName, throwOnMissingValue: false);
        return backup;
    }

    private static void WriteRegistryValue(RegistryValueBackup backup)
    {
        // CreateSubKey also makes the key again if it was deleted after the backup was taken.
        using var key = RootKey(backup.Hive).CreateSubKey(backup.KeyPath, writable: true);
        // MultiString is written back as an array; every other kind is written as String, or
        // ExpandString when it was expandable.
        if (backup.Kind == RegistryValueKind.MultiString)
            key.SetValue(backup.ValueName, backup.MultiData ?? [], RegistryValueKind.MultiString);
        else
            key.SetValue(backup.ValueName, backup.Data ?? string.Empty,
                backup.Kind == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    /// <summary>An entry disabled before its value was kept is written back from its command line.</summary>
    private static RegistryValueBackup BackupFromCommandLine(StartupEntry entry)
    {
        var (hive, keyPath, valueName) = ParseRegistryDetail(entry.Location, entry.LocationDetail);
        // The command line wins over the file path, and a '%' makes the value expandable, so
        // "%ProgramFiles%\App\app.exe" is written as ExpandString.
        var data = string.IsNullOrEmpty(entry.CommandLine) ? entry.FilePath : entry.CommandLine;
        return new RegistryValueBackup(hive, keyPath, valueName,
            data.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String, data, null);
    }

    // ── Services (WMI Win32_Service / Win32_SystemDriver) ──

    private static string ServiceClass(StartupEntry entry) => entry.Location == EntryLocation.Driver ? "Win32_SystemDriver" : "Win32_Service";

    /// <summary>
    /// Backslashes and single quotes in the name are escaped for the WMI object path; Get throws
    /// when no such service exists.
    /// </summary>
    private static ManagementObject GetService(string serviceClass, string name)
    {
        var service = new ManagementObject($"{serviceClass}.Name='{name.Replace("\\", "\\\\").Replace("'", "\\'")}'");
        service.Get();
        return service;
    }

    /// <summary>
    /// A null result is treated as 0, meaning success; any other return code becomes an exception
    /// that the public callers report.
    /// </summary>
    private static void CheckWmiResult(object? result, string method)
    {
        var code = Convert.ToUInt32(result ?? 0u);
        if (code != 0) throw new InvalidOperationException($"{method}: код ошибки {code}");
    }

    private static void SetServiceStartMode(StartupEntry entry, string startMode)
    {
        using var service = GetService(ServiceClass(entry), entry.LocationDetail);
        // startMode is passed as given, "Disabled" or "Automatic".
        CheckWmiResult(service.InvokeMethod("ChangeStartMode", [startMode]), "ChangeStartMode");
    }

    private static ServiceBackup DeleteService(StartupEntry entry)
    {
        var serviceClass = ServiceClass(entry);
        using var service = GetService(serviceClass, entry.LocationDetail);
        // Each property WMI leaves empty falls back to entry data or a default, so the payload is
        // always complete enough for Create.
        var backup = new ServiceBackup(
            service["Name"]?.ToString() ?? entry.LocationDetail,
            service["DisplayName"]?.ToString() ?? entry.Name,
            service["PathName"]?.ToString() ?? entry.CommandLine,
            service["StartMode"]?.ToString() ?? "Auto",
            service["StartName"]?.ToString(),
            service["ServiceType"]?.ToString() ?? "Own Process",
            service["ErrorControl"]?.ToString() ?? "Normal",
            serviceClass == "Win32_SystemDriver");
        // Stopping is attempted first but its outcome is ignored; only the Delete result is
        // checked.
        try { service.InvokeMethod("StopService", null); } catch { }
        CheckWmiResult(service.InvokeMethod("Delete", null), "Delete");
        return backup;
    }

    private static void CreateService(ServiceBackup backup)
    {
        // The type names read back from WMI are mapped to Create's numeric codes; "Own Process"
        // and unknown names give 16.
        byte serviceType = backup.ServiceType switch
        {
            "Kernel Driver" => 1,
            "File System Driver" => 2,
            "Adapter" => 4,
            "Recognizer Driver" => 8,
            "Share Process" => 32,
            _ => 16
        };
        // "Normal" and unknown names give 1.
        byte errorControl = backup.ErrorControl switch { "Ignore" => 0, "Severe" => 2, "Critical" => 3, _ => 1 };
        // The StartMode property reads back "Auto" while Create is given "Automatic", so the name
        // is translated and an empty mode defaults to Automatic.
        var startMode = backup.StartMode switch { "Auto" => "Automatic", "" => "Automatic", _ => backup.StartMode };

        using var serviceClass = new ManagementClass(backup.IsDriver ? "Win32_SystemDriver" : "Win32_Service");
        // Positional Create arguments: name, display name, path, service type, error control,
        // start mode, desktop interaction, start account, then four left unset.
        var result = serviceClass.InvokeMethod("Create",
            [backup.Name, backup.DisplayName, backup.PathName, serviceType, errorControl, startMode, false, backup.StartName, null, null, null, null]);
        CheckWmiResult(result, "Create");
    }

    // ── Scheduled tasks ──

    private static void SetTaskEnabled(string taskPath, bool enabled)
    {
        using var taskService = new Ts.TaskService();
        // A missing task throws, and the public caller turns that into an error result.
        using var task = taskService.GetTask(taskPath) ?? throw new InvalidOperationException($"Задача не найдена: {taskPath}");
        task.Enabled = enabled;
    }

    private static TaskBackup DeleteTask(string taskPath)
    {
        using var taskService = new Ts.TaskService();
        using var task = taskService.GetTask(taskPath) ?? throw new InvalidOperationException($"Задача не найдена: {taskPath}");
        // Path and XML are read before deletion, since the task object cannot supply them
        // afterwards.
        var backup = new TaskBackup(task.Path, task.Xml);
        using var folder = task.Folder;
        // The task is deleted through its folder by name, and a task that has already gone is
        // ignored.
        folder.DeleteTask(task.Name, exceptionOnNotExists: false);
        return backup;
    }

    private static void RegisterTask(TaskBackup backup)
    {
        using var taskService = new Ts.TaskService();
        // Example: "\Vendor\Updater" gives folder "\Vendor" and name "Updater"; "\Updater" has its
        // separator at 0, so the folder is the root "\".
        var separator = backup.Path.LastIndexOf('\\');
        var folderPath = separator > 0 ? backup.Path[..separator] : "\\";
        var name = backup.Path[(separator + 1)..];

        // A folder that was removed together with its last task is created again under the root.
        var folder = taskService.GetFolder(folderPath) ?? taskService.RootFolder.CreateFolder(folderPath.TrimStart('\\'), exceptionOnExists: false);
        using (folder)
        {
            // The saved XML restores the whole definition, including its triggers, actions and
            // settings.
            var definition = taskService.NewTask();
            definition.XmlText = backup.Xml;
            folder.RegisterTaskDefinition(name, definition);
        }
    }

    // ── AppX ──

    /// <summary>
    /// "TaskId (PackageFolder)" as the watchers write it; the package family name is the folder's
    /// first and last '_' parts, as they compute it.
    /// </summary>
    private static (string PackageFamilyName, string TaskId) ParseAppxDetail(string detail)
    {
        // The last " (" is used, so a task id that itself contains " (" still splits correctly.
        var open = detail.LastIndexOf(" (", StringComparison.Ordinal);
        if (open < 0 || !detail.EndsWith(')'))
            throw new InvalidOperationException($"Неизвестный формат задачи AppX: {detail}");
        var taskId = detail[..open];
        var folder = detail[(open + 2)..^1];
        var parts = folder.Split('_');
        return (parts.Length >= 2 ? parts[0] + "_" + parts[^1] : folder, taskId);
    }

    // ── Processes ──

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    /// <summary>
    /// Access right requested when opening the process; it covers only suspending and resuming.
    /// </summary>
    private const uint ProcessSuspendResume = 0x0800;

    private static (bool success, string message) ChangeProcessState(int pid, string? name, bool suspend)
    {
        string actualName;
        try
        {
            // The current name is read by PID; a PID with no process throws ArgumentException and
            // gets a "not found" message.
            using var process = Process.GetProcessById(pid);
            actualName = process.ProcessName;
        }
        catch (ArgumentException)
        {
            return (false, $"Процесс (PID {pid}) не найден.");
        }

        // The service's own PID is refused before any handle is opened.
        if (pid == Environment.ProcessId)
            return (false, $"Процесс службы StartupMonitor (PID {pid}) нельзя {(suspend ? "приостановить" : "возобновить")}.");
        // Both the live name and the name the caller sent are checked, so either one being
        // protected blocks the change.
        if (IsProtectedProcessName(actualName) || IsProtectedProcessName(name ?? ""))
            return (false, $"Процесс {actualName} является системным и защищён от {(suspend ? "приостановки" : "изменения состояния")}.");

        try
        {
            // A zero handle means the open failed, and the last Win32 error supplies the reason.
            var handle = ProcessMetadataEnricher.OpenProcess(ProcessSuspendResume, false, pid);
            if (handle == IntPtr.Zero)
                return (false, $"Не удалось открыть процесс {actualName} (PID {pid}): {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
            try
            {
                // 0 is success; any other NTSTATUS is reported in hex, for example 0xC0000022.
                var status = suspend ? NtSuspendProcess(handle) : NtResumeProcess(handle);
                if (status != 0)
                    return (false, $"{(suspend ? "NtSuspendProcess" : "NtResumeProcess")} вернул 0x{status:X8} для {actualName} (PID {pid})");
            }
            finally
            {
                // The handle is closed on every path once it has been opened, including when the
                // call reports failure.
                ProcessMetadataEnricher.CloseHandle(handle);
            }
            return (true, suspend
                ? $"Процесс {actualName} (PID {pid}) приостановлен."
                : $"Процесс {actualName} (PID {pid}) возобновлён.");
        }
        catch (Exception ex)
        {
            return (false, $"Не удалось {(suspend ? "приостановить" : "возобновить")} процесс {actualName}: {ex.Message}");
        }
    }

    /// <summary>
    /// A rule with an empty value never kills anything, whatever its action.
    /// </summary>
    private static bool IsKillRule(BlacklistRule rule) =>
        !string.IsNullOrWhiteSpace(rule.Value)
        && (rule.Action == BlacklistAction.KillProcess || rule.Action == BlacklistAction.KillAndRemove || rule.Action == BlacklistAction.RemoveAndBlock);

    private static bool RuleMatchesProcess(BlacklistRule rule, string processName, Func<string?> getPath)
    {
        // Surrounding spaces and quotes are removed first, so "\"notepad.exe\"" compares as
        // notepad.exe.
        var value = rule.Value.Trim().Trim('"');
        // A rule of "notepad" or "notepad.exe" both match the process name "notepad".
        var nameMatches = string.Equals(processName, value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(processName + ".exe", value, StringComparison.OrdinalIgnoreCase);

        if (rule.MatchType == BlacklistMatchType.Name) return nameMatches;
        if (rule.MatchType == BlacklistMatchType.ExactPath || rule.MatchType == BlacklistMatchType.Wildcard)
        {
            // A bare file name (a rule made for a process whose path was unknown) matches by name.
            if (rule.MatchType == BlacklistMatchType.ExactPath && !value.Contains('\\') && !value.Contains('/'))
                return nameMatches;
            var path = getPath();
            // A process whose path cannot be read never matches a path or wildcard rule.
            return !string.IsNullOrEmpty(path) && BlacklistManager.MatchesFilePath(rule, path);
        }
        if (rule.MatchType == BlacklistMatchType.HashSha256)
        {
            var path = getPath();
            // Matching by hash reads the image through the cache, so an unchanged file is hashed
            // only once.
            return !string.IsNullOrEmpty(path) && string.Equals(HashOfProcessImage(path), value, StringComparison.OrdinalIgnoreCase);
        }
        if (rule.MatchType == BlacklistMatchType.PublisherMask)
        {
            var path = getPath();
            if (string.IsNullOrEmpty(path)) return false;
            // The company name is compared whole, ignoring case, and not as a pattern.
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName;
            return !string.IsNullOrWhiteSpace(company) && string.Equals(company.Trim(), value, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static string HashOfProcessImage(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return string.Empty;
        // Size and write time are part of the key, so a replaced file at the same path gets hashed
        // again; example "C:\App\app.exe|524288|<ticks>".
        var key = $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        return ProcessHashCache.GetOrAdd(key, _ => BlacklistManager.ComputeSha256(path));
    }

    // ── Paths ──

    private static string FileNameOf(StartupEntry entry)
    {
        // When no file path is stored, the program part parsed from the command line is used; a
        // name Path cannot handle gives an empty string.
        var path = !string.IsNullOrWhiteSpace(entry.FilePath) ? entry.FilePath : WatcherHelper.ParsePath(entry.CommandLine ?? "");
        try { return Path.GetFileName(path.Trim().Trim('"')); } catch { return string.Empty; }
    }

    /// <summary>The program an entry starts: its file, or for a shortcut or script the command's program.</summary>
    private static string ExecutableOf(StartupEntry entry)
    {
        // A file with an executable extension, or one with no command line, is the program itself;
        // for a shortcut or script the program comes from the command line.
        var path = (entry.FilePath ?? string.Empty).Trim().Trim('"');
        if (WatcherHelper.IsExecutableExtension(Path.GetExtension(path)) || string.IsNullOrWhiteSpace(entry.CommandLine))
            return path;
        return WatcherHelper.ParsePath(entry.CommandLine).Trim('"');
    }

    /// <summary>
    /// "\\server\share\x.exe" counts as network; the "\\?\" and "\\.\" prefixes are local device
    /// paths.
    /// </summary>
    private static bool IsNetworkPath(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal);

    /// <summary>
    /// Turns a stored path or command line into a file path: quotes and environment variables
    /// removed, the kernel forms "\??\" and "\SystemRoot\" and Windows-relative "System32\…"
    /// mapped, bare names looked up in the system folders and PATH (with ".exe" if it has none).
    /// </summary>
    private static string? ResolveFilePath(string? filePath, string? commandLine)
    {
        // The file path is preferred; the command line is parsed only when there is no file path.
        var candidate = !string.IsNullOrWhiteSpace(filePath) ? filePath : WatcherHelper.ParsePath(commandLine ?? string.Empty);
        if (string.IsNullOrWhiteSpace(candidate)) return null;

        // Expands variables before any test, so "%SystemRoot%\x.exe" is checked as a real path.
        candidate = Environment.ExpandEnvironmentVariables(candidate.Trim());
        // A task's FilePath holds its whole action ("program args"): the program part is taken.
        if (!File.Exists(candidate.Trim('"')) && candidate.Contains(' '))
            candidate = WatcherHelper.ParsePath(candidate);
        // Quotes are removed only after the program part has been taken.
        candidate = candidate.Trim('"');
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Example: "\??\C:\Drivers\x.sys" becomes "C:\Drivers\x.sys".
        if (candidate.StartsWith(@"\??\", StringComparison.Ordinal)) candidate = candidate[4..];
        // "\SystemRoot\System32\drivers\x.sys" becomes the Windows folder plus
        // "System32\drivers\x.sys"; a bare "System32\…" is joined to the Windows folder the same
        // way.
        if (candidate.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            candidate = Path.Combine(windowsDirectory, candidate[@"\SystemRoot\".Length..]);
        else if (candidate.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(@"SysWOW64\", StringComparison.OrdinalIgnoreCase))
            candidate = Path.Combine(windowsDirectory, candidate);

        // Rooted paths, and any relative path that contains a backslash, are returned without a
        // search.
        var rooted = (candidate.Length > 2 && candidate[1] == ':') || candidate.StartsWith(@"\\", StringComparison.Ordinal) || Path.IsPathRooted(candidate);
        if (rooted || candidate.Contains('\\')) return candidate;

        // A name with no extension is tried both as given and with ".exe", so "notepad" also finds
        // "notepad.exe".
        var names = Path.HasExtension(candidate) ? [candidate] : new[] { candidate, candidate + ".exe" };
        // Search order: the system directory, the Windows folder, then each rooted PATH entry in
        // order.
        var folders = new[] { Environment.SystemDirectory, windowsDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            .Where(d => !string.IsNullOrWhiteSpace(d) && Path.IsPathRooted(d));
        foreach (var folder in folders)
        {
            foreach (var name in names)
            {
                try
                {
                    var full = Path.Combine(folder, name);
                    if (File.Exists(full)) return full;
                }
                catch { }
            }
        }
        // When nothing is found, the cleaned name is returned as it is, so the caller still gets a
        // non-null value.
        return candidate;
    }

    /// <summary>Reads a .lnk through the Windows Script Host shell object.</summary>
    private static (string? Target, string? Arguments) ReadShortcut(string shortcutPath)
    {
        // A missing WScript.Shell registration gives null here, and the shortcut is then left
        // unresolved.
        var shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: false);
        if (shellType == null) return (null, null);
        object? shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            // CreateShortcut on an existing .lnk path loads that shortcut; it does not create a
            // new file.
            shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [shortcutPath]);
            if (shortcut == null) return (null, null);
            var type = shortcut.GetType();
            var target = type.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
            var arguments = type.InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null) as string;
            // An empty target returns null, so the caller keeps the file's own path.
            return (string.IsNullOrWhiteSpace(target) ? null : target, arguments);
        }
        catch
        {
            return (null, null);
        }
        finally
        {
            // Both COM objects are released in finally, so the references are let go on the
            // failure paths too.
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
}
