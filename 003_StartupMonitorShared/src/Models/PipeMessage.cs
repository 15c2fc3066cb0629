namespace StartupMonitor.Shared.Models;

/// <summary>
/// One message on the pipes: a type and its JSON payload. Frames are '\n'-delimited, so a message
/// is always serialized on one line (never indented).
/// </summary>
public class PipeMessage
{
    public string Type { get; set; } = string.Empty;
    public string? Payload { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
