/*
 * Declares the data shapes exchanged for resuming processes, reporting action results, configuring
 * and testing remote notifications, delaying entry launches, and creating or deleting snapshots;
 * the positional records have init-only properties.
 */
namespace StartupMonitor.Shared.Models;

// 通用载荷模型
public record ResumeProcessPayload(int ProcessId, string? ProcessName = null);
/// <summary>
/// When ProcessId is omitted, the result reports 0.
/// </summary>
public record ProcessActionResultPayload(bool Success, string Message, int ProcessId = 0);

// 远程通知配置
public record RemoteNotificationConfigPayload(
    bool TelegramEnabled,
    string TelegramBotToken,
    string TelegramChatId,
    bool DiscordWebhookEnabled,
    string DiscordWebhookUrl,
    bool RemoteNotifyOnNewEntry,
    bool RemoteNotifyOnThreat,
    bool RemoteNotifyOnBlocked);

public record TestRemoteNotificationPayload(string Channel);
public record TestRemoteNotificationResultPayload(bool Success, string Message);

// 延迟启动
public record SetDelayedEntryPayload(string EntryId, int DelaySeconds);
public record CancelDelayedEntryPayload(string EntryId);
public record LaunchDelayedEntryPayload(string EntryId);

// 启动项快照
public class CreateSnapshotPayload
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Leaves Name and Description null so they can be set afterwards.
    /// </summary>
    public CreateSnapshotPayload() { }

    /// <summary>
    /// Stores both arguments as given, nulls included.
    /// </summary>
    public CreateSnapshotPayload(string? name, string? description)
    {
        Name = name;
        Description = description;
    }
}
public record DeleteSnapshotPayload(string SnapshotId);
