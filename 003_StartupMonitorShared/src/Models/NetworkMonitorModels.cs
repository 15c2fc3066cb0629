/*
 * Message shapes exchanged about network alerts, AI alert evaluation, firewall rule import and
 * security presets. Records take their values through primary constructors, while the two classes
 * expose settable properties for JSON to fill. The JsonPropertyName attributes fix each wire name,
 * so those names do not depend on the serializer's naming policy.
 */
using System.Text.Json.Serialization;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

public record NetworkAlertsPayload(List<NetworkConnectionAlertDto> Alerts);
public record AlertsEnabledPayload(bool Enabled);
public record FirewallSilentPid0Payload(bool Silent);
public record ResolveNetworkAlertResultPayload(bool Success, string Message);

public record EvaluateNetworkAlertRequest(
    [property: JsonPropertyName("alertId")] string AlertId,
    [property: JsonPropertyName("processName")] string ProcessName,
    [property: JsonPropertyName("processPath")] string ProcessPath,
    [property: JsonPropertyName("remoteAddress")] string RemoteAddress,
    [property: JsonPropertyName("remotePort")] int RemotePort);

public record EvaluateNetworkAlertResponsePayload(
    [property: JsonPropertyName("alertId")] string AlertId,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("blockingRisk")] string BlockingRisk,
    [property: JsonPropertyName("recommendation")] string Recommendation,
    [property: JsonPropertyName("recommendedAction")] string RecommendedAction);

public record AiAutonomousDecisionsPayload(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("mode")] string Mode);

public sealed class ImportFirewallRulesRequest
{
    /// <summary>
    /// Defaults to an empty backup, so a request whose JSON lacks "backup" still has a non-null
    /// Backup.
    /// </summary>
    [JsonPropertyName("backup")]
    public FirewallBackupDto Backup { get; set; } = new();

    [JsonPropertyName("overwriteExisting")]
    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// With more than one public constructor, System.Text.Json uses this parameterless one and then
    /// sets properties through their setters.
    /// </summary>
    public ImportFirewallRulesRequest()
    {
    }

    public ImportFirewallRulesRequest(FirewallBackupDto backup, bool overwriteExisting = false)
    {
        Backup = backup;
        OverwriteExisting = overwriteExisting;
    }
}

public record FirewallImportResultPayload(
    int Imported,
    int Skipped);

public sealed class ApplySecurityPresetRequest
{
    [JsonPropertyName("preset")]
    public SecurityPresetType Preset { get; set; }

    /// <summary>
    /// A second wire name for the same value: JSON with either "preset" or "presetType" sets
    /// Preset, and if both appear the later one wins; serializing writes both.
    /// </summary>
    [JsonPropertyName("presetType")]
    public SecurityPresetType PresetType
    {
        get => Preset;
        set => Preset = value;
    }

    public ApplySecurityPresetRequest()
    {
    }

    public ApplySecurityPresetRequest(SecurityPresetType preset)
    {
        Preset = preset;
    }
}
