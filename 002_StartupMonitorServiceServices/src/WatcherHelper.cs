/*
 * Enumerates the user registry hives that are loaded, decides what happens to each detected
 * startup entry, and parses startup command lines into executable paths. AddOrUpdate is the
 * central pipeline: it reads settings once, then tries a fixed sequence of branches (paused, self
 * entry, previously removed, strict-mode lockdown, auto-guard policy, store or modify, follow-up
 * blacklist or disable). Each branch writes to the store, history and notification queue as it
 * goes. The parsing helpers share IsExecutableExtension to decide where a path ends.
 * ComputeStableId hashes an entry's location and name into a short id.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

public static class WatcherHelper
{
    public static List<(string sid, string username)> GetUserProfiles()
    {
        // Stays null if reading the process identity throws, in which case no hive is excluded as
        // the service's own.
        string? localSid = null;
        try
        {
            localSid = WindowsIdentity.GetCurrent().User?.Value;
        }
        catch { }

        var profiles = new List<(string sid, string username)>();
        try
        {
            // HKEY_USERS lists only hives that are currently loaded, so users without a loaded
            // hive are not returned.
            using var userKey = Registry.Users;
            foreach (var sid in userKey.GetSubKeyNames())
            {
                // Keeps only SIDs with the account-domain prefix used for real user accounts, so
                // built-in system hives are skipped. The per-user "_Classes" companion hives are
                // dropped so each user appears once.
                if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase) ||
                    sid.Contains("_Classes", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (localSid != null && sid.Equals(localSid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var username = sid;
                try
                {
                    var securityIdentifier = new SecurityIdentifier(sid);
                    username = securityIdentifier.Translate(typeof(NTAccount)).Value;
                    var parts = username.Split('\\');
                    username = parts[parts.Length - 1];
                }
                catch { }
                profiles.Add((sid, username));
            }
        }
        catch { }

        return profiles;
    }

    /// <summary>
    /// Order matters: a paused monitor records nothing, and self entries bypass removal, lockdown
    /// and policy checks. True is returned when the entry is newly stored.
    /// </summary>
    public static bool AddOrUpdate(JsonDataStore store, NotificationService notifications, StartupEntry entry, BlacklistRule? matchedRule = null, BlacklistManager? blacklist = null)
    {
        var settings = store.GetSettings();
        if (settings.IsMonitoringPaused)
        {
            return false;
        }

        if (EntryOperations.IsSelfEntry(entry))
        {
            if (store.AddEntry(entry, true))
            {
                Pipe.PipeServer.NotifyExternalEntriesChanged();
                return true;
            }
            return false;
        }

        // A hit here means this entry id was removed earlier and has now reappeared on the system.
        var checkRemoved = store.GetRemovedEntryByOriginalId(entry.Id);
        if (checkRemoved != null)
        {
            // A lockdown record is dropped once strict mode is off, and control falls through so
            // the entry is handled as a fresh detection.
            if (string.Equals(checkRemoved.RemovalReason, "LockdownBlocked", StringComparison.OrdinalIgnoreCase) && !settings.StrictMode)
            {
                store.RemoveRemovedEntryByOriginalId(entry.Id);
            }
            else
            {
                // Any other removed record is enforced again. The process is killed only for a
                // RemoveAndBlock rule or a lockdown record while strict mode is on.
                if (matchedRule != null && matchedRule.Action == BlacklistAction.RemoveAndBlock)
                {
                    EntryOperations.KillProcess(entry);
                }
                else if (string.Equals(checkRemoved.RemovalReason, "LockdownBlocked", StringComparison.OrdinalIgnoreCase) && settings.StrictMode)
                {
                    EntryOperations.KillProcess(entry);
                }

                var removeResult = EntryOperations.RemoveFromSystem(entry);
                if (removeResult.success)
                {
                    // The existing record is refreshed with the new restore payload and path
                    // before being stored again, so a later restore uses the latest removal.
                    checkRemoved.RestorePayload = removeResult.payload ?? "";
                    checkRemoved.FilePath = entry.FilePath;
                    store.AddRemovedEntry(checkRemoved);
                    notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new ActionNoticePayload(entry.Name ?? "", "removedAgain")) });
                }

                // The entry leaves the active list and false is returned even when system removal
                // failed.
                store.RemoveEntry(entry.Id);
                Pipe.PipeServer.NotifyExternalEntriesChanged();
                return false;
            }
        }

        // Strict mode and policy checks apply only to ids not already stored; known entries go
        // straight to the update path.
        var exists = store.EntryExists(entry.Id);
        if (!exists && settings.StrictMode)
        {
            // Protected system entries are stored even under strict mode.
            if (EntryOperations.IsProtectedSystemEntry(entry))
            {
                if (store.AddEntry(entry, true))
                {
                    Pipe.PipeServer.NotifyExternalEntriesChanged();
                    return true;
                }
                return false;
            }

            // The removal result's success is not checked here; its payload, or "" when null, is
            // saved either way.
            EntryOperations.KillProcess(entry);
            var removeResult = EntryOperations.RemoveFromSystem(entry);

            // Id is the first 8 hex characters of a new GUID. OriginalEntryId links back to the
            // entry so the lookup above finds it on the next detection.
            var removedEntry = new RemovedEntry
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                OriginalEntryId = entry.Id,
                Name = entry.Name,
                Location = entry.Location,
                LocationDetail = entry.LocationDetail,
                FilePath = entry.FilePath,
                RemovedAt = DateTime.UtcNow,
                DetectedAt = entry.DetectedAt,
                RestorePayload = removeResult.payload ?? "",
                RemovalReason = "LockdownBlocked"
            };

            store.AddRemovedEntry(removedEntry);
            store.AddHistory(new HistoryEntry
            {
                ChangeType = "BlockedByLockdown",
                EntryName = entry.Name,
                EntryPath = entry.FilePath,
                Location = entry.Location.ToString()
            });

            notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new ActionNoticePayload(entry.Name ?? "", "lockdownBlocked")) });
            return false;
        }

        if (!exists)
        {
            // A null result means no policy matched and the entry is stored normally.
            var policyMatch = Guards.AutoGuardEngine.Evaluate(entry, settings);
            if (policyMatch != null)
            {
                // Any mode other than EnforceBlock, including null, only records a warning and
                // still stores the entry.
                var isEnforce = string.Equals(settings.AutoGuardMode, "EnforceBlock", StringComparison.OrdinalIgnoreCase);
                
                if (isEnforce)
                {
                    EntryOperations.KillProcess(entry);
                    var removeResult = EntryOperations.RemoveFromSystem(entry);

                    // The reason carries the policy key, so it never equals "LockdownBlocked". A
                    // reappearance is therefore re-removed by the branch above regardless of
                    // strict mode.
                    var removedEntry = new RemovedEntry
                    {
                        Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                        OriginalEntryId = entry.Id,
                        Name = entry.Name,
                        Location = entry.Location,
                        LocationDetail = entry.LocationDetail,
                        FilePath = entry.FilePath,
                        RemovedAt = DateTime.UtcNow,
                        DetectedAt = entry.DetectedAt,
                        RestorePayload = removeResult.payload ?? "",
                        RemovalReason = $"AutoGuardBlocked:{policyMatch.PolicyKey}"
                    };

                    store.AddRemovedEntry(removedEntry);
                    store.AddHistory(new HistoryEntry
                    {
                        ChangeType = "BlockedByPolicy",
                        EntryName = entry.Name,
                        EntryPath = entry.FilePath,
                        Location = entry.Location.ToString(),
                        Action = policyMatch.RuleTitle
                    });

                    notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new ActionNoticePayload(entry.Name ?? "", $"policyBlocked:{policyMatch.PolicyKey}")) });
                    return false;
                }
                else
                {
                    // Informational mode
                    store.AddHistory(new HistoryEntry
                    {
                        ChangeType = "PolicyWarning",
                        EntryName = entry.Name,
                        EntryPath = entry.FilePath,
                        Location = entry.Location.ToString(),
                        Action = $"{policyMatch.RuleTitle}: {policyMatch.Description}"
                    });
                }
            }
        }

        // When AddEntry reports false, the id is treated as already known and the stored copy is
        // compared for a command-line change.
        var added = store.AddEntry(entry, true);
        if (added)
        {
            Pipe.PipeServer.NotifyExternalEntriesChanged();
            store.AddHistory(new HistoryEntry
            {
                ChangeType = "Added",
                EntryName = entry.Name,
                EntryPath = entry.FilePath,
                Location = entry.Location.ToString(),
                Action = "Detected"
            });
        }
        else
        {
            var existing = store.FindEntry(e => e.Id == entry.Id);
            // Only a command-line difference counts as a modification; FilePath is copied along
            // but a path change alone is not detected. ThreatInfo comes from the incoming entry or
            // is recomputed from the stored values.
            if (existing != null && existing.CommandLine != entry.CommandLine)
            {
                existing.CommandLine = entry.CommandLine;
                existing.FilePath = entry.FilePath;
                existing.ThreatInfo = entry.ThreatInfo ?? Shared.Helpers.CliHeuristicAnalyzer.Analyze(existing.CommandLine, existing.FilePath);
                store.UpdateEntry(existing);
                Pipe.PipeServer.NotifyExternalEntriesChanged();
                store.AddHistory(new HistoryEntry
                {
                    ChangeType = "Modified",
                    EntryName = existing.Name,
                    EntryPath = existing.FilePath,
                    Location = existing.Location.ToString(),
                    Action = "ParametersChanged"
                });
                notifications.Enqueue(new PipeMessage { Type = "EntryModified", Payload = JsonSerializer.Serialize(existing) });
            }
        }

        // Re-reads the stored instance so its FromBlacklist and Status drive the follow-up action,
        // not the incoming entry's fields.
        var existingEntry = store.FindEntry(e => e.Id == entry.Id);
        if (existingEntry?.FromBlacklist == true && matchedRule != null && matchedRule.Action == BlacklistAction.RemoveAndBlock && blacklist != null)
        {
            blacklist.ApplyBlacklistAction(existingEntry, matchedRule, store, notifications);
        }
        else if (existingEntry != null && existingEntry.Status == EntryStatus.Disable)
        {
            // A stored Disable status is applied to the system again each time the entry is seen.
            EntryOperations.DisableFromSystem(existingEntry);
            notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new ActionNoticePayload(existingEntry.Name ?? "", "autoDisabled")) });
            notifications.Enqueue(new PipeMessage { Type = "EntryModified", Payload = JsonSerializer.Serialize(existingEntry) });
        }

        // True only for a newly stored entry; a modified existing entry still returns false.
        return added;
    }

    public static string ParsePath(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;
        var cmd = commandLine.Trim();

        // Quoted form returns the text inside the first pair of quotes, e.g. "\"C:\Program
        // Files\a.exe\" -x" gives C:\Program Files\a.exe. With no closing quote, or empty quotes,
        // the trimmed string is returned with its quote.
        if (cmd.StartsWith('"'))
        {
            int endQuote = cmd.IndexOf('"', 1);
            if (endQuote > 1)
            {
                return cmd.Substring(1, endQuote - 1);
            }
            return cmd;
        }
        else
        {
            int spaceIndex = cmd.IndexOf(' ');
            if (spaceIndex <= 0) return cmd;

            var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            
            // First pass looks for a token with a drive colon or %variable% and an executable
            // extension, ignoring text after a comma. Example: "rundll32.exe C:\x\y.dll,Entry"
            // skips rundll32.exe (no colon) and returns C:\x\y.dll.
            for (int i = 0; i < parts.Length; i++)
            {
                var candidate = parts[i];
                int commaIndex = candidate.IndexOf(',');
                if (commaIndex > 0)
                {
                    candidate = candidate.Substring(0, commaIndex);
                }

                if (candidate.Contains(':') || candidate.Contains('%'))
                {
                    string extension = Path.GetExtension(candidate.AsSpan()).ToString();
                    if (IsExecutableExtension(extension))
                    {
                        return candidate;
                    }
                }
            }

            // Second pass rebuilds an unquoted path with spaces by joining tokens. It stops at a
            // switch, or after a token ending in an executable extension when the next token is a
            // switch or does not look like a path. Example: "C:\Program Files\App\app.exe --min"
            // joins the first two tokens and stops at --min.
            var path = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                // Indexing [0] is safe because empty tokens were removed. Runs of spaces collapse
                // to one, and if no executable is reached, every token before the first switch is
                // returned.
                if (i > 0 && (parts[i][0] == '-' || parts[i][0] == '/'))
                {
                    break;
                }

                if (path.Length > 0) path.Append(' ');
                path.Append(parts[i]);

                string extension = Path.GetExtension(path.ToString().AsSpan()).ToString();
                
                if (IsExecutableExtension(extension))
                {
                    if (i + 1 < parts.Length)
                    {
                        var next = parts[i + 1];
                        if (next[0] == '-' || next[0] == '/' || 
                           (!next.Contains('\\') && !next.Contains('/') && !next.Contains(':') && !next.Contains('%')))
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            
            return path.ToString();
        }
    }

    public static bool LooksLikeCommand(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        
        // Redirect-style values starting with '>' are never treated as commands.
        if (value.TrimStart().StartsWith('>')) return false;

        // Leading @, &, ~ and + prefixes are stripped before the first token is taken.
        var trimmed = value.Trim().TrimStart('@', '&', '~', '+');
        if (trimmed.Length == 0) return false;

        string candidate;
        if (trimmed.StartsWith('"'))
        {
            int endQuote = trimmed.IndexOf('"', 1);
            candidate = endQuote > 1 ? trimmed.Substring(1, endQuote - 1) : trimmed;
        }
        else
        {
            int spaceIndex = trimmed.IndexOf(' ');
            candidate = spaceIndex > 0 ? trimmed.Substring(0, spaceIndex) : trimmed;
        }

        int commaIndex = candidate.IndexOf(',');
        string finalCandidate = commaIndex > 0 ? candidate.Substring(0, commaIndex) : candidate;
        var extension = Path.GetExtension(finalCandidate);

        // Path-like candidates (colon, leading backslash or %variable%) pass when extensionless or
        // executable, including .dll, e.g. "C:\x\foo.dll,Run" is true. Bare names need an
        // executable extension other than .dll, so "notepad.exe /a" is true and "foo.dll" is
        // false.
        if (candidate.Contains(':') || candidate.StartsWith('\\') || candidate.Contains('%'))
        {
            return extension.Length == 0 || IsExecutableExtension(extension);
        }

        return IsExecutableExtension(extension) && 
               !finalCandidate.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    public static string? GetActiveSetupStubPath(RegistryKey componentKey)
    {
        // A missing value or a non-string value, such as binary data, becomes null here and yields
        // null.
        var stubPath = componentKey.GetValue("StubPath") as string;
        if (string.IsNullOrWhiteSpace(stubPath)) return null;
        if (stubPath.StartsWith('>')) return null;
        if (!LooksLikeCommand(stubPath)) return null;
        return stubPath;
    }

    public static string ComputeStableId(StartupEntry entry)
    {
        // Only location, detail and name are hashed, so an entry whose command or file path
        // changes keeps the same id. Different names in the same location give different ids.
        string hashInput = $"{(int)entry.Location}|{entry.LocationDetail}|{entry.Name}";
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(hashInput));
        // Keeps the first 12 lowercase hex characters, that is 48 bits of the SHA-256 digest.
        return Convert.ToHexString(hash).ToLowerInvariant()[..12];
    }

    public static bool IsExecutableExtension(string ext)
    {
        // Compares case-insensitively against extensions with their leading dot, as
        // Path.GetExtension returns them; an empty extension is never executable.
        return ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".com", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".scr", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".bat", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase);
    }

    public static string ParseServicePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var cmd = path.Trim();
        // Unlike ParsePath, unquoted input is simply cut at the first space, e.g. "svc.exe -k
        // group" gives svc.exe.
        if (cmd.StartsWith('"'))
        {
            int endQuote = cmd.IndexOf('"', 1);
            if (endQuote > 1)
            {
                return cmd.Substring(1, endQuote - 1);
            }
            return cmd;
        }
        else
        {
            int spaceIndex = cmd.IndexOf(' ');
            if (spaceIndex > 0)
            {
                return cmd.Substring(0, spaceIndex);
            }
            return cmd;
        }
    }

    public static EntryLocation GetLocationFromKeyPath(string keyPath)
    {
        // Order decides overlaps: a path containing both RunOnce and Policies maps to RunOnce,
        // while "RunServicesOnce" does not contain "RunOnce" and maps to RunServices. Unmatched
        // paths default to Run.
        if (keyPath.Contains("RunOnce", StringComparison.OrdinalIgnoreCase)) return EntryLocation.RunOnce;
        if (keyPath.Contains("Policies", StringComparison.OrdinalIgnoreCase)) return EntryLocation.Policies;
        if (keyPath.Contains("RunServices", StringComparison.OrdinalIgnoreCase)) return EntryLocation.RunServices;
        return EntryLocation.Run;
    }
}
