/*
 * Holds the application's persisted settings, each property bound to a snake_case JSON key, with
 * initializers giving the value used when a key is missing from the file. Most members are flags,
 * numbers and strings, but the port-defender config, the active ban list and the three firewall
 * lists are reference objects. Clone copies everything shallowly and then rebuilds those objects,
 * so a copy can be edited without touching the original's collections.
 */
using System.Text.Json.Serialization;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Shared.Models;

public class AppSettings
{
    // Настройки по умолчанию
    [JsonPropertyName("notify_on_new_entry")] public bool NotifyOnNewEntry { get; set; } = true;
    [JsonPropertyName("strict_mode")] public bool StrictMode { get; set; }
    [JsonPropertyName("is_monitoring_paused")] public bool IsMonitoringPaused { get; set; }
    [JsonPropertyName("start_with_windows")] public bool StartWithWindows { get; set; } = true;
    [JsonPropertyName("minimize_to_tray")] public bool MinimizeToTray { get; set; } = true;
    [JsonPropertyName("cpu_throttle_enabled")] public bool CpuThrottleEnabled { get; set; }
    /// <summary>
    /// Read together with CpuThrottleEnabled; no range is checked here, so any int from the file is
    /// accepted as is.
    /// </summary>
    [JsonPropertyName("cpu_throttle_threshold")] public int CpuThrottleThreshold { get; set; } = 70;
    [JsonPropertyName("auto_block_on_remove")] public bool AutoBlockOnRemove { get; set; }
    /// <summary>
    /// Defaults to 30 and is not validated, so zero or negative values from the file pass through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("history_days")] public int HistoryDays { get; set; } = 30;
    /// <summary>
    /// A free string rather than an enum, so an unknown value still deserializes and the default is
    /// "all".
    /// </summary>
    [JsonPropertyName("filter")] public string Filter { get; set; } = "all";
    [JsonPropertyName("ai_api_key")] public string AiApiKey { get; set; } = string.Empty;
    [JsonPropertyName("ai_api_url")] public string AiApiUrl { get; set; } = "https://api.groq.com/openai/v1/chat/completions";
    [JsonPropertyName("ai_model")] public string AiModel { get; set; } = "openai/gpt-oss-120b";
    [JsonPropertyName("kill_on_disable")] public bool KillOnDisable { get; set; }
    [JsonPropertyName("telegram_enabled")] public bool TelegramEnabled { get; set; }
    [JsonPropertyName("telegram_bot_token")] public string TelegramBotToken { get; set; } = string.Empty;
    [JsonPropertyName("telegram_chat_id")] public string TelegramChatId { get; set; } = string.Empty;
    [JsonPropertyName("telegram_api_url")] public string TelegramApiUrl { get; set; } = "https://api.telegram.org";
    [JsonPropertyName("discord_webhook_enabled")] public bool DiscordWebhookEnabled { get; set; }
    [JsonPropertyName("discord_webhook_url")] public string DiscordWebhookUrl { get; set; } = string.Empty;

    [JsonPropertyName("remote_notify_on_new_entry")] public bool RemoteNotifyOnNewEntry { get; set; } = true;
    [JsonPropertyName("remote_notify_on_threat")] public bool RemoteNotifyOnThreat { get; set; } = true;
    [JsonPropertyName("remote_notify_on_blocked")] public bool RemoteNotifyOnBlocked { get; set; } = true;

    [JsonPropertyName("kaspersky_enabled")] public bool KasperskyEnabled { get; set; } = true;
    [JsonPropertyName("kaspersky_api_key")] public string KasperskyApiKey { get; set; } = "<KASPERSKY_API_KEY>";
    [JsonPropertyName("kaspersky_api_url")] public string KasperskyApiUrl { get; set; } = "https://opentip.kaspersky.com/api/v1/search/hash";
    [JsonPropertyName("hash_lookup_url")] public string HashLookupUrl { get; set; } = "https://hashlookup.circl.lu/api/lookup/sha256/";

    [JsonPropertyName("guard_block_temp_path")] public bool GuardBlockTempPath { get; set; }
    [JsonPropertyName("guard_block_unsigned")] public bool GuardBlockUnsigned { get; set; }
    [JsonPropertyName("guard_block_scripts")] public bool GuardBlockScripts { get; set; }
    [JsonPropertyName("guard_block_dangerous_cli")] public bool GuardBlockDangerousCli { get; set; }
    [JsonPropertyName("guard_block_new_services")] public bool GuardBlockNewServices { get; set; }
    /// <summary>
    /// Stored as text, not an enum, so any string deserializes; the default is "AuditOnly".
    /// </summary>
    [JsonPropertyName("auto_guard_mode")] public string AutoGuardMode { get; set; } = "AuditOnly";

