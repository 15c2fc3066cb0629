namespace StartupMonitor.Service.Services.VirusScan;

/// <summary>A parsed Kaspersky OpenTIP response for a single SHA256.</summary>
public sealed class KasperskyResult
{
    /// <summary>Red, Yellow, Green or Grey.</summary>
    public string Zone { get; set; } = "Grey";
    public string FileStatus { get; set; } = string.Empty;
    public string DetectionName { get; set; } = string.Empty;
    public int? HitsCount { get; set; }
    public string? Signer { get; set; }
    public string? DescriptionUrl { get; set; }
    /// <summary>Whether the service returned a usable response about the file.</summary>
    public bool IsFound { get; set; }
}
