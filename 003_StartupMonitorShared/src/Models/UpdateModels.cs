namespace StartupMonitor.Shared.Models;

/// <summary>The latest release as the update check found it.</summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime ReleaseDate { get; set; }
    /// <summary>Build date of the installer asset, when known.</summary>
    public DateTime? InstallerDate { get; set; }
    /// <summary>Build date of the installed program, when known.</summary>
    public DateTime? InstalledBuildDate { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string ServiceVersion { get; set; } = string.Empty;
    public string? ClientVersion { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public bool IsUpdateAvailableForClient { get; set; }
    public bool IsNewerByDate { get; set; }
}

public class UpdateCheckResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public UpdateInfo? UpdateInfo { get; set; }
}

/// <summary>Download progress pushed to the UI.</summary>
public class UpdateProgressInfo
{
    /// <summary>"Downloading", "Verifying", "Ready" or "Failed".</summary>
    public string Status { get; set; } = string.Empty;
    public int Percent { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public long SpeedBytesPerSec { get; set; }
    public string? ErrorMessage { get; set; }
    public string? DownloadedFilePath { get; set; }
}

/// <summary>Update preferences (slice of AppSettings).</summary>
public record UpdateSettingsPayload(bool AutoCheckUpdates, bool AutoDownloadUpdates, string? SkippedUpdateVersion);
