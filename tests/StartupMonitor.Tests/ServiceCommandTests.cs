/*
 * Sends the service's commands for change history, baseline snapshots, pausing monitoring,
 * settings, traffic history and the firewall through ServiceHarness, one fresh harness per test.
 * Each test checks the typed reply and also what the service left in its store or its config file.
 * Entries are put straight into the store with AddEntry. Commands go through Send with a typed
 * payload, or through SendRaw with literal JSON.
 */
using System.Text.Json;
using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.Tests;

/// <summary>History, snapshots, monitoring state, settings, traffic and firewall jobs through PipeServer.</summary>
[Collection(ServiceCollection.Name)]
public class ServiceCommandTests
{
    /// <summary>
    /// Each name gets its own file path and Run value, so entries added in one test differ by Id as
    /// well as by location.
    /// </summary>
    private static StartupEntry AddEntry(ServiceHarness service, string name)
    {
        var entry = new StartupEntry
        {
            Id = name, Name = name, FilePath = $@"C:\Apps\{name}.exe", Location = EntryLocation.Registry_Run,
            LocationDetail = $@"HKLM\Software\Microsoft\Windows\CurrentVersion\Run\{name}"
        };
        service.Store.AddEntry(entry, skipBroadcast: false);
        return entry;
    }

    [Fact]
    public async Task History_lists_what_the_jobs_recorded_in_order()
    {
        using var service = new ServiceHarness();
        // RemoveFromBlacklist takes only the rule's Id, which the same rule object supplies.
        var rule = new BlacklistRule { MatchType = BlacklistMatchType.ExactPath, Value = @"C:\Apps\bad.exe", Action = BlacklistAction.Notify };
        await service.Send("AddToBlacklist", rule);
        await service.Send("RemoveFromBlacklist", rule.Id);

        var response = await service.Send("GetHistory");

        Assert.Equal("GetHistoryResponse", response.Type);
        var history = ServiceHarness.Read<List<HistoryEntry>>(response);
        // Both history records name the rule by its path value, in the order the commands ran.
        Assert.Equal(["BlacklistAdded", "BlacklistRemoved"], history.Select(h => h.ChangeType));
        Assert.All(history, h => Assert.Equal(rule.Value, h.EntryName));
    }

    [Fact]
    public async Task Snapshot_is_created_listed_compared_and_deleted()
    {
        using var service = new ServiceHarness();
        AddEntry(service, "Updater");

        // Name and description are free Russian text. The one entry present at creation gives
        // EntriesCount 1.
        var created = await service.Send("CreateSnapshot", new CreateSnapshotPayload("До установки", "чистая система"));
        Assert.Equal("Success", created.Type);
        var snapshot = ServiceHarness.Read<BaselineSnapshot>(created);
        var listed = ServiceHarness.Read<List<BaselineSnapshot>>(await service.Send("GetSnapshots"));
        Assert.Equal(("До установки", 1), (Assert.Single(listed).Name, listed[0].EntriesCount));

        // An entry added after the snapshot shows up as the only addition in the comparison.
        AddEntry(service, "Toolbar");
        var compared = await service.Send("CompareSnapshot", new CompareSnapshotPayload(snapshot.Id));
        Assert.Equal("Success", compared.Type);
        Assert.Equal("Toolbar", Assert.Single(ServiceHarness.Read<SnapshotComparisonResult>(compared).AddedEntries).Id);

        Assert.Equal("Success", (await service.Send("DeleteSnapshot", new DeleteSnapshotPayload(snapshot.Id))).Type);
        Assert.Empty(ServiceHarness.Read<List<BaselineSnapshot>>(await service.Send("GetSnapshots")));
        // Comparing against a deleted snapshot id is answered with Error, not with an empty
        // result.
        Assert.Equal("Error", (await service.Send("CompareSnapshot", new CompareSnapshotPayload(snapshot.Id))).Type);
    }

    [Fact]
    public async Task Monitoring_pauses_and_resumes_and_the_state_is_kept()
    {
        using var service = new ServiceHarness();
        // These commands take no arguments and are sent with an empty JSON object.
        async Task<bool> Paused() => ServiceHarness.Read<MonitoringStatePayload>(await service.SendRaw("GetMonitoringState", "{}")).IsPaused;

        Assert.False(await Paused());
        Assert.Equal("Success", (await service.SendRaw("PauseMonitoring", "{}")).Type);
        Assert.True(await Paused());
        // The pause is written into the stored settings as well as reported, so it survives a
        // reload.
        Assert.True(service.Store.GetSettings().IsMonitoringPaused);

        Assert.Equal("Success", (await service.SendRaw("ResumeMonitoring", "{}")).Type);
        Assert.False(await Paused());
        Assert.False(service.Store.GetSettings().IsMonitoringPaused);
    }

