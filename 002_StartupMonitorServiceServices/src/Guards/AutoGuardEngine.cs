using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Guards;

/// <summary>One auto-guard policy that a new entry broke.</summary>
public sealed record AutoGuardMatch(string PolicyKey, string RuleTitle, string Description);

/// <summary>
/// Auto-guard policies for newly detected entries, each switched on by its guard_block_* setting.
/// The engine only judges; WatcherHelper.AddOrUpdate acts on the result (block in "EnforceBlock"
/// mode, otherwise a history warning).
/// </summary>
public static class AutoGuardEngine
{
    private static readonly string[] TempFolders =
    [
        @"\appdata\local\temp\",
        @"\windows\temp\",
        @"\temp\",
        @"\tmp\"
    ];

    private static readonly string[] ScriptExtensions =
        [".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".bat", ".cmd"];

    private static readonly string[] ScriptHosts =
        ["powershell", "pwsh", "wscript", "cscript", "mshta"];

    /// <summary>Returns the first enabled policy the entry breaks, or null.</summary>
    public static AutoGuardMatch? Evaluate(StartupEntry entry, AppSettings settings)
    {
        var path = entry.FilePath ?? string.Empty;
        var commandLine = entry.CommandLine ?? string.Empty;

        if (settings.GuardBlockTempPath && IsInTempFolder(path))
        {
            return new AutoGuardMatch("TempPath", "Запуск из временной папки",
                $"Файл автозапуска находится во временной папке: {path}");
        }

        if (settings.GuardBlockScripts && IsScript(path, commandLine))
        {
            return new AutoGuardMatch("Scripts", "Автозапуск скрипта",
                $"Запись запускает скрипт или интерпретатор скриптов: {(string.IsNullOrEmpty(commandLine) ? path : commandLine)}");
        }

        if (settings.GuardBlockDangerousCli)
        {
            var threat = entry.ThreatInfo ?? CliHeuristicAnalyzer.Analyze(commandLine, path);
            if (threat.HasThreat && threat.ThreatLevel >= CliThreatLevel.High)
            {
                return new AutoGuardMatch("DangerousCli", "Опасная командная строка",
                    string.IsNullOrEmpty(threat.Description) ? string.Join("; ", threat.Indicators) : threat.Description);
            }
        }

        if (settings.GuardBlockNewServices && (entry.Location == EntryLocation.Service || entry.Location == EntryLocation.Driver))
        {
            return new AutoGuardMatch("NewServices", "Новая служба",
                $"Обнаружена новая служба с автозапуском: {entry.LocationDetail}");
        }

        if (settings.GuardBlockUnsigned && IsUnsigned(entry, path))
        {
            return new AutoGuardMatch("Unsigned", "Неподписанный файл",
                $"Файл не имеет цифровой подписи: {path}");
        }

        return null;
    }

    private static bool IsInTempFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var normalized = Environment.ExpandEnvironmentVariables(path).Replace('/', '\\').ToLowerInvariant();
        var tempPath = Path.GetTempPath().Replace('/', '\\').ToLowerInvariant();
        return normalized.StartsWith(tempPath, StringComparison.Ordinal) || TempFolders.Any(normalized.Contains);
    }

    private static bool IsScript(string path, string commandLine)
    {
        var extension = Path.GetExtension(path.Trim('"'));
        if (ScriptExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return true;
        var host = Path.GetFileNameWithoutExtension(WatcherHelper.ParsePath(string.IsNullOrEmpty(commandLine) ? path : commandLine));
        return ScriptHosts.Contains(host, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Watchers enrich entries without verifying signatures, so the file is checked here (the
    /// verifier caches by path and write time). A missing or unreadable file is not judged.
    /// </summary>
    private static bool IsUnsigned(StartupEntry entry, string path)
    {
        if (entry.SignatureStatus == DigitalSignatureStatus.NotSigned) return true;
        if (entry.IsSigned || string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\")) return false;
        return AuthenticodeVerifier.VerifyFile(path).Status == DigitalSignatureStatus.NotSigned;
    }
}