    [JsonPropertyName("auto_check_updates")] public bool AutoCheckUpdates { get; set; } = true;
    [JsonPropertyName("update_release_url")] public string UpdateReleaseUrl { get; set; } = "https://api.github.com/repos/example-owner/SM/releases/latest";
    [JsonPropertyName("update_release_fallback_url")] public string UpdateReleaseFallbackUrl { get; set; } = "https://api.github.com/repos/example-owner/Startup-Monitor/releases/latest";
    [JsonPropertyName("auto_download_updates")] public bool AutoDownloadUpdates { get; set; }
    /// <summary>
    /// Nullable, so a settings file without this key leaves it null rather than at
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("last_update_check_utc")] public DateTime? LastUpdateCheckUtc { get; set; }
    [JsonPropertyName("skipped_update_version")] public string? SkippedUpdateVersion { get; set; } // Пользователь мог отказать в обновлении
    [JsonPropertyName("ai_autonomous_network_decisions_enabled")]
    public bool AiAutonomousNetworkDecisionsEnabled { get; set; }

    /// <summary>
    /// Starts as a fresh instance so a new settings object never has it null; Clone reads its
    /// members directly and relies on that.
    /// </summary>
    [JsonPropertyName("port_defender")]
    public PortDefenderConfigDto PortDefender { get; set; } = new();

    [JsonPropertyName("active_bans")]
    public List<ActiveBanDto> ActiveBans { get; set; } = new();
    /// <summary>
    /// Defaults to true, unlike the other firewall flags here.
    /// </summary>
    [JsonPropertyName("firewall_silent_pid0")] public bool FirewallSilentPid0 { get; set; } = true;
    /// <summary>
    /// The firewall lists start empty; Clone gives the copy its own instances of each.
    /// </summary>
    [JsonPropertyName("firewall_allowed_ports")] public List<int> FirewallAllowedPorts { get; set; } = new();
    [JsonPropertyName("firewall_whitelisted_apps")] public List<string> FirewallWhitelistedApps { get; set; } = new();
    [JsonPropertyName("firewall_blacklisted_apps")] public List<string> FirewallBlacklistedApps { get; set; } = new();

    /// <summary>
    /// Kept as a plain string like AutoGuardMode, with "AllowSession" as the default.
    /// </summary>
    [JsonPropertyName("ai_autonomous_decision_mode")]
    public string AiAutonomousDecisionMode { get; set; } = "AllowSession";

    /// <summary>
    /// Returns a copy whose nested collections are new objects, so a caller can edit it and compare
    /// or save without changing this instance.
    /// </summary>
    public AppSettings Clone()
    {
        // MemberwiseClone copies every field; flags, numbers and strings need nothing more, but
        // the lists and the PortDefender object would still be shared, which is why the lines
        // below replace them.
        var copy = (AppSettings)MemberwiseClone();
        // Builds a new config from the current values, with new ProtectedPorts and WhitelistIps
        // lists and each rule recreated with its own WhitelistIps list; PortDefender and these
        // lists must be non-null here, or this throws.
        copy.PortDefender = new StartupMonitor.Shared.Models.Firewall.PortDefenderConfigDto
        {
            Enabled = PortDefender.Enabled, MaxAttempts = PortDefender.MaxAttempts, WindowUnit = PortDefender.WindowUnit,
            WindowSeconds = PortDefender.WindowSeconds, BanDurationMinutes = PortDefender.BanDurationMinutes,
            AutoEscalate = PortDefender.AutoEscalate, TrustPrivateNetworks = PortDefender.TrustPrivateNetworks,
            ProtectedPorts = PortDefender.ProtectedPorts.ToList(), WhitelistIps = PortDefender.WhitelistIps.ToList(),
            Rules = PortDefender.Rules.Select(r => new StartupMonitor.Shared.Models.Firewall.PortDefenderRuleConfig(
                r.LocalPort, r.ProcessPath, r.IsEnabled, r.ThresholdCount, r.WindowUnit, r.BanDurationMinutes, r.AutoEscalate, r.WhitelistIps.ToList())).ToList()
        };
        // Each ban is copied field by field into a new ActiveBanDto, so the copy and the original
        // hold distinct ban objects.
        copy.ActiveBans = ActiveBans.Select(b => new StartupMonitor.Shared.Models.Firewall.ActiveBanDto {
            Ip = b.Ip, TargetPort = b.TargetPort, TargetProcess = b.TargetProcess, Protocol = b.Protocol,
            BanStartedUtc = b.BanStartedUtc, ExpiresAtUtc = b.ExpiresAtUtc, AttackRate = b.AttackRate, Reason = b.Reason,
            RepeatCount = b.RepeatCount, RuleName = b.RuleName
        }).ToList();
        // ToList makes new lists of the same items; ints and strings cannot be changed in place,
        // so these copies share nothing that can change.
        copy.FirewallAllowedPorts = FirewallAllowedPorts.ToList();
        copy.FirewallWhitelistedApps = FirewallWhitelistedApps.ToList();
        copy.FirewallBlacklistedApps = FirewallBlacklistedApps.ToList();
        return copy;
    }
}
