/*
 * Turns an audit report into comma-separated text. The text has two comment lines with metadata
 * and summary counts, then a startup entries section, then an active processes section when
 * processes are present. ExportToString builds the text row by row and passes every cell through
 * EscapeCsv, so commas, semicolons, quotes, line breaks and leading formula signs in a value end
 * up quoted. ExportToBytes calls ExportToString and puts the UTF-8 preamble bytes in front of the
 * encoded body. The column order of each header line must match the order of its cols array.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using StartupMonitor.Shared.Audit.Models;

namespace StartupMonitor.Shared.Audit.Exporters;

/// <summary>
/// Экспортер аудиторского отчета в формат CSV (разделитель запятая, UTF-8 BOM для совместимости с Excel).
/// </summary>
public class CsvAuditReportExporter : IAuditReportExporter
{
    /// <inheritdoc />
    public string FileExtension => "csv";

    /// <inheritdoc />
    public string ContentType => "text/csv; charset=utf-8";

    /// <inheritdoc />
    public string ExportToString(AuditReport report)
    {
        var builder = new StringBuilder();

        // Заголовок мета-данных в комментариях
        builder.AppendLine($"# Startup Monitor Audit Report; Version={EscapeCsv(report.Metadata.AppVersion)}; Date={EscapeCsv(report.Metadata.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))}; Host={EscapeCsv(report.Metadata.MachineName)}; User={EscapeCsv(report.Metadata.UserName)}; OS={EscapeCsv(report.Metadata.OsDescription)}");
        // The rating is formatted with the invariant culture, so the decimal separator is always a
        // dot on any machine locale: 7.5 prints as 7.5/10, never 7,5/10.
        builder.AppendLine($"# Summary: TotalEntries={report.Summary.TotalStartupEntries}; Enabled={report.Summary.EnabledEntries}; Disabled={report.Summary.DisabledEntries}; Blocked={report.Summary.BlockedEntries}; CLI_Threats={report.Summary.CliThreatsCount}; CIRCL_Alerts={report.Summary.CirclFoundCount}; AvgAiRating={report.Summary.AverageAiRating.ToString("F1", CultureInfo.InvariantCulture)}/10; ActiveProcesses={report.Summary.TotalProcessesCount}");
        builder.AppendLine();

        // Секция с записями автозагрузки
        builder.AppendLine("--- STARTUP ENTRIES ---");
        // There are nineteen header names, and each row's cols array below holds nineteen values
        // in the same order, so adding a column means changing both together.
        builder.AppendLine("Name,Publisher,Status,Location,LocationDetail,FilePath,CommandLine,SHA256,DetectedAt,AiRating,AiCategory,AiRisk,KasperskyZone,KasperskyDetection,HasCliThreat,CliThreatLevel,CliThreatBadge,CliThreatIndicators,AiRecommendation");

        foreach (var e in report.StartupEntries)
        {
            // Indicators are joined with "; ", so any non-empty result contains a semicolon and
            // EscapeCsv will quote it. A null ThreatInfo or an empty list gives an empty cell.
            string indicators = e.ThreatInfo?.Indicators != null && e.ThreatInfo.Indicators.Count > 0
                ? string.Join("; ", e.ThreatInfo.Indicators)
                : string.Empty;

            // An AiRating of zero or less is written as an empty cell rather than 0. A missing
            // ThreatInfo yields False and None, so entries without analysis still fill every
            // column. DetectedAt is converted to local time before formatting.
            var cols = new[]
            {
                EscapeCsv(e.Name),
                EscapeCsv(e.Publisher),
                EscapeCsv(e.Status.ToString()),
                EscapeCsv(e.Location.ToString()),
                EscapeCsv(e.LocationDetail),
                EscapeCsv(e.FilePath),
                EscapeCsv(e.CommandLine),
                EscapeCsv(e.SHA256),
                EscapeCsv(e.DetectedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                EscapeCsv(e.AiRating > 0 ? e.AiRating.ToString() : string.Empty),
                EscapeCsv(e.AiCategory),
                EscapeCsv(e.AiRisk),
                EscapeCsv(e.KasperskyZone),
                EscapeCsv(e.KasperskyDetection),
                EscapeCsv(e.ThreatInfo?.HasThreat == true ? "True" : "False"),
                EscapeCsv(e.ThreatInfo?.ThreatLevel.ToString() ?? "None"),
                EscapeCsv(e.ThreatInfo?.BadgeText),
                EscapeCsv(indicators),
                EscapeCsv(e.AiRecommendation)
            };

            // Cells are joined with plain commas; only the quoting done by EscapeCsv keeps an
            // embedded comma from splitting a cell.
            builder.AppendLine(string.Join(",", cols));
        }

        // Секция с активными процессами (если таковые прикреплены и список не пуст)
        if (report.ActiveProcesses != null && report.ActiveProcesses.Count > 0)
        {
            // An empty line separates the two sections. The whole section is left out when the
            // process list is null or empty.
            builder.AppendLine();
            builder.AppendLine("--- ACTIVE PROCESSES ---");
            builder.AppendLine("PID,ParentPID,ProcessName,Publisher,CPU_Percent,Memory_MB,Disk_KBs,Network_KBs,IsFromStartup,StartupLocation,IsSuspended,IsService,IsSystemProcess,IsBlocked,HasThreat,ThreatLevel,ThreatBadge,CommandLine,FilePath");

            foreach (var p in report.ActiveProcesses)
            {
                // Bytes are converted to mebibytes and rounded to one decimal, e.g. a working set
                // of 52428800 bytes gives 50.0.
                double memMb = Math.Round(p.WorkingSetBytes / (1024.0 * 1024.0), 1);
                // The disk rate is read plus write bytes per second, expressed in KiB: 1536 + 512
                // bytes/s gives 2.0.
                double diskKbs = Math.Round((p.DiskReadBytesPerSec + p.DiskWriteBytesPerSec) / 1024.0, 1);
                double netKbs = Math.Round(p.NetworkBytesPerSec / 1024.0, 1);

                var cols = new[]
                {
                    EscapeCsv(p.ProcessId.ToString()),
                    EscapeCsv(p.ParentProcessId.ToString()),
                    EscapeCsv(p.ProcessName),
                    EscapeCsv(p.Publisher),
                    EscapeCsv(p.CpuUsagePercent.ToString("F1", CultureInfo.InvariantCulture)),
                    EscapeCsv(memMb.ToString("F1", CultureInfo.InvariantCulture)),
                    EscapeCsv(diskKbs.ToString("F1", CultureInfo.InvariantCulture)),
                    EscapeCsv(netKbs.ToString("F1", CultureInfo.InvariantCulture)),
                    EscapeCsv(p.IsFromStartup ? "True" : "False"),
                    EscapeCsv(p.StartupLocation?.ToString() ?? string.Empty),
                    EscapeCsv(p.IsSuspended ? "True" : "False"),
                    EscapeCsv(p.IsService ? "True" : "False"),
                    EscapeCsv(p.IsSystemProcess ? "True" : "False"),
                    EscapeCsv(p.IsBlocked ? "True" : "False"),
                    EscapeCsv(p.ThreatInfo?.HasThreat == true ? "True" : "False"),
                    EscapeCsv(p.ThreatInfo?.ThreatLevel.ToString() ?? "None"),
                    EscapeCsv(p.ThreatInfo?.BadgeText),
                    EscapeCsv(p.CommandLine),
                    EscapeCsv(p.FilePath)
                };

                builder.AppendLine(string.Join(",", cols));
            }
        }

        return builder.ToString();
    }

    /// <inheritdoc />
    public byte[] ExportToBytes(AuditReport report)
    {
        // The body is built once as a string and then encoded; Encoding.UTF8.GetBytes does not add
        // a preamble by itself.
        string csv = ExportToString(report);
        byte[] bodyBytes = Encoding.UTF8.GetBytes(csv);
        // Выпускаем с UTF-8 BOM для корректного открытия в Microsoft Excel
        byte[] preamble = Encoding.UTF8.GetPreamble();
        // The result is the three-byte UTF-8 byte order mark followed by the body, so its length
        // is 3 plus the body length.
        byte[] result = new byte[preamble.Length + bodyBytes.Length];
        System.Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
        System.Buffer.BlockCopy(bodyBytes, 0, result, preamble.Length, bodyBytes.Length);
        return result;
    }

    /// <summary>Экранировать и сохранить значение ячейки CSV (с защитой от CSV Injection/Formula Malware).</summary>
    public static string EscapeCsv(string? value)
    {
        // Null and empty values both become an empty, unquoted cell.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Если ячейка содержит спецсимволы - оборачиваем в кавычки и экранируем двойные кавычки
        bool isSpecialChar = value.Contains(',') || value.Contains(';') || value.Contains('"') || value.Contains('\r') || value.Contains('\n') ||
                             value.StartsWith('=') || value.StartsWith('+') || value.StartsWith('-') || value.StartsWith('@');

        // Any special character forces the whole value into double quotes; values without one are
        // returned unchanged at the end.
        if (isSpecialChar)
        {
            // Экранируем двойные кавычки в содержимом
            string escaped = value.Replace("\"", "\"\"");

            // Защита от CSV Injection (Formula Malware): добавляем одинарную кавычку перед математическими символами
            if (escaped.StartsWith('=') || escaped.StartsWith('+') || escaped.StartsWith('-') || escaped.StartsWith('@'))
            {
                // Example: =SUM(A1) becomes "'=SUM(A1)". A negative number such as -5 also gains
                // the apostrophe and becomes "'-5".
                escaped = "'" + escaped;
            }

            // Example: a"b becomes "a""b" because each inner quote is doubled before the value is
            // wrapped.
            return $"\"{escaped}\"";
        }

        return value;
    }
}
