using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using StartupMonitor.Shared.Audit.Exporters;
using StartupMonitor.Shared.Audit.Models;

namespace StartupMonitor.Shared.Audit;

/// <summary>
/// Фасад-генератор аудиторских документов.
/// Инкапсулирует рендеринг через переиспользуемые статические экземпляры экспортеров.
/// </summary>
public static class AuditReportGenerator
{
    /// <summary>
    /// Lazy's default thread-safe mode creates each exporter at most once, on first use. The single
    /// instance is shared by all callers and threads, so exporters must not keep per-call state.
    /// </summary>
    private static readonly Lazy<HtmlAuditReportExporter> HtmlExporterInstance = new(() => new HtmlAuditReportExporter());
    private static readonly Lazy<CsvAuditReportExporter> CsvExporterInstance = new(() => new CsvAuditReportExporter());
    private static readonly Lazy<JsonAuditReportExporter> JsonExporterInstance = new(() => new JsonAuditReportExporter());

    /// <summary>Доступ к статическому экземпляру HTML-экспортера.</summary>
    public static HtmlAuditReportExporter HtmlExporter => HtmlExporterInstance.Value;

    /// <summary>Доступ к статическому экземпляру CSV-экспортера.</summary>
    public static CsvAuditReportExporter CsvExporter => CsvExporterInstance.Value;

    /// <summary>Доступ к статическому экземпляру JSON-экспортера.</summary>
    public static JsonAuditReportExporter JsonExporter => JsonExporterInstance.Value;

    /// <summary>Сгенерировать строку с полным HTML-аудитом.</summary>
    public static string GenerateHtml(AuditReport report)
        => HtmlExporter.ExportToString(report);

    /// <summary>Сгенерировать строку с CSV-аудитом.</summary>
    public static string GenerateCsv(AuditReport report)
        => CsvExporter.ExportToString(report);

    /// <summary>Сгенерировать строку с JSON-аудитом.</summary>
    public static string GenerateJson(AuditReport report)
        => JsonExporter.ExportToString(report);

    /// <summary>Сгенерировать массив байтов HTML.</summary>
    public static byte[] GenerateHtmlBytes(AuditReport report)
        => HtmlExporter.ExportToBytes(report);

    /// <summary>Сгенерировать массив байтов CSV.</summary>
    public static byte[] GenerateCsvBytes(AuditReport report)
        => CsvExporter.ExportToBytes(report);

    /// <summary>Сгенерировать массив байтов JSON.</summary>
    public static byte[] GenerateJsonBytes(AuditReport report)
        => JsonExporter.ExportToBytes(report);

    /// <summary>Получить экспортер по строковому идентификатору формата ("html", "csv", "json" или переданному расширению/имени файла).</summary>
    public static IAuditReportExporter GetExporter(string formatOrExtension)
    {
        // Matching is case- and whitespace-insensitive, with an optional leading dot: " .HTM"
        // becomes "htm". A name like "report.csv" reaches the default arm and throws. A null
        // argument throws NullReferenceException.
        var ext = formatOrExtension.Trim().TrimStart('.').ToLowerInvariant();
        // Unknown formats throw NotSupportedException instead of falling back to a default
        // exporter.
        return ext switch
        {
            "html" or "htm" => HtmlExporter,
            "csv" => CsvExporter,
            "json" => JsonExporter,
            _ => throw new NotSupportedException($"Формат экспорта '{formatOrExtension}' не поддерживается.")
        };
    }

    /// <summary>Выполнить экспорть по формату/расширению в строку.</summary>
    public static string Export(AuditReport report, string formatOrExtension)
        => GetExporter(formatOrExtension).ExportToString(report);

    /// <summary>Выполнить экспорть по формату/расширению в байты.</summary>
    public static byte[] ExportBytes(AuditReport report, string formatOrExtension)
        => GetExporter(formatOrExtension).ExportToBytes(report);
}
