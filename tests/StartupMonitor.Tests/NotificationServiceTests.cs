using System.Text.Json;
using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public class NotificationServiceTests
{
    private static PipeMessage Notice(string name, string action)
        => new() { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new ActionNoticePayload(name, action)) };

    private static PipeMessage Added(string id)
        => new() { Type = "EntryAdded", Payload = JsonSerializer.Serialize(new StartupEntry { Id = id, Name = id }) };

    /// <summary>Messages are held while the scan runs; completing it releases them as one batch.</summary>
    private static async Task<List<PipeMessage>> NextBatch(NotificationService notifications, InitialScanTracker tracker)
    {
        // With RunContinuationsAsynchronously, the awaiting test does not run inside the event
        // handler.
        var batch = new TaskCompletionSource<List<PipeMessage>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before MarkCompleted so the release cannot be missed. The 5 s limit keeps a
        // stuck release from hanging the run.
        notifications.MessagesBatchReady += (_, messages) => batch.TrySetResult(messages);
        tracker.MarkCompleted();
        return await batch.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Messages_wait_for_the_initial_scan_and_go_out_together_without_its_new_entries()
    {
        var tracker = new InitialScanTracker(1);
        using var notifications = new NotificationService(tracker);

        // Entries added while the scan runs are left out of the released batch.
        notifications.Enqueue(Added("during-scan"));
        notifications.Enqueue(Notice("Updater", "removed"));
        notifications.Enqueue(new PipeMessage { Type = "MonitoringStateChanged", Payload = "{\"IsPaused\":true}" });
        // Were the batch sent on time alone, it would go before NextBatch subscribes and the test
        // would time out.
        await Task.Delay(450);

        var batch = await NextBatch(notifications, tracker);

        // The held messages keep their enqueue order.
        Assert.Equal(["ActionNotice", "MonitoringStateChanged"], batch.Select(m => m.Type));
    }

    [Fact]
    public async Task Repeats_from_the_same_source_are_dropped()
    {
        var tracker = new InitialScanTracker(1);
        using var notifications = new NotificationService(tracker);
        var entry = new StartupEntry { Id = "e1", CommandLine = "evil.exe" };

        // The second notice differs only in name case and is dropped. The third has another action
        // and passes.
        notifications.Enqueue(Notice("Updater", "removed"));
        notifications.Enqueue(Notice("updater", "removed"));
        notifications.Enqueue(Notice("Updater", "restored"));
        // An identical repeat is dropped; the changed command line passes. Totals: 2 notices, 2
        // matches, 2 snapshots, making 6.
        notifications.Enqueue(new PipeMessage { Type = "BlacklistMatch", Payload = JsonSerializer.Serialize(entry) });
        notifications.Enqueue(new PipeMessage { Type = "BlacklistMatch", Payload = JsonSerializer.Serialize(entry) });
        entry.CommandLine = "evil.exe --again";
        notifications.Enqueue(new PipeMessage { Type = "BlacklistMatch", Payload = JsonSerializer.Serialize(entry) });
        // A message with no source key always passes.
        notifications.Enqueue(new PipeMessage { Type = "ProcessesSnapshot", Payload = "{}" });
        notifications.Enqueue(new PipeMessage { Type = "ProcessesSnapshot", Payload = "{}" });

        var batch = await NextBatch(notifications, tracker);

        Assert.Equal(6, batch.Count);
        Assert.Equal(2, batch.Count(m => m.Type == "BlacklistMatch"));
        Assert.Equal(2, batch.Count(m => m.Type == "ActionNotice"));
    }
}
