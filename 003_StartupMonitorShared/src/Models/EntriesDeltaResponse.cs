using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Response containing delta entries between two revisions.
/// </summary>
public sealed class EntriesDeltaResponse
{
    /// <summary>
    /// Current server revision after delta calculation.
    /// </summary>
    [JsonPropertyName("newRevision")]
    public long NewRevision { get; set; }

    /// <summary>
    /// True if requested client revision is no longer known
    /// and a full refetch is recommended.
    /// </summary>
    [JsonPropertyName("isModified")]
    public bool IsModified { get; set; }

    /// <summary>
    /// Delta entries between clientRevision (exclusive) and newRevision (inclusive).
    /// For now the server can return all entries if IsModified = true.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<StartupEntry>? Entries { get; set; }

    /// <summary>
    /// Used by deserialization; Entries stays null if the JSON has no entries field.
    /// </summary>
    public EntriesDeltaResponse() { }

    /// <summary>
    /// Entries may be null, so consumers must check it before use and check IsModified to decide on
    /// a full refetch.
    /// </summary>
    public EntriesDeltaResponse(long newRevision, bool isModified, List<StartupEntry>? entries = null)
    {
        NewRevision = newRevision;
        IsModified = isModified;
        Entries = entries;
    }
}