    [Fact]
    public async Task Settings_commands_are_written_to_the_config_file()
    {
        using var service = new ServiceHarness();

        await service.Send("SetKillOnDisable", true);
        // The command asks for a threshold of 99, but 95 is stored, as the assertion below shows.
        await service.Send("SetCpuThrottle", new CpuThrottlePayload(true, 99));
        await service.Send("SetStrictMode", new StrictModePayload(true));
        // SetLanguage takes a raw string and is stored at the top level of the file, not under
        // settings.
        await service.SendRaw("SetLanguage", "en");
        await service.Send("SetAiConfig", new AiConfigPayload("key-1", "http://127.0.0.1:9/v1/chat/completions", "model-1"));
        await service.Send("SetRemoteNotificationConfig", new RemoteNotificationConfigPayload(true, "bot-token", "42", true, "http://127.0.0.1:9/hook", false, true, false));
        // The key is sent with spaces around it and stored trimmed as "kasp-key".
        await service.Send("SetKasperskyConfig", new KasperskyConfigDto { Enabled = false, ApiKey = " kasp-key ", ApiUrl = "http://127.0.0.1:9/hash" });
        await service.Send("SetAutoGuardConfig", new AutoGuardConfigPayload("Enforce", true, false, true, false, true));
        await service.Send("SetUpdateSettings", new UpdateSettingsPayload(false, true, "2.0.0"));
        await service.Send("SetFirewallSilentPid0", new FirewallSilentPid0Payload(false));
        await service.Send("SetAiAutonomousDecisions", new AiAutonomousDecisionsPayload(true, "BlockSession"));

        // Reads the file from disk, so the test checks what was saved rather than what is held in
        // memory.
        using var file = JsonDocument.Parse(File.ReadAllText(service.ConfigPath));
        Assert.Equal("en", file.RootElement.GetProperty("language").GetString());
        var settings = file.RootElement.GetProperty("settings");
        // Returns strings as they are and any other JSON value as raw text, so booleans and
        // numbers compare as "true" or "95".
        string? Text(string name) => settings.GetProperty(name).ValueKind == JsonValueKind.String ? settings.GetProperty(name).GetString() : settings.GetProperty(name).GetRawText();
        Assert.Equal("true", Text("kill_on_disable"));
        Assert.Equal(("true", "95"), (Text("cpu_throttle_enabled"), Text("cpu_throttle_threshold")));
        Assert.Equal("true", Text("strict_mode"));
        Assert.Equal(("key-1", "http://127.0.0.1:9/v1/chat/completions", "model-1"), (Text("ai_api_key"), Text("ai_api_url"), Text("ai_model")));
        Assert.Equal(("true", "bot-token", "42"), (Text("telegram_enabled"), Text("telegram_bot_token"), Text("telegram_chat_id")));
        Assert.Equal(("true", "http://127.0.0.1:9/hook"), (Text("discord_webhook_enabled"), Text("discord_webhook_url")));
        Assert.Equal(("false", "true", "false"), (Text("remote_notify_on_new_entry"), Text("remote_notify_on_threat"), Text("remote_notify_on_blocked")));
        Assert.Equal(("false", "kasp-key", "http://127.0.0.1:9/hash"), (Text("kaspersky_enabled"), Text("kaspersky_api_key"), Text("kaspersky_api_url")));
        Assert.Equal(("Enforce", "true", "false", "true", "false", "true"),
            (Text("auto_guard_mode"), Text("guard_block_temp_path"), Text("guard_block_unsigned"), Text("guard_block_scripts"), Text("guard_block_dangerous_cli"), Text("guard_block_new_services")));
        Assert.Equal(("false", "true", "2.0.0"), (Text("auto_check_updates"), Text("auto_download_updates"), Text("skipped_update_version")));
        Assert.Equal("false", Text("firewall_silent_pid0"));
        Assert.Equal(("true", "BlockSession"), (Text("ai_autonomous_network_decisions_enabled"), Text("ai_autonomous_decision_mode")));

        // Strict mode also takes a plain boolean.
        Assert.Equal("Success", (await service.SendRaw("SetStrictMode", "false")).Type);
        Assert.False(service.Store.GetSettings().StrictMode);
    }

    [Fact]
    public async Task Traffic_history_reports_the_recorded_rate_per_bucket()
    {
        using var service = new ServiceHarness();
        var now = DateTime.UtcNow.AddMinutes(-5);
        // Start is five minutes back, rounded down to a whole minute: for example, 10:07:42
        // becomes 10:07:00.
        var start = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        var history = service.Get<NetworkTrafficHistoryService>();
        history.RecordCounters(start, [new NetworkInterfaceTrafficCounter("eth0", 1_000, 1_000)]);
        // Ten seconds later the counters have risen by 10,000 inbound and 5,000 outbound bytes,
        // which is 1,000 and 500 bytes per second.
        history.RecordCounters(start.AddSeconds(10), [new NetworkInterfaceTrafficCounter("eth0", 11_000, 6_000)]);

        // Twenty seconds are asked for in two buckets of ten seconds each. Only the first bucket
        // holds the recorded pair of counters.
        var response = await service.Send("GetNetworkTrafficHistory", new NetworkTrafficHistoryRequest(start, start.AddSeconds(20), 2));

        Assert.Equal("GetNetworkTrafficHistoryResponse", response.Type);
        var points = ServiceHarness.Read<List<NetworkTrafficHistoryPoint>>(response);
        Assert.Equal((true, 1000.0, 500.0), (points[0].HasMeasurement, points[0].InboundBps, points[0].OutboundBps));
        // The second bucket has no counters and reports that it has no measurement, rather than a
        // zero rate.
        Assert.False(points[1].HasMeasurement);
    }

    [Fact]
    public async Task Firewall_command_answers_that_the_firewall_is_unavailable()
    {
        using var service = new ServiceHarness();

        // Windows Firewall cannot be reached here, so the reply is a failed result carrying a
        // message rather than an Error reply.
        var response = await service.Send("BlockIp", new BlockIpRequest { Ip = "198.51.100.23", Reason = "тест" });

        Assert.Equal("FirewallOperationResponse", response.Type);
        var result = ServiceHarness.Read<FirewallOperationResult>(response);
        Assert.False(result.Success);
        Assert.Contains("брандмауэра Windows недоступна", result.Message);
    }

    [Fact]
    public async Task Unknown_command_answers_an_error_naming_it()
    {
        using var service = new ServiceHarness();

        // An unknown command name is answered with Error, and the name appears in the payload.
        var response = await service.Send("NoSuchCommand");

        Assert.Equal("Error", response.Type);
        Assert.Contains("NoSuchCommand", response.Payload);
    }
}
