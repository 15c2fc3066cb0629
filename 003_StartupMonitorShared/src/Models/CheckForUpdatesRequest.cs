using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Minimal request payload for checking updates.
/// </summary>
public sealed class CheckForUpdatesRequest
{
    /// <summary>
    /// Current client version, e.g. "1.0.138.0".
    /// </summary>
    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = null!;

    /// <summary>
    /// Optional UTC build date of the client.
    /// </summary>
    [JsonPropertyName("clientBuildDateUtc")]
    public DateTime? ClientBuildDateUtc { get; set; }

    /// <summary>
    /// Used by deserialization; ClientVersion stays null until the JSON supplies it, despite the
    /// non-null annotation.
    /// </summary>
    public CheckForUpdatesRequest() { }

    /// <summary>
    /// A null build date means the client does not report one.
    /// </summary>
    public CheckForUpdatesRequest(string clientVersion, DateTime? clientBuildDateUtc = null)
    {
        ClientVersion = clientVersion;
        ClientBuildDateUtc = clientBuildDateUtc;
    }
}
