using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

/// <summary>Notice of an action taken on an entry (Action is a code such as "delayedSet" or "update_available").</summary>
public record ActionNoticePayload(string? Name, string Action);

/// <summary>An application path for the firewall app actions.</summary>
public record FirewallAppActionPayload(string Path, string? Reason = null);

public record SecurityPresetResultPayload(SecurityPresetType Preset, int AppliedCount, bool Success, string Message);

public record KillProcessPayload(int ProcessId, string? ProcessName = null);
public record SuspendProcessPayload(int ProcessId, string? ProcessName = null);
public record BlockProcessPayload(int ProcessId, string FilePath, string? ProcessName = null);

public record CpuThrottlePayload(bool Enabled, int Threshold);
public record StrictModePayload(bool Enabled);

/// <summary>AI settings (slice of AppSettings).</summary>
public record AiConfigPayload(string ApiKey, string ApiUrl, string Model);
public record TestAiResultPayload(bool Success, string Message);
