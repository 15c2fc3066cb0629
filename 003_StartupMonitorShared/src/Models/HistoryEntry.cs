/*
 * Records one logged change to a startup entry, with its change type, name, path, location and
 * action, under snake_case JSON names; a new id and the UTC time are set at construction.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

public class HistoryEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("change_type")]
    public string ChangeType { get; set; } = string.Empty;

    [JsonPropertyName("entry_name")]
    public string EntryName { get; set; } = string.Empty;

    [JsonPropertyName("entry_path")]
    public string EntryPath { get; set; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Not serialized; a deserialized time can arrive with Unspecified kind, and that case is
    /// treated as UTC before conversion to local time.
    /// </summary>
    [JsonIgnore]
    public DateTime LocalTimestamp => Timestamp.Kind switch
    {
        DateTimeKind.Utc    => Timestamp.ToLocalTime(),
        DateTimeKind.Local  => Timestamp,
        _                   => DateTime.SpecifyKind(Timestamp, DateTimeKind.Utc).ToLocalTime(),
    };

    /// <summary>
    /// Every member is a string or a DateTime, so this shallow copy shares nothing that can be
    /// changed.
    /// </summary>
    public HistoryEntry Clone() => (HistoryEntry)MemberwiseClone();
}
