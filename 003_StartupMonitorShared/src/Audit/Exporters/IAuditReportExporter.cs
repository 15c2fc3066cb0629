using StartupMonitor.Shared.Audit.Models;

namespace StartupMonitor.Shared.Audit.Exporters;

/// <summary>Renders an <see cref="AuditReport"/> into one file format, all in memory.</summary>
public interface IAuditReportExporter
{
    /// <summary>Render the report as text.</summary>
    string ExportToString(AuditReport report);

    /// <summary>Render the report as the bytes of the file.</summary>
    byte[] ExportToBytes(AuditReport report);
}
