using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Request for /api/startup/entries/delta endpoint.
/// Client sends the last known revision.
/// </summary>
public sealed class EntriesRevisionRequest
{
    /// <summary>
    /// Last known entries revision on the client.
    /// </summary>
    [JsonPropertyName("clientRevision")]
    public long ClientRevision { get; set; }

    /// <summary>
    /// Used by deserialization; a request without clientRevision is read as revision 0.
    /// </summary>
    public EntriesRevisionRequest() { }

    public EntriesRevisionRequest(long clientRevision)
    {
        ClientRevision = clientRevision;
    }
}
