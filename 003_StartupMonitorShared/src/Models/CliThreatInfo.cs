/*
 * Carries the result of a command-line threat check: a flag, a level, badge text, a description
 * and a list of indicator strings, all under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

public class CliThreatInfo
{
    [JsonPropertyName("hasThreat")]
    public bool HasThreat { get; set; }

    [JsonPropertyName("threatLevel")]
    public CliThreatLevel ThreatLevel { get; set; }

    [JsonPropertyName("badgeText")]
    public string BadgeText { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("indicators")]
    public List<string> Indicators { get; set; } = new();
}
