/*
 * Defines the JSON shapes exchanged for port defence, active bans and network connection alerts,
 * plus connection history and traffic records. Property names are fixed with JsonPropertyName, so
 * the wire format does not depend on the serializer's naming policy. Several classes expose a
 * second JSON name for the same value through a property that only reads and writes another one,
 * so both names appear when serializing and either is accepted when reading. Defaults set in
 * initializers apply to every new instance, including ones the deserializer creates, and stay
 * unless the JSON supplies that field.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models.Firewall;

/// <summary>
/// Per-port settings with defaults of enabled, threshold 5, window unit Minute, a 15-minute ban,
/// escalation on and an empty whitelist.
/// </summary>
public sealed class PortDefenderRuleConfig
{
    [JsonPropertyName("localPort")]
    public int LocalPort { get; set; }

    [JsonPropertyName("processPath")]
    public string ProcessPath { get; set; }

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    [JsonPropertyName("thresholdCount")]
    public int ThresholdCount { get; set; } = 5;

    [JsonPropertyName("windowUnit")]
    public TimeWindowUnit WindowUnit { get; set; } = TimeWindowUnit.Minute;

    [JsonPropertyName("banDurationMinutes")]
    public int BanDurationMinutes { get; set; } = 15;

    [JsonPropertyName("autoEscalate")]
    public bool AutoEscalate { get; set; } = true;

    [JsonPropertyName("whitelistIps")]
    public List<string> WhitelistIps { get; set; } = [];

    public PortDefenderRuleConfig()
    {
    }

    public PortDefenderRuleConfig(
        int localPort,
        string processPath,
        bool isEnabled,
        int thresholdCount,
        TimeWindowUnit windowUnit,
        int banDurationMinutes,
        bool autoEscalate,
        List<string> whitelistIps)
    {
        LocalPort = localPort;
        ProcessPath = processPath;
        IsEnabled = isEnabled;
        ThresholdCount = thresholdCount;
        WindowUnit = windowUnit;
        BanDurationMinutes = banDurationMinutes;
        AutoEscalate = autoEscalate;
        // Stores the caller's list reference itself, so later changes to that list show up in this
        // rule.
        WhitelistIps = whitelistIps;
    }
}

/// <summary>
/// Global settings plus the per-port Rules list; ProtectedPorts starts with one port, and
/// WhitelistIps and Rules start empty.
/// </summary>
public sealed class PortDefenderConfigDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("protectedPorts")]
    public List<int> ProtectedPorts { get; set; } = [3389];

    [JsonPropertyName("maxAttempts")]
    public int MaxAttempts { get; set; } = 10;

    [JsonPropertyName("thresholdCount")]
    public int ThresholdCount
    {
        get => MaxAttempts;
        set => MaxAttempts = value;
    }

    /// <summary>
    /// WindowUnit and WindowSeconds are stored independently; nothing here keeps them consistent.
    /// </summary>
    [JsonPropertyName("windowUnit")]
    public TimeWindowUnit WindowUnit { get; set; } = TimeWindowUnit.Minute;

    [JsonPropertyName("windowSeconds")]
    public int WindowSeconds { get; set; } = 60;

    [JsonPropertyName("banDurationMinutes")]
    public int BanDurationMinutes { get; set; } = 15;

    [JsonPropertyName("autoEscalate")]
    public bool AutoEscalate { get; set; } = true;

    [JsonPropertyName("trustPrivateNetworks")]
    public bool TrustPrivateNetworks { get; set; } = true;

    [JsonPropertyName("isGloballyEnabled")]
    public bool IsGloballyEnabled
    {
        get => Enabled;
        set => Enabled = value;
    }

    [JsonPropertyName("defaultBanDurationMinutes")]
    public int DefaultBanDurationMinutes
    {
        get => BanDurationMinutes;
        set => BanDurationMinutes = value;
    }

    [JsonPropertyName("whitelistIps")]
    public List<string> WhitelistIps { get; set; } = [];

    [JsonPropertyName("rules")]
    public List<PortDefenderRuleConfig> Rules { get; set; } = [];
}

/// <summary>
/// Adds the executable path to the socket data inherited from ProcessNetworkSocket.
/// </summary>
public class TcpSocketInfo : ProcessNetworkSocket
{
    [JsonPropertyName("processPath")]
    public string ProcessPath { get; set; }

    public TcpSocketInfo()
    {
    }

    /// <summary>
    /// Copies each socket field one by one; ProcessPath is null when no path is passed.
    /// </summary>
    public TcpSocketInfo(ProcessNetworkSocket socket, string? processPath = null)
    {
        ProcessId = socket.ProcessId;
        ProcessName = socket.ProcessName;
        Protocol = socket.Protocol;
        LocalAddress = socket.LocalAddress;
        LocalPort = socket.LocalPort;
        RemoteAddress = socket.RemoteAddress;
        RemotePort = socket.RemotePort;
        State = socket.State;
        IsRemotePrivate = socket.IsRemotePrivate;
        ProcessPath = processPath;
    }
}

/// <summary>
/// One ban on an address, with three alias pairs: Port/TargetPort, BannedAtUtc/BanStartedUtc and
/// AttemptCount/AttackRate, each pair sharing one value.
/// </summary>
public sealed class ActiveBanDto
{
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port
    {
        get => TargetPort;
        set => TargetPort = value;
    }

    [JsonPropertyName("targetPort")]
    public int TargetPort { get; set; }

    [JsonPropertyName("targetProcess")]
    public string TargetProcess { get; set; } = string.Empty;

    [JsonPropertyName("protocol")]
    public FirewallProtocol Protocol { get; set; } = FirewallProtocol.Tcp;

    [JsonPropertyName("bannedAtUtc")]
    public DateTime BannedAtUtc
    {
        get => BanStartedUtc;
        set => BanStartedUtc = value;
    }

    [JsonPropertyName("banStartedUtc")]
    public DateTime BanStartedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("expiresAtUtc")]
    public DateTime? ExpiresAtUtc { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("attackRate")]
    public int AttackRate { get; set; }

    [JsonPropertyName("attemptCount")]
    public int AttemptCount
    {
        get => AttackRate;
        set => AttackRate = value;
    }

    [JsonPropertyName("repeatCount")]
    public int RepeatCount { get; set; }

    [JsonPropertyName("ruleName")]
    public string? RuleName { get; set; }

    [JsonPropertyName("isPermanent")]
    public bool IsPermanent => ExpiresAtUtc is null;

    public ActiveBanDto()
    {
    }

    /// <summary>
    /// Leaves Protocol at Tcp and RuleName at null.
    /// </summary>
    public ActiveBanDto(
        string ip,
        int targetPort,
        string targetProcess,
        DateTime banStartedUtc,
        DateTime? expiresAtUtc,
        int attackRate,
        string reason,
        int repeatCount)
    {
        Ip = ip;
        TargetPort = targetPort;
        TargetProcess = targetProcess;
        BanStartedUtc = banStartedUtc;
        ExpiresAtUtc = expiresAtUtc;
        AttackRate = attackRate;
        Reason = reason;
        RepeatCount = repeatCount;
    }
}

public class NetworkConnectionAlertDto
{
    [JsonPropertyName("alertId")]
    public string AlertId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = string.Empty;

    [JsonPropertyName("processPath")]
    public string ProcessPath { get; set; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "TCP";

    [JsonPropertyName("remoteAddress")]
    public string RemoteAddress { get; set; } = string.Empty;

    [JsonPropertyName("remotePort")]
    public int RemotePort { get; set; }

    [JsonPropertyName("detectedAt")]
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The four Ai fields are nullable and stay null unless filled in.
    /// </summary>
    [JsonPropertyName("aiPurpose")]
    public string? AiPurpose { get; set; }

    [JsonPropertyName("aiBlockingRisk")]
    public string? AiBlockingRisk { get; set; }

    [JsonPropertyName("aiRecommendation")]
    public string? AiRecommendation { get; set; }

    [JsonPropertyName("aiRecommendedAction")]
    public string? AiRecommendedAction { get; set; }
}

public class ResolveNetworkAlertRequest
{
    [JsonPropertyName("alertId")]
    public string AlertId { get; set; } = string.Empty;

    [JsonPropertyName("processPath")]
    public string ProcessPath { get; set; } = string.Empty;

    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = string.Empty;

    [JsonPropertyName("remoteAddress")]
    public string RemoteAddress { get; set; } = string.Empty;

    [JsonPropertyName("remotePort")]
    public int RemotePort { get; set; }

    /// <summary>
    /// If the JSON omits resolution, this keeps the enum's default value.
    /// </summary>
    [JsonPropertyName("resolution")]
    public NetworkAlertResolution Resolution { get; set; }
}

public sealed class NetworkConnectionHistoryItem
{
    /// <summary>
    /// Fresh id per instance, in the same format as NetworkConnectionAlertDto.AlertId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Converts only a UTC Kind; Local and Unspecified timestamps are returned as they are, unlike
    /// BootSessionInfo.DisplayDateTime, which converts Unspecified too.
    /// </summary>
    public DateTime LocalTimestamp => Timestamp.Kind == DateTimeKind.Utc
        ? Timestamp.ToLocalTime()
        : Timestamp;

    public string ProcessName { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    public string ProcessPath { get; set; } = string.Empty;

    public string Protocol { get; set; } = "TCP";

    public string LocalAddress { get; set; } = string.Empty;

    public int LocalPort { get; set; }

    public string RemoteAddress { get; set; } = string.Empty;

    public int RemotePort { get; set; }

    public string CountryName { get; set; } = string.Empty;

    public string CountryFlag { get; set; } = "🌐";

    public string Direction { get; set; } = "Outbound";

    public NetworkConnectionVerdict Verdict { get; set; }

    public string Details { get; set; } = string.Empty;
}

/// <summary>
/// BucketCount defaults to 60 when the caller does not give one.
/// </summary>
public sealed record NetworkTrafficHistoryRequest(DateTime FromUtc, DateTime ToUtc, int BucketCount = 60);

public sealed record NetworkTrafficHistoryPoint(DateTime Timestamp, double InboundBps, double OutboundBps, bool HasMeasurement);
