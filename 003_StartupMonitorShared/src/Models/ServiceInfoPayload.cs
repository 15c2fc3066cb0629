namespace StartupMonitor.Shared.Models;

/// <summary>
/// Payload pro informace o běžící službě.
/// </summary>
public record ServiceInfoPayload(
    int Pid,
    string Version,
    string ScmStatus,
    DateTime StartTime,
    TimeSpan Uptime,
    bool IsPaused);
