/*
 * Reads the service's rolling log files and the UI debug log from a logs folder under a given
 * directory, turning each text line into a LogEntry with a timestamp, source, level and message.
 * ReadAllLogs takes the newest service logs from FindLatestServiceLogs and parses each with
 * ReadServiceLog. It then adds the UI log parsed by ReadUiLog, sorts everything newest first and
 * caps the result at MaxLines. Both parsers see only the last MaxLines lines of a file, via
 * ReadTail. Lines in no known format are still kept, stamped with today's date. Filter narrows a
 * list by case-insensitive substring search.
 */
using System.IO;
using System.Text.RegularExpressions;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Services;

public static class LogReaderService
{
    /// <summary>
    /// Caps both the lines read from each file and the size of the merged list ReadAllLogs returns.
    /// </summary>
    private const int MaxLines = 2000;

    /// <summary>
    /// Service line: date, time with milliseconds and a UTC offset, a bracketed word level, then
    /// the message. For example "YYYY-MM-DD HH:mm:ss.fff +08:00 [INF] Started" yields the timestamp
    /// text, "INF" and "Started".
    /// </summary>
    private static readonly Regex ServiceLogRegex = new(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+-]\d{2}:\d{2}) \[(\w+)\] (.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The bracketed number is matched but not captured, so it is dropped from the entry.
    /// </summary>
    private static readonly Regex UiLogWithDateRegex = new(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) \[\d+\] (.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Time-of-day-only UI format, with no date.
    /// </summary>
    private static readonly Regex UiLogRegex = new(
        @"^(\d{2}:\d{2}:\d{2}\.\d{3}) \[\d+\] (.*)$",
        RegexOptions.Compiled);

    public static List<LogEntry> ReadAllLogs(string serviceDir)
    {
        var entries = new List<LogEntry>();
        var today = DateTime.Today;

        // 读取最近3个 service-*.log（滚动日志）
        var serviceLogs = FindLatestServiceLogs(serviceDir, 3);
        foreach (var logPath in serviceLogs)
        {
            var logEntries = ReadServiceLog(logPath);
            entries.AddRange(logEntries);
            // This only stops opening further files once the limit is reached, so one file can
            // push the count past MaxLines; the excess is trimmed after sorting.
            if (entries.Count >= MaxLines) break;
        }

        // 读取 ui-debug.log
        var uiLogPath = Path.Combine(serviceDir, "logs", "ui-debug.log");
        if (File.Exists(uiLogPath))
        {
            entries.AddRange(ReadUiLog(uiLogPath, today));
        }

        // 按时间排序（最新的在前）
        entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

        // Trimming after the sort keeps the newest entries.
        if (entries.Count > MaxLines)
            entries = entries.Take(MaxLines).ToList();

        return entries;
    }

    public static string? FindLatestServiceLog(string serviceDir)
    {
        // Returns null when the logs folder is missing or has no service logs.
        return FindLatestServiceLogs(serviceDir, 1).FirstOrDefault();
    }

    public static List<string> FindLatestServiceLogs(string serviceDir, int maxFiles = 3)
    {
        var logsDir = Path.Combine(serviceDir, "logs");
        if (!Directory.Exists(logsDir)) return new List<string>();

        var logs = Directory.GetFiles(logsDir, "service-*.log");
        if (logs.Length == 0) return new List<string>();

        // The names are ordered as strings, so this yields newest first only when file names sort
        // chronologically, such as a fixed-width date suffix.
        return logs
            .OrderByDescending(f => f)
            .Take(maxFiles)
            .ToList();
    }

    public static List<LogEntry> ReadServiceLog(string filePath)
    {
        var entries = new List<LogEntry>();
        if (!File.Exists(filePath)) return entries;

        var today = DateTime.Today;
        var lines = ReadTail(filePath, MaxLines);
        foreach (var raw in lines)
        {
            var match = ServiceLogRegex.Match(raw);
            if (match.Success)
            {
                DateTime timestamp;
                if (DateTimeOffset.TryParse(match.Groups[1].Value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var offset))
                {
                    // Taking DateTime keeps the clock time as written and drops the offset, so
                    // lines with different offsets are compared by their written wall-clock time.
                    timestamp = offset.DateTime;
                }
                else if (!DateTime.TryParse(match.Groups[1].Value, out timestamp))
                {
                    timestamp = today;
                }

                entries.Add(new LogEntry
                {
                    Timestamp = timestamp,
                    Source = "SERVICE",
                    Level = match.Groups[2].Value,
                    Message = match.Groups[3].Value,
                    FullLine = raw
                });
            }
            else
            {
                // Lines that don't match, such as stack-trace continuations, keep an empty level
                // and today's date.
                entries.Add(new LogEntry
                {
                    Timestamp = today,
                    Source = "SERVICE",
                    Level = "",
                    Message = raw,
                    FullLine = raw
                });
            }
        }
        return entries;
    }

    public static List<LogEntry> ReadUiLog(string filePath, DateTime today)
    {
        var entries = new List<LogEntry>();
        if (!File.Exists(filePath)) return entries;

        var lines = ReadTail(filePath, MaxLines);
        foreach (var raw in lines)
        {
            // 新增的带日期格式: "2026-05-03 22:58:48.234 [1234] Message"
            var matchWithDate = UiLogWithDateRegex.Match(raw);
            // If the date pattern matches but parsing fails, the line cannot match the time-only
            // pattern either, since its third character is a digit. It therefore ends up in the
            // raw-line branch.
            if (matchWithDate.Success &&
                DateTime.TryParse(matchWithDate.Groups[1].Value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var fullTimestamp))
            {
                entries.Add(new LogEntry
                {
                    Timestamp = fullTimestamp,
                    Source = "UI",
                    Level = "",
                    Message = matchWithDate.Groups[2].Value,
                    FullLine = raw
                });
                continue;
            }

            // 旧格式: "HH:mm:ss.fff [1234] Message"（向后兼容）
            var match = UiLogRegex.Match(raw);
            if (match.Success)
            {
                if (TimeSpan.TryParse(match.Groups[1].Value, out var time))
                {
                    // 旧格式：假设时间属于 "今天" 或 "之前"
                    // 如果解析出的时间比当前时间还大，说明是昨天的日志
                    var timestamp = today;
                    // The rollback applies only when the caller passes the real current date. At
                    // 09:00, a line stamped 23:30:00.000 is later than now, so it becomes
                    // yesterday at 23:30. Any other date just has the time added.
                    if (today == DateTime.Today)
                    {
                        var currentTime = DateTime.Now.TimeOfDay;
                        if (time > currentTime)
                            timestamp = today.AddDays(-1);
                    }
                    timestamp = timestamp.Add(time);

                    entries.Add(new LogEntry
                    {
                        Timestamp = timestamp,
                        Source = "UI",
                        Level = "",
                        Message = match.Groups[2].Value,
                        FullLine = raw
                    });
                }
                else
                {
                    entries.Add(new LogEntry
                    {
                        Timestamp = today,
                        Source = "UI",
                        Level = "",
                        Message = raw,
                        FullLine = raw
                    });
                }
            }
            else
            {
                entries.Add(new LogEntry
                {
                    Timestamp = today,
                    Source = "UI",
                    Level = "",
                    Message = raw,
                    FullLine = raw
                });
            }
        }
        return entries;
    }

    public static List<LogEntry> Filter(List<LogEntry> entries, string searchText)
    {
        // A blank search returns the same list instance, not a copy.
        if (string.IsNullOrWhiteSpace(searchText)) return entries;

        // Source matching means searching "UI" or "SERVICE" selects all entries from that file
        // type.
        return entries.Where(e =>
            e.FullLine.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            e.Level.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            e.Source.Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static IEnumerable<string> ReadTail(string filePath, int maxLines)
    {
        // Sharing ReadWrite lets the file be read while another process still has it open for
        // writing.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var result = new List<string>();
        string? line;
        // The whole file is read, but only a sliding window of the last maxLines lines is kept.
        // The oldest line is dropped as each new one arrives past the limit.
        while ((line = reader.ReadLine()) != null)
        {
            result.Add(line);
            if (result.Count > maxLines)
                result.RemoveAt(0);
        }
        // The list is fully built before returning, so the reader and stream are closed when this
        // method exits.
        return result;
    }
}
