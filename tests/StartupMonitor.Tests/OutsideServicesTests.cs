/*
 * Exercises the service's calls to outside HTTP services by running the OutsideServices web app on
 * a loopback port, pointing the service's settings at it, and sending each job as a pipe command
 * through ServiceHarness.Send. Each test starts its own app and harness. Assertions read the
 * service's replies and also the requests the app logged under each service name through
 * ReceivedLog. Settings that no pipe command sets are written into the store with Configure before
 * the command that reads them. Update tests can start the app on a temporary data folder built by
 * ReleaseData, which the test then deletes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OutsideServices;
using StartupMonitor.Service.Services.Update;
using StartupMonitor.Service.Services.VirusScan;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

/// <summary>
/// The jobs that call outside HTTP services (AI rating, OpenTIP, hash lookup, update check,
/// Telegram, Discord), driven through PipeServer with the settings pointing at the stand-in
/// (stubs/OutsideServices) on a loopback port. Keys and tokens are the stand-in's appsettings.json.
/// </summary>
[Collection(ServiceCollection.Name)]
public class OutsideServicesTests
{
    /// <summary>
    /// The success tests expect these exact values to be accepted. The failure tests send other
    /// tokens and expect HTTP 401 back.
    /// </summary>
    private const string AiKey = "test-ai-key";
    private const string OpenTipKey = "test-opentip-key";
    private const string BotToken = "123456789:TEST-stand-in-bot-token";
    private const string ChatId = "100200300";
    /// <summary>
    /// This holds only the path. Tests put the app's base URL in front of it, so the Discord
    /// webhook lands on the loopback app.
    /// </summary>
    private const string Webhook = "/api/webhooks/1000000000000000001/test-webhook-token";
    /// <summary>
    /// The assertions expect RedHash to come back as a malware detection, NsrlHash to be found in
    /// the hash database, and UnknownHash to be reported as not found.
    /// </summary>
    private const string RedHash = "e0f48b015837498f28e27077d399ff000817c75ad2e089b0022bcdfbb21ed6a6";
    private const string NsrlHash = "b3900c0e8095e99cf442e744522236e87248555447ba6608e33fa4408546e022";
    private const string UnknownHash = "0000000000000000000000000000000000000000000000000000000000000001";

    /// <summary>
    /// Every endpoint URL is built from the address the app actually bound. The explicit StartAsync
    /// call asks for port 0, so the port is not known in advance.
    /// </summary>
    private static string BaseUrl(WebApplication app) => app.Urls.First();

    /// <summary>
    /// Returns a snapshot of the requests the app logged under one key ("ai", "opentip",
    /// "hashlookup", "github", "telegram", "discord"). Counts, headers and bodies can be checked
    /// after the service call returns.
    /// </summary>
    private static List<ReceivedRequest> Received(WebApplication app, string service)
        => app.Services.GetRequiredService<ReceivedLog>().Snapshot(service);

    /// <summary>Writes settings into the store as the config file would (those no pipe command sets).</summary>
    private static void Configure(ServiceHarness service, Action<AppSettings> set)
    {
        // Load, change and save round-trip the whole config, so settings set earlier by pipe
        // commands are kept.
        var cfg = service.Store.Load();
        set(cfg.Settings);
        service.Store.Save(cfg);
    }

    private static StartupEntry AddEntry(ServiceHarness service, string name, string filePath, string? sha256 = null)
    {
        // Id and Name are the same string, so tests can address the entry by its name both in pipe
        // commands and in FindEntry.
        var entry = new StartupEntry
        {
            Id = name, Name = name, FilePath = filePath, CommandLine = filePath, SHA256 = sha256,
            Location = EntryLocation.Registry_Run, LocationDetail = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run"
        };
        service.Store.AddEntry(entry, skipBroadcast: false);
        return entry;
    }

    /// <summary>A stand-in data folder holding only a release: its tag, body and asset file.</summary>
    private static string ReleaseData(string tag, string body)
    {
        // Each call gets its own temp directory, so tests with different releases share no files.
        // The caller deletes it with Directory.Delete.
        var dir = Directory.CreateTempSubdirectory("outside-services-data-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "release"));
        File.WriteAllText(Path.Combine(dir, "release", "StartupMonitorSetup.exe"), "stand-in installer " + tag);
        // The body text is passed through as given. The same-version test uses a "{sha256}"
        // placeholder. The mismatch test uses 64 'a' characters, a hash the asset does not have,
        // as that test asserts.
        File.WriteAllText(Path.Combine(dir, "release.json"), JsonSerializer.Serialize(new
        {
            owner = "example-owner", repo = "SM", tag_name = tag, name = "Startup Monitor " + tag, body,
            published_at = "2026-12-01T10:00:00Z", asset = "StartupMonitorSetup.exe"
        }));
        return dir;
    }

    /// <summary>
    /// DownloadUpdate only starts the download. This helper polls GetUpdateStatus every 50 ms until
    /// the status is Ready or Failed. It gives up with a TimeoutException after 200 polls, which is
    /// about 10 seconds plus the time of the calls.
    /// </summary>
    private static async Task<UpdateProgressInfo> DownloadAndWait(ServiceHarness service)
    {
        Assert.Equal("Success", (await service.Send("DownloadUpdate")).Type);
        for (var i = 0; i < 200; i++)
        {
            var progress = ServiceHarness.Read<UpdateProgressInfo>(await service.Send("GetUpdateStatus"));
            if (progress.Status is "Ready" or "Failed") return progress;
            await Task.Delay(50);
        }
        throw new TimeoutException("DownloadUpdate did not finish");
    }

    [Fact]
    public async Task Ai_connection_test_succeeds_with_the_key_and_fails_without_it()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // The payload carries the full chat-completions endpoint URL, not a base address.
        var url = BaseUrl(app) + "/openai/v1/chat/completions";

        var ok = ServiceHarness.Read<TestAiResultPayload>(await service.Send("TestAiConnection", new AiConfigPayload(AiKey, url, "openai/gpt-oss-120b")));
        Assert.True(ok.Success, ok.Message);
        // Single() also proves that exactly one request has reached the app so far. It shows the
        // key travels as a Bearer Authorization header.
        Assert.Equal($"Bearer {AiKey}", Received(app, "ai").Single().Headers["Authorization"]);

        // A loopback URL is let through without a key, and the service that wants one refuses it.
        var noKey = ServiceHarness.Read<TestAiResultPayload>(await service.Send("TestAiConnection", new AiConfigPayload("", url, "openai/gpt-oss-120b")));
        Assert.False(noKey.Success);
        // The message is in Russian. The test matches only the word for authorization.
        Assert.Contains("авторизации", noKey.Message);

        // A remote URL without a key is refused before any request.
        var remote = ServiceHarness.Read<TestAiResultPayload>(await service.Send("TestAiConnection", new AiConfigPayload("", "https://ai.invalid/v1/chat/completions", "m")));
        Assert.Equal((false, "API-ключ не указан"), (remote.Success, remote.Message));
        // Two requests were made: the keyed call and the keyless loopback call. The remote call
        // added none, which confirms it was refused before sending.
        Assert.Equal(2, Received(app, "ai").Count);
    }

    [Fact]
    public async Task ReRateEntry_stores_the_rating_the_model_returned()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // SetAiConfig stores the key, URL and model that ReRateEntry then uses.
        await service.Send("SetAiConfig", new AiConfigPayload(AiKey, BaseUrl(app) + "/openai/v1/chat/completions", "openai/gpt-oss-120b"));
        AddEntry(service, "SyncHelper", @"C:\Users\Public\SyncHelper\sync.exe");

        var response = await service.Send("ReRateEntry", "SyncHelper");

        // The stand-in scores 3, +3 for \Users\Public\, +1 for "no signature": 7, "suspicious".
        Assert.Contains(@"C:\\Users\\Public\\SyncHelper\\sync.exe", Received(app, "ai").Single().Body);
        var rated = ServiceHarness.Read<StartupEntry>(response);
        var stored = service.Store.FindEntry(e => e.Id == "SyncHelper")!;
        // The reply carries rating and category. The stored entry also gets recommendation and
        // risk text, which are checked on the next lines.
        Assert.Equal((7, "Подозрительное ПО"), (rated.AiRating, rated.AiCategory));
        Assert.Equal((7, "Подозрительное ПО", "Заблокировать и удалить"), (stored.AiRating, stored.AiCategory, stored.AiRecommendation));
        Assert.Contains("SyncHelper", stored.AiRisk);
    }

    [Fact]
    public async Task Network_alert_evaluation_returns_the_models_verdict_asked_for_in_valid_json()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        await service.Send("SetAiConfig", new AiConfigPayload(AiKey, BaseUrl(app) + "/openai/v1/chat/completions", "openai/gpt-oss-120b"));

        // The request carries an alert id, process name, path, remote address and port. The reply
        // is matched back to the request by the alert id.
        var response = await service.Send("EvaluateNetworkAlert", new EvaluateNetworkAlertRequest("alert-1", "sync.exe", @"C:\Users\Public\SyncHelper\sync.exe", "203.0.113.5", 443));

        var verdict = ServiceHarness.Read<EvaluateNetworkAlertResponsePayload>(response);
        Assert.Equal(("EvaluateNetworkAlertResponse", "alert-1"), (response.Type, verdict.AlertId));
        Assert.Contains("sync.exe", verdict.Purpose);
        // The reply format shown to the model is one JSON object with the fields read back.
        var prompt = JsonNode.Parse(Received(app, "ai").Single().Body)!["messages"]!.AsArray().Last()!["content"]!.GetValue<string>();
        // The sample reply runs from the last line starting with '{' to the end of the prompt.
        // JsonDocument.Parse throws if that sample is not valid JSON, which fails the test.
        using var sample = JsonDocument.Parse(prompt[prompt.LastIndexOf("\n{", StringComparison.Ordinal)..]);
        Assert.True(sample.RootElement.TryGetProperty("recommended_action", out _));
    }

    [Fact]
    public async Task Kaspersky_scan_sets_the_entry_zone_from_OpenTIP()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // The entry carries RedHash as its SHA256, and that is the hash the scan looks up at this
        // search URL.
        await service.Send("SetKasperskyConfig", new KasperskyConfigDto { Enabled = true, ApiKey = OpenTipKey, ApiUrl = BaseUrl(app) + "/api/v1/search/hash" });
        AddEntry(service, "Dropper", @"C:\Users\Public\dropper.exe", RedHash);

        var response = await service.Send("ScanKasperskyEntry", "Dropper");

        Assert.Equal("ScanKasperskyEntryResponse", response.Type);
        var stored = service.Store.FindEntry(e => e.Id == "Dropper")!;
        Assert.Equal(("Red", "Malware", "HEUR:Trojan.Win32.StandIn.gen"), (stored.KasperskyZone, stored.KasperskyFileStatus, stored.KasperskyDetection));
        Assert.Equal("Red", ServiceHarness.Read<StartupEntry>(response).KasperskyZone);
        // OpenTIP authentication travels in an x-api-key header, not in Authorization.
        Assert.Equal(OpenTipKey, Received(app, "opentip").Single().Headers["x-api-key"]);
    }

    [Fact]
    public async Task Kaspersky_connection_test_accepts_the_key_and_refuses_a_wrong_one()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        var url = BaseUrl(app) + "/api/v1/search/hash";
        await service.Send("SetKasperskyConfig", new KasperskyConfigDto { Enabled = true, ApiKey = OpenTipKey, ApiUrl = url });

        // No key in the request: the stored one is tested.
        var ok = ServiceHarness.Read<KasperskyTestResult>(await service.Send("TestKasperskyConnection", new KasperskyConfigDto { Enabled = true }));
        Assert.True(ok.Success, ok.Message);
        // A successful check also reports the zone and status the lookup returned, here Green and
        // NotFound.
        Assert.Equal(("Green", "NotFound"), (ok.Zone, ok.Status));

        // A key given in the request takes the place of the stored one. The app answers 401, and
        // the message carries the HTTP status.
        var bad = ServiceHarness.Read<KasperskyTestResult>(await service.Send("TestKasperskyConnection", new KasperskyConfigDto { Enabled = true, ApiKey = "wrong-key", ApiUrl = url }));
        Assert.False(bad.Success);
        Assert.Contains("HTTP 401", bad.Message);
    }

    [Fact]
    public async Task Hash_lookup_result_reaches_the_entry_and_keeps_its_other_changes()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // With OpenTIP off, the hash scan loop looks the hashes up in the public hash database.
        await service.Send("SetKasperskyConfig", new KasperskyConfigDto { Enabled = false });
        Configure(service, s => s.HashLookupUrl = BaseUrl(app) + "/api/lookup/sha256/");
        // Known is a file in a startup folder, so it can be disabled on this machine.
        var known = AddEntry(service, "Known", Path.Combine(Directory.CreateDirectory(Path.Combine(service.Folder, "Startup")).FullName, "known-file.dll"), NsrlHash);
        // AddEntry stored the entry as Registry_Run, so the new Location has to be written back
        // with UpdateEntry.
        known.Location = EntryLocation.StartupFolder;
        // DisableEntry renames the file on disk, as ServiceEntryTests shows, so the file has to
        // exist.
        File.WriteAllText(known.FilePath, "");
        service.Store.UpdateEntry(known);
        AddEntry(service, "Unknown", @"C:\Apps\other.exe", UnknownHash);

        // The scan works on entries loaded before it; the user disables one meanwhile.
        var loaded = service.Store.Load().Entries;
        Assert.Equal("Success", (await service.Send("DisableEntry", "Known")).Type);
        // ScanAllAsync gets the copies taken before the disable. The assertions below check that
        // writing the lookup result did not undo the Disabled status set in between.
        await service.Get<HashLookupService>().ScanAllAsync(loaded);

        known = service.Store.FindEntry(e => e.Id == "Known")!;
        var unknown = service.Store.FindEntry(e => e.Id == "Unknown")!;
        Assert.Equal(("Red", "Found", "NSRL"), (known.KasperskyZone, known.KasperskyFileStatus, known.KasperskyDetection));
        Assert.Equal(EntryStatus.Disabled, known.Status);
        Assert.Equal(("Green", "NotFound"), (unknown.KasperskyZone, unknown.KasperskyFileStatus));
        // One lookup request per entry with a hash, two in all.
        Assert.Equal(2, Received(app, "hashlookup").Count);
    }

    [Fact]
    public async Task CheckForUpdates_finds_the_newer_release_and_DownloadUpdate_fetches_and_verifies_it()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // The first URL has no releases (404), so the check goes on to the second.
        Configure(service, s =>
        {
            s.UpdateReleaseUrl = BaseUrl(app) + "/repos/example-owner/Gone/releases/latest";
            s.UpdateReleaseFallbackUrl = BaseUrl(app) + "/repos/example-owner/SM/releases/latest";
        });

        // The client version 1.0.0 is below the release's 9.0.0, so an update is reported.
        var check = ServiceHarness.Read<UpdateCheckResult>(await service.Send("CheckForUpdates", new CheckForUpdatesRequest("1.0.0", DateTime.UtcNow)));
        Assert.True(check.Success, check.ErrorMessage);
        Assert.Equal(("9.0.0", true), (check.UpdateInfo!.Version, check.UpdateInfo.IsUpdateAvailable));

        var progress = await DownloadAndWait(service);
        try
        {
            Assert.Equal("Ready", progress.Status);
            // The downloaded file's SHA-256, written as lowercase hex, must equal the hash the
            // check read from the release.
            Assert.Equal(check.UpdateInfo.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(progress.DownloadedFilePath!))).ToLowerInvariant());
            // The asset path carries the tag and the version in the file name. A 200 there shows
            // the file came from the release found through the fallback URL.
            Assert.Contains(Received(app, "github"), r => r.Path == "/example-owner/SM/releases/download/v9.0.0/StartupMonitorSetup-9.0.0.exe" && r.Status == 200);
        }
        finally
        {
            // The downloaded installer is deleted even when an assertion above fails.
            if (progress.DownloadedFilePath != null) File.Delete(progress.DownloadedFilePath);
        }
    }

    [Fact]
    public async Task CheckForUpdates_reports_no_update_for_the_same_version()
    {
        // Uses the service's own version, so the release tag matches the running build whatever
        // its version is.
        var version = GitHubUpdateService.CurrentVersionString;
        var data = ReleaseData("v" + version, "SHA-256: {sha256}");
        // --DataDir points the app at the temporary release built above.
        await using var app = await OutsideServicesApp.StartAsync("http://127.0.0.1:0", "--DataDir=" + data);
        using var service = new ServiceHarness();
        Configure(service, s => s.UpdateReleaseUrl = BaseUrl(app) + "/repos/example-owner/SM/releases/latest");

        var check = ServiceHarness.Read<UpdateCheckResult>(await service.Send("CheckForUpdates", new CheckForUpdatesRequest(version, DateTime.UtcNow)));

        Assert.True(check.Success, check.ErrorMessage);
        // With equal versions, neither the service flag nor the client flag for an available
        // update is set.
        Assert.Equal((version, false, false), (check.UpdateInfo!.Version, check.UpdateInfo.IsUpdateAvailable, check.UpdateInfo.IsUpdateAvailableForClient));
        Directory.Delete(data, recursive: true);
    }

    [Fact]
    public async Task DownloadUpdate_refuses_a_file_whose_hash_differs_from_the_release()
    {
        // The release body claims a hash of 64 'a' characters, which the downloaded asset does not
        // match.
        var data = ReleaseData("v99.0.0", "SHA-256: " + new string('a', 64));
        await using var app = await OutsideServicesApp.StartAsync("http://127.0.0.1:0", "--DataDir=" + data);
        using var service = new ServiceHarness();
        Configure(service, s => s.UpdateReleaseUrl = BaseUrl(app) + "/repos/example-owner/SM/releases/latest");
        // In both download tests a check comes first, so DownloadUpdate has a found release to
        // fetch.
        Assert.True(ServiceHarness.Read<UpdateCheckResult>(await service.Send("CheckForUpdates", new CheckForUpdatesRequest("1.0.0"))).UpdateInfo!.IsUpdateAvailable);

        var progress = await DownloadAndWait(service);

        Assert.Equal("Failed", progress.Status);
        Assert.StartsWith("SHA-256 mismatch", progress.ErrorMessage);
        // A failed verification leaves no downloaded file path in the progress.
        Assert.Null(progress.DownloadedFilePath);
        Directory.Delete(data, recursive: true);
    }

    [Fact]
    public async Task Test_notification_reaches_telegram_and_discord()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        // The Telegram API base has no pipe command, so it goes through Configure. The Discord
        // webhook is given as a full URL.
        Configure(service, s => s.TelegramApiUrl = BaseUrl(app));
        // The arguments in order are: Telegram on, bot token, chat id, Discord on, webhook URL,
        // then notify on new entry, on threat and on blocked, as the settings test maps them.
        await service.Send("SetRemoteNotificationConfig", new RemoteNotificationConfigPayload(
            true, BotToken, ChatId, true, BaseUrl(app) + Webhook, true, true, true));

        foreach (var channel in new[] { "telegram", "discord" })
        {
            var response = await service.Send("TestRemoteNotification", new TestRemoteNotificationPayload(channel));
            Assert.Equal("TestRemoteNotificationResponse", response.Type);
            var result = ServiceHarness.Read<TestRemoteNotificationResultPayload>(response);
            Assert.True(result.Success, result.Message);
        }

        // The Telegram request is picked by status 200 and the Discord one by 204. These are the
        // codes each API answers a successful send with.
        var telegram = JsonDocument.Parse(Received(app, "telegram").Single(r => r.Status == 200).Body).RootElement;
        Assert.Equal(ChatId, telegram.GetProperty("chat_id").GetString());
        Assert.StartsWith("✅ Тестовое уведомление Startup Monitor", telegram.GetProperty("text").GetString());
        var discord = JsonDocument.Parse(Received(app, "discord").Single(r => r.Status == 204).Body).RootElement;
        Assert.StartsWith("✅ Тестовое уведомление Startup Monitor", discord.GetProperty("content").GetString());
    }

    [Fact]
    public async Task Test_notification_with_a_wrong_token_is_reported_as_failure()
    {
        await using var app = await OutsideServicesApp.StartAsync();
        using var service = new ServiceHarness();
        Configure(service, s => s.TelegramApiUrl = BaseUrl(app));
        await service.Send("SetRemoteNotificationConfig", new RemoteNotificationConfigPayload(
            true, "123456789:WRONG-token", ChatId, true, BaseUrl(app) + "/api/webhooks/1000000000000000001/wrong-token", true, true, true));

        foreach (var channel in new[] { "telegram", "discord" })
        {
            var result = ServiceHarness.Read<TestRemoteNotificationResultPayload>(
                await service.Send("TestRemoteNotification", new TestRemoteNotificationPayload(channel)));
            Assert.False(result.Success);
            Assert.Contains("HTTP 401", result.Message);
        }
        // Single also shows that each channel was tried exactly once.
        Assert.Equal(401, Received(app, "telegram").Single().Status);
        Assert.Equal(401, Received(app, "discord").Single().Status);
    }
}
