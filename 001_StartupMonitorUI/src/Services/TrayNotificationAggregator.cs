namespace StartupMonitor.UI.Services;

/// <summary>
/// Sorts the view model's notifications into tray kinds by their title, which the view model
/// takes from the localized texts of the current language.
/// </summary>
public static class TrayNotificationAggregator
{
    public static TrayNotificationKind Classify(string title)
    {
        if (string.IsNullOrEmpty(title)) return TrayNotificationKind.Info;

        var loc = LocalizationService.Instance;
        if (title == loc.NotifTitle) return TrayNotificationKind.NewEntry;
        if (title == loc.BlacklistNotifTitle) return TrayNotificationKind.BlacklistMatch;
        if (title == loc.ActionNotifTitle) return TrayNotificationKind.ActionNotice;
        if (title == loc.SystemDangerTitle) return TrayNotificationKind.SystemDanger;
        return TrayNotificationKind.Info;
    }
}
