/*
 * Reads boot-performance records from the Windows Diagnostics-Performance event log and turns them
 * into boot session and boot slowdown models. Each public read method queries the log newest-first
 * with an XPath filter and reads up to a caller-given number of records. Each record goes through
 * a parser that reads the record's EventData values into a name-keyed dictionary and maps them
 * onto a model. Failures on a single record are logged at Debug level and skipped. Failures on the
 * whole log are logged as warnings, and whatever was collected before the failure is returned.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models.BootTime;

namespace StartupMonitor.Service.Services.BootTime;

/// <summary>
/// Читает события Microsoft-Windows-Diagnostics-Performance/Operational.
/// Event ID 100 — BootPerfDiagnostics: общее время загрузки системы.
/// Event ID 101-110 — BootDegradation*: деградация (какой драйвер/приложение тормозит старт).
/// </summary>
public class WindowsDiagnosticsLogReader
{
    /// <summary>
    /// Both queries use this log, so renaming it affects sessions and degradation events together.
    /// </summary>
    private const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";
    private readonly ILogger _logger;

    public WindowsDiagnosticsLogReader(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Прочитать последние N событий запуска (Event ID 100 — BootPerfDiagnostics).
    /// </summary>
    public List<BootSessionInfo> ReadBootSessions(int maxSessions = 20)
    {
        var sessions = new List<BootSessionInfo>();

        try
        {
            // ReverseDirection returns the newest records first, so the loop below keeps the most
            // recent boots.
            var query = new EventLogQuery(LogName, PathType.LogName,
                "*[System[(EventID=100)]]")
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);

            // The limit counts records read, not sessions added: a record that fails to parse
            // still uses a slot. A maxSessions of zero or below returns an empty list.
            for (var i = 0; i < maxSessions; i++)
            {
                // ReadEvent returns null once the query has no more matches, which ends the loop
                // early. Each record is disposed after it is parsed.
                using var record = reader.ReadEvent();
                if (record is null)
                    break;

                // Catching here means one malformed record is skipped instead of discarding the
                // sessions already read.
                try
                {
                    var session = ParseEvent100(record);
                    if (session is not null)
                        sessions.Add(session);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Ошибка разбора события 100 запуска системы");
                }
            }
        }
        catch (EventLogNotFoundException)
        {
            // This method and the ones below return the partial list built before the exception,
            // or an empty list if the log could not be opened.
            _logger.LogWarning("Журнал событий '{LogName}' не найден в системе", LogName);
        }
        catch (UnauthorizedAccessException)
        {
            _logger.LogWarning("Нет доступа к чтению журнала событий '{LogName}'", LogName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось прочитать события запуска из '{LogName}'", LogName);
        }

        return sessions;
    }

    /// <summary>
    /// Прочитать последние события деградации запуска (Event ID 101-110).
    /// </summary>
    public List<BootDegradationEvent> ReadDegradationEvents(int maxEvents = 50)
    {
        var events = new List<BootDegradationEvent>();

        try
        {
            // IDs 104 to 106 and 110 also match this filter, but the category switch maps them to
            // Unknown.
            var query = new EventLogQuery(LogName, PathType.LogName,
                "*[System[(EventID >= 101 and EventID <= 110)]]")
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);

            for (var i = 0; i < maxEvents; i++)
            {
                using var record = reader.ReadEvent();
                if (record is null)
                    break;

                try
                {
                    var deg = ParseDegradationEvent(record);
                    if (deg is not null)
                        events.Add(deg);
                }
                catch (Exception ex)
                {
                    // record is still in scope here, so the failing event's ID can be logged.
                    _logger.LogDebug(ex, "Ошибка разбора события деградации {Id}", record.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // This single catch covers a missing log and denied access as well, unlike the
            // separate cases in ReadBootSessions.
            _logger.LogWarning(ex, "Не удалось прочитать события деградации старта из '{LogName}'", LogName);
        }

        return events;
    }

    // -------------------------------------------------------------------------
    // Парсинг Event 100: BootPerfDiagnostics
    // EventData содержит XML-элементы с таймингами загрузки.
    // -------------------------------------------------------------------------

    private static BootSessionInfo? ParseEvent100(EventRecord record)
    {
        var xml = record.ToXml();

        // The element name must carry the event schema namespace. A bare "EventData" would never
        // match and every record would return null.
        var eventData = XDocument.Parse(xml).Root?.Element(
            "{http://schemas.microsoft.com/win/2004/08/events/event}EventData");
        if (eventData is null)
            return null;

        // Names are matched without regard to case. If a name appears twice, the last value wins.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in eventData.Elements())
        {
            var name = element.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(name))
                data[name] = element.Value;
        }

        // Fields that are missing or not integers become 0, so 0 can mean either "absent" or a
        // real zero. A missing TimeCreated falls back to the current UTC time.
        return new BootSessionInfo
        {
            Timestamp = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
            BootInstance = ParseInt(data, "SystemBootInstance"),
            BootTimeMs = ParseLong(data, "BootTime"),
            MainPathBootTimeMs = ParseLong(data, "MainPathBootTime"),
            PostBootTimeMs = ParseLong(data, "BootPostBootTime"),
            KernelInitTimeMs = ParseLong(data, "BootKernelInitTime"),
            DriverInitTimeMs = ParseLong(data, "BootDriverInitTime"),
            CriticalServicesInitTimeMs = ParseLong(data, "BootCriticalServicesInitTime"),
            UserProfileInitTimeMs = ParseLong(data, "BootUserProfileProcessingTime"),
            ExplorerInitTimeMs = ParseLong(data, "BootExplorerInitTime"),
            StartupAppsCount = ParseInt(data, "BootNumStartupApps"),
            IsRebootAfterInstall = string.Equals(
                data.GetValueOrDefault("BootIsRebootAfterInstall"), "true",
                StringComparison.OrdinalIgnoreCase)
        };
    }

    // -------------------------------------------------------------------------
    // Парсинг Event 101-110: BootDegradation*
    // -------------------------------------------------------------------------

    private static BootDegradationEvent? ParseDegradationEvent(EventRecord record)
    {
        var xml = record.ToXml();

        var eventData = XDocument.Parse(xml).Root?.Element(
            "{http://schemas.microsoft.com/win/2004/08/events/event}EventData");
        if (eventData is null)
            return null;

        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in eventData.Elements())
        {
            var name = element.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(name))
                data[name] = element.Value;
        }

        // For example, ID 102 becomes Driver, 107 and 108 both become GroupPolicy, and 105 becomes
        // Unknown.
        var category = record.Id switch
        {
            101 => BootDegradationCategory.Application,
            102 => BootDegradationCategory.Driver,
            103 => BootDegradationCategory.Service,
            107 or 108 => BootDegradationCategory.GroupPolicy,
            109 => BootDegradationCategory.Device,
            _ => BootDegradationCategory.Unknown
        };

        // Fallback order: trimmed Name, then trimmed FriendlyName, then "Event {id}". If Name is
        // blank and FriendlyName is missing, ID 101 gives "Event 101". If FriendlyName is only
        // whitespace, the result is an empty string.
        var displayName = data.GetValueOrDefault("Name")?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(displayName))
            displayName = data.GetValueOrDefault("FriendlyName")?.Trim() ?? $"Event {record.Id}";

        return new BootDegradationEvent
        {
            EventId = record.Id,
            Category = category,
            Name = displayName,
            FriendlyName = data.GetValueOrDefault("FriendlyName")?.Trim(),
            Path = data.GetValueOrDefault("Path")?.Trim(),
            Publisher = data.GetValueOrDefault("CompanyName")?.Trim(),
            Version = data.GetValueOrDefault("Version")?.Trim(),
            TotalTimeMs = ParseLong(data, "TotalTime"),
            DegradationTimeMs = ParseLong(data, "DegradationTime"),
            Timestamp = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow
        };
    }

    // -------------------------------------------------------------------------
    // Вспомогательные методы
    // -------------------------------------------------------------------------

    private static int ParseInt(Dictionary<string, string> dict, string key)
    {
        // Returns 0 when the key is missing or the text is not a plain invariant-culture integer.
        // Surrounding whitespace and a sign are accepted, but "1,234" or a value past int range
        // gives 0.
        return dict.TryGetValue(key, out var v) &&
               int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : 0;
    }

    private static long ParseLong(Dictionary<string, string> dict, string key)
    {
        // Same rules as ParseInt but with long range, so durations that overflow int still parse.
        return dict.TryGetValue(key, out var v) &&
               long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : 0L;
    }
}
