/*
 * Categories of tray notification; Auto is the first value and the default.
 */
namespace StartupMonitor.UI.Services;

public enum TrayNotificationKind
{
    Auto,
    NewEntry,
    BlacklistMatch,
    ActionNotice,
    ProcessStatus,
    SystemDanger,
    Info
}
