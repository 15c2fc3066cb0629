/*
 * Decides whether a startup entry is hit by a blacklist rule and applies that rule's action.
 * Matching runs through the static IsMatchStatic, which the store calls as a predicate.
 * IsMatchStatic excludes protected system entries and host-process paths, then dispatches on the
 * rule's match type to exact, wildcard, publisher or hash comparisons. ApplyBlacklistAction then
 * marks the entry blocked, optionally kills and removes it, persists the change and notifies pipe
 * clients.
 */
using System.Security.Cryptography;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StartupMonitor.Service.Services;

public class BlacklistManager
{
    /// <summary>
    /// Store that holds the rule list. MatchEntry searches it, while ApplyBlacklistAction writes to
    /// the store passed in as an argument.
    /// </summary>
    private readonly JsonDataStore _store;

    public BlacklistManager(JsonDataStore store)
    {
        _store = store;
    }

    public BlacklistRule? MatchEntry(StartupEntry entry)
    {
        // The rule search itself is done by the store, with IsMatchStatic as the test applied to
        // each candidate rule.
        return _store.FindBlacklistRule(rule => IsMatchStatic(rule, entry));
    }

    /// <summary>Применить действие правила чёрного списка к записи.</summary>
    public void ApplyBlacklistAction(StartupEntry entry, BlacklistRule? rule, JsonDataStore store, NotificationService notifications)
    {
        // Nothing changes for a null rule or a protected system entry: the status, flags and store
        // all stay as they were.
        if (rule == null) return;
        if (SystemProtectionHelper.IsProtectedSystemEntry(entry))
            return;

        entry.Status = EntryStatus.Blocked;
        entry.FromBlacklist = true;

        // Only KillAndRemove touches the system. For any other action, the entry is just saved as
        // Blocked and reported.
        if (rule.Action == BlacklistAction.KillAndRemove)
        {
            EntryOperations.KillProcess(entry);
            // The backup returned by the removal becomes the RemovedEntry's restore payload. A
            // null backup is stored as an empty string.
            var (success, error, backup) = EntryOperations.RemoveFromSystem(entry);
            if (success)
            {
                store.AddRemovedEntry(new RemovedEntry
                {
                    OriginalEntryId = entry.Id,
                    Name = entry.Name,
                    FilePath = entry.FilePath,
                    Publisher = entry.Publisher,
                    Location = entry.Location,
                    LocationDetail = entry.LocationDetail,
                    DetectedAt = entry.DetectedAt,
                    RestorePayload = backup ?? ""
                });
                store.UpdateEntry(entry);
                notifications.Enqueue(new PipeMessage { Type = "BlacklistMatch", Payload = JsonSerializer.Serialize(entry) });
            }
        }
        else
        {
            store.UpdateEntry(entry);
            notifications.Enqueue(new PipeMessage { Type = "BlacklistMatch", Payload = JsonSerializer.Serialize(entry) });
        }

        // Runs on every path past the early returns, including a failed removal, so pipe clients
        // always get a change signal.
        StartupMonitor.Service.Pipe.PipeServer.NotifyExternalEntriesChanged();
    }

    public static bool IsMatchStatic(BlacklistRule rule, StartupEntry entry)
    {
        if (rule == null || entry == null) return false;
        if (string.IsNullOrWhiteSpace(rule.Value)) return false;
        if (SystemProtectionHelper.IsProtectedSystemEntry(entry)) return false;

        // For Service/Task: check LocationDetail as exact match first,
        // then fall back to host-process protection for FilePath
        if (entry.Location is EntryLocation.Service or EntryLocation.Task)
        {
            if (!string.IsNullOrWhiteSpace(entry.LocationDetail))
            {
                // For services and tasks, a rule naming the service or task exactly matches even
                // when the binary is a host process. Surrounding whitespace and case are ignored.
                if (string.Equals(entry.LocationDetail.Trim(), rule.Value?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // For system locations: never match by FilePath basename
            // (e.g. C:\Windows\System32\svchost.exe would match rule svchost.exe)
            if (SystemProtectionHelper.IsHostProcess(entry.FilePath)) return false;
        }

        // Block matching svchost.exe / rundll32.exe by FilePath basename
        // (unless the rule explicitly targeted a named service/task)
        if (SystemProtectionHelper.IsHostProcess(entry.FilePath))
        {
            // Outside services and tasks, an entry whose path is a host process is never hit by a
            // rule whose value is itself a host-process name. For example, a Run key launching
            // rundll32.exe is not matched by the rule "rundll32.exe".
            if (!string.IsNullOrWhiteSpace(rule.Value) && SystemProtectionHelper.IsHostProcess(rule.Value))
                return false;
        }

        // PublisherMask and HashSha256 compare the whole value case-insensitively, with no
        // wildcards. A Path rule also matches the LocationDetail the UI blocks registry entries by.
        return rule.MatchType switch
        {
            BlacklistMatchType.ExactPath => MatchesFilePath(rule, entry.FilePath)
                || string.Equals(entry.LocationDetail, rule.Value, StringComparison.OrdinalIgnoreCase),
            BlacklistMatchType.Wildcard => MatchesFilePath(rule, entry.FilePath),
            BlacklistMatchType.PublisherMask => !string.IsNullOrWhiteSpace(entry.Publisher)
                && string.Equals(entry.Publisher, rule.Value, StringComparison.OrdinalIgnoreCase),
            BlacklistMatchType.HashSha256 => !string.IsNullOrWhiteSpace(entry.SHA256)
                && string.Equals(entry.SHA256, rule.Value, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    public static bool MatchesFilePath(BlacklistRule rule, string filePath)
    {
        // An empty path or empty rule value never matches. Match types other than ExactPath and
        // Wildcard are never path rules.
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(rule.Value)) return false;
        return rule.MatchType switch
        {
            BlacklistMatchType.ExactPath => string.Equals(filePath, rule.Value, StringComparison.OrdinalIgnoreCase),
            BlacklistMatchType.Wildcard => TryWildcardMatch(filePath, rule.Value),
            _ => false
        };
    }

    public static bool TryWildcardMatch(string input, string pattern)
    {
        try
        {
            var regexPattern = WildcardToRegex(pattern);
            // IgnoreCase plus the anchors make "*.exe" match "C:\Tools\app.EXE". An invalid
            // pattern, or a match running past 250 ms, throws and is reported as no match.
            return Regex.IsMatch(input, regexPattern,
                RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }
        catch { return false; }
    }

    private static string WildcardToRegex(string pattern)
    {
        // Escaping first keeps every other character literal. "C:\Tools\*.exe" becomes
        // "^C:\\Tools\\.*\.exe$": * matches any run of characters and ? matches exactly one.
        var escaped = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
        return "^" + escaped + "$";
    }

    public static string ComputeSha256(string filePath)
    {
        if (!File.Exists(filePath)) return string.Empty;
        try
        {
            using var stream = File.OpenRead(filePath);
            var hash = SHA256.HashData(stream);
            // Produces 64 lowercase hex characters. A missing or unreadable file yields an empty
            // string, which the HashSha256 branch never matches.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch { return string.Empty; }
    }
}
