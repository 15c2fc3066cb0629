namespace StartupMonitor.Shared.Models;

/// <summary>Result of a Kaspersky OpenTIP connection test.</summary>
public class KasperskyTestResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Zone { get; set; }
    public string? Status { get; set; }
}

/// <summary>Kaspersky settings (slice of AppSettings).</summary>
public class KasperskyConfigDto
{
    public bool Enabled { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiUrl { get; set; }
}

public class GetProcessModulesRequest
{
    public int ProcessId { get; set; }
    public bool IncludeHandles { get; set; }
}

/// <summary>Modules (and optionally handles) loaded by one process.</summary>
public class ProcessModulesResponse
{
    public bool Success { get; set; }
    public int ProcessId { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ProcessModuleInfo> Modules { get; set; } = new();
    public List<ProcessHandleInfo> Handles { get; set; } = new();
}

public class ProcessModuleInfo
{
    public string ModuleName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    /// <summary>Load address as hex text.</summary>
    public string BaseAddress { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? FileDescription { get; set; }
    public string? SignerName { get; set; }
    public bool IsSigned { get; set; }
    /// <summary>The module was loaded from a temp folder.</summary>
    public bool IsTempPath { get; set; }
}

public class ProcessHandleInfo
{
    public string Name { get; set; } = string.Empty;
    public string HandleType { get; set; } = string.Empty;
    public string HandleValue { get; set; } = string.Empty;
}

public class SetUserRatingRequest
{
    public string EntryId { get; set; } = string.Empty;
    /// <summary>User rating; the service clamps it.</summary>
    public int Stars { get; set; }
    /// <summary>Drop the user's rating and go back to the AI's.</summary>
    public bool ResetToAi { get; set; }
}
