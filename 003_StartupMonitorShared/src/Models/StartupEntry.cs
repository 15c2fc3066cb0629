using System.ComponentModel;
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// One autostart entry as the service finds and keeps it (AppConfig "entries") and sends it raw
/// over the pipe. Property names stay PascalCase: the entry is also written with default options.
/// </summary>
public class StartupEntry : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string CommandLine { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public EntryLocation Location { get; set; }
    public string LocationDetail { get; set; } = string.Empty;
    public EntryStatus Status { get; set; }
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;

    public string? SHA256 { get; set; }
    public CliThreatInfo? ThreatInfo { get; set; }

    /// <summary>AI rating 1..10; 0 means not rated yet.</summary>
    public int AiRating { get; set; }
    public string? AiCategory { get; set; }
    public string? AiRisk { get; set; }
    public string? AiRecommendation { get; set; }
    /// <summary>True when the user set the rating by hand instead of the AI.</summary>
    public bool IsUserRating { get; set; }

    public string? KasperskyZone { get; set; }
    public string? KasperskyDetection { get; set; }
    public string? KasperskyFileStatus { get; set; }

    /// <summary>Set when a blacklist rule blocked the entry.</summary>
    public bool FromBlacklist { get; set; }
    /// <summary>Delay before a delayed entry is launched, in seconds.</summary>
    public int DelaySeconds { get; set; }

    public DigitalSignatureStatus SignatureStatus { get; set; }
    public bool IsSigned { get; set; }
    public string? SignerName { get; set; }
    public string? SignatureIssuer { get; set; }
    public string? Language { get; set; }
    /// <summary>Raw values read from the source (WMI consumer fields, registry values...).</summary>
    public Dictionary<string, string> RawData { get; set; } = new();

    // UI-only state of a snapshot comparison; never persisted.
    [JsonIgnore] public string? SnapshotDiffBadge { get; set; }
    [JsonIgnore] public string? SnapshotDiffColor { get; set; }
    [JsonIgnore] public string? SnapshotDiffTooltip { get; set; }

    /// <summary>The entry runs at startup (neither disabled nor blocked).</summary>
    [JsonIgnore]
    public bool IsEnabled => Status is not (EntryStatus.Disabled or EntryStatus.Blocked);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tells bindings that the file's icon has been loaded: every binding on this entry is read
    /// again, so icon converters bound to FilePath/Location pick up the cached icon.
    /// </summary>
    public void RefreshIcon() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
