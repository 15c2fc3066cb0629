namespace StartupMonitor.UI.Services;

/// <summary>
/// One line of the service or UI log as shown on the logs page (see LogReaderService).
/// </summary>
public class LogEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime Timestamp { get; set; }
    /// <summary>"SERVICE" or "UI".</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>The level as written in the log line (e.g. "INF"); empty for UI lines.</summary>
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string FullLine { get; set; } = string.Empty;
}
