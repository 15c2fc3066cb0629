/*
 * Serves localized UI text from the assembly's embedded string table, picking the translation for
 * the current UI culture and falling back to the key itself when no translation exists. Every
 * named property and Get helper goes through the string indexer, so text is looked up afresh on
 * each read and never cached. The Get helpers and Format fill placeholder templates with
 * string.Format, using the UI culture as the format provider. ChangeLanguage switches the culture
 * settings and then raises PropertyChanged so bound views read every property again.
 * RaiseAllChanged raises the same refresh without changing the culture, and the static Instance is
 * the shared object views bind to.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace StartupMonitor.UI.Services;

/// <summary>
/// The only property names this class ever raises are the empty string and "Item[]", so a
/// subscriber must treat each event as "re-read everything". The constructor is the implicit public
/// one, so other instances can exist beside Instance. They share the static resource table and the
/// culture settings that ChangeLanguage changes, but each instance keeps its own PropertyChanged
/// subscribers.
/// </summary>
public class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Created once for the type. It resolves the base name against the embedded resources of the
    /// assembly that holds this class, plus that assembly's satellite assemblies for other
    /// cultures. It is declared before Instance, so the textual order of static initialization
    /// builds it first.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new("StartupMonitor.UI.Resources.Strings", typeof(LocalizationService).Assembly);
    /// <summary>
    /// Shared object created during type initialization; every read returns the same reference. A
    /// view bound to it sees the notifications only when ChangeLanguage or RaiseAllChanged is
    /// called on this same object, not on another instance.
    /// </summary>
    public static LocalizationService Instance { get; } = new LocalizationService();

    /// <summary>
    /// Only ChangeLanguage and RaiseAllChanged raise this event; reading text never does. The field
    /// is null while nobody is subscribed, which is why each raise uses the null-conditional call.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Central lookup that every property and helper below relies on. The ResourceManager's
    /// IgnoreCase setting is left at its default of false, so keys are case-sensitive. A null key
    /// makes GetString throw ArgumentNullException.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // The UI culture is passed explicitly so the lookup follows ChangeLanguage. The
            // ResourceManager walks that culture's parent chain down to the neutral table; for
            // ru-RU it tries ru-RU, then ru, then the neutral resources. It returns null only when
            // no table in that chain has the key.
            var val = ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            // A missing key shows as the key text itself, so this["NoSuchKey"] yields "NoSuchKey".
            // A typo therefore appears visibly in the UI rather than as an exception or a blank.
            return val ?? key;
        }
    }

    /// <summary>
    /// General template filler for callers that hold a key only at run time. Validation runs first,
    /// so a bad key or a null argument array fails before any resource lookup.
    /// </summary>
    public string Format(string key, params object[] arguments)
    {
        // A null key gives ArgumentNullException, while "" or "   " gives ArgumentException. In
        // both cases the indexer is never reached.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Because arguments is a params array, Format("Key") passes an empty array and is
        // accepted. Only an explicit null array, as in Format("Key", null), throws here.
        ArgumentNullException.ThrowIfNull(arguments);
        // The UI culture is the format provider, so any numeric or date specifier in the template
        // follows the chosen language. A missing key falls back to the key text, which
        // string.Format returns unchanged because it has no braces. A template that refers to an
        // index beyond the supplied arguments, such as {2} with two arguments, makes string.Format
        // throw FormatException.
        return string.Format(CultureInfo.CurrentUICulture, this[key], arguments);
    }

    // Properties for strings
    public string AutoBlockLabel => this["AutoBlockLabel"];
    /// <summary>
    /// Each getter re-reads the indexer on every access, and the literal key normally equals the
    /// property name. Nothing is cached, so after ChangeLanguage the next read returns the new
    /// language without any rebuild. Changing a key literal without adding a matching resource
    /// entry makes the property show the key text instead.
    /// </summary>
    public string AutoBlockToggle => this["AutoBlockToggle"];
    public string SilentModeLabel => this["SilentModeLabel"];
    public string SilentModeToggle => this["SilentModeToggle"];
    public string CleanStaleButton => this["CleanStaleButton"];
    public string NavOverview => this["NavOverview"];
    public string NavBlacklist => this["NavBlacklist"];
    public string NavHistory => this["NavHistory"];
    public string NavLogs => this["NavLogs"];
    public string HistoryTitle => this["HistoryTitle"];
    public string HistorySubtitle => this["HistorySubtitle"];
    public string NavRemoved => this["NavRemoved"];
    public string NavSettings => this["NavSettings"];
    public string NavTaskManager => this["NavTaskManager"];
    public string TaskManagerTitle => this["TaskManagerTitle"];
    public string TaskManagerSubtitle => this["TaskManagerSubtitle"];
    public string NavExit => this["NavExit"];

    /// <summary>
    /// These properties have no setters. WPF bindings to them update only when PropertyChanged is
    /// raised; assigning CurrentUICulture directly leaves the bound text in the old language until
    /// something raises the event.
    /// </summary>
    public string FilterRecent => this["FilterRecent"];
    public string FilterOther => this["FilterOther"];
    public string ColumnType => this["ColumnType"];
    public string BadgeStable => this["BadgeStable"];
    public string SystemHealthSecure => this["SystemHealthSecure"];
    public string SystemHealthPrefix => this["SystemHealthPrefix"];
    public string TableHeaderStartupApps => this["TableHeaderStartupApps"];
    public string ColumnIcon => this["ColumnIcon"];
    public string ColumnPublisher => this["ColumnPublisher"];
    public string ColumnBootImpact => this["ColumnBootImpact"];
    public string ColumnSecurity => this["ColumnSecurity"];
    public string ColumnActions => this["ColumnActions"];
    public string ActionMore => this["ActionMore"];
    public string ActionBlock => this["ActionBlock"];
    public string StatusOn => this["StatusOn"];
    public string StatusOff => this["StatusOff"];
    public string StartWithWindowsLabel => this["StartWithWindowsLabel"];
    public string StartWithWindowsToggle => this["StartWithWindowsToggle"];
    public string ColumnCircl => this["ColumnCircl"];
    public string StatusConnected => this["StatusConnected"];
    public string StatusDisconnected => this["StatusDisconnected"];
    public string RemovedTitle => this["RemovedTitle"];
    public string RemovedSubtitle => this["RemovedSubtitle"];
    public string RemovedEmpty => this["RemovedEmpty"];
    public string RemovedRestoreButton => this["RemovedRestoreButton"];
    public string Subtitle => this["Subtitle"];
    public string LogsTitle => this["LogsTitle"];
    public string LogsSubtitle => this["LogsSubtitle"];
    public string LogSearchPlaceholder => this["LogSearchPlaceholder"];
    public string CardTotal => this["CardTotal"];
    public string CardEnabled => this["CardEnabled"];
    public string CardBlocked => this["CardBlocked"];
    public string SectionTitle => this["SectionTitle"];
    public string SearchPlaceholder => this["SearchPlaceholder"];
    public string ClearSearch => this["ClearSearch"];
    public string FilterAll => this["FilterAll"];
    public string FilterRegistry => this["FilterRegistry"];
    public string FilterFolder => this["FilterFolder"];
    public string FilterServices => this["FilterServices"];
    public string FilterTasks => this["FilterTasks"];
    public string FilterApps => this["FilterApps"];
    public string FilterBackground => this["FilterBackground"];
    public string FilterAutostart => this["FilterAutostart"];

    /// <summary>
    /// ColPublisher here and ColumnPublisher above read separate keys, so each list can carry its
    /// own wording per language. Each key needs its own entry in the neutral table, or that caption
    /// shows its key.
    /// </summary>
    public string CardProcesses => this["CardProcesses"];
    public string ColProcessName => this["ColProcessName"];
    public string ColPid => this["ColPid"];
    public string ColCpu => this["ColCpu"];
    public string ColRam => this["ColRam"];
    public string ColDisk => this["ColDisk"];
    public string ColNetwork => this["ColNetwork"];
    public string ColPublisher => this["ColPublisher"];
    public string ColStartupOrigin => this["ColStartupOrigin"];
    public string ColActions => this["ColActions"];
    /// <summary>
    /// The tooltip and caption for the same view mode are separate entries, so translating one does
    /// not change the other.
    /// </summary>
    public string ViewModeList => this["ViewModeList"];
    public string ViewModeTree => this["ViewModeTree"];
    public string TooltipViewModeList => this["TooltipViewModeList"];
    public string TooltipViewModeTree => this["TooltipViewModeTree"];
    public string SystemDangerTitle => this["SystemDangerTitle"];
    public string SystemDangerMessage => this["SystemDangerMessage"];
    public string ErrCannotBlockSystemProcess => this["ErrCannotBlockSystemProcess"];
    public string ActionKillProcess => this["ActionKillProcess"];
    public string ActionSuspendProcess => this["ActionSuspendProcess"];
    public string ActionResumeProcess => this["ActionResumeProcess"];
    public string ActionBlockProcess => this["ActionBlockProcess"];
    public string ActionLocateStartup => this["ActionLocateStartup"];
    public string ActionOpenFileLocation => this["ActionOpenFileLocation"];
    public string BadgeSuspended => this["BadgeSuspended"];
    public string RefreshTooltip => this["RefreshTooltip"];

    public string ColumnName => this["ColumnName"];
    public string ColumnDate => this["ColumnDate"];
    public string ColumnStatus => this["ColumnStatus"];
    public string ColumnRating => this["ColumnRating"];

    public string BlacklistTitle => this["BlacklistTitle"];
    public string BlacklistSubtitle => this["BlacklistSubtitle"];
    public string AddRuleTitle => this["AddRuleTitle"];
    public string RulePlaceholder => this["RulePlaceholder"];
    public string AddRuleButton => this["AddRuleButton"];
    public string DeleteRuleTooltip => this["DeleteRuleTooltip"];

    public string SettingsTitle => this["SettingsTitle"];
    public string GeneralSection => this["GeneralSection"];
    public string LanguageLabel => this["LanguageLabel"];
    public string ThemeLabel => this["ThemeLabel"];
    public string NotificationsLabel => this["NotificationsLabel"];
    public string NotifyToggle => this["NotifyToggle"];
    public string TrayLabel => this["TrayLabel"];
    public string TrayShowHide => this["TrayShowHide"];
    public string TrayExit => this["TrayExit"];
    public string TrayLockdownMode => this["TrayLockdownMode"];
    public string MinimizeToTrayToggle => this["MinimizeToTrayToggle"];
    public string StrictModeLabel => this["StrictModeLabel"];
    public string StrictModeToggle => this["StrictModeToggle"];
    public string StrictModeDescription => this["StrictModeDescription"];
    public string CpuThrottleLabel => this["CpuThrottleLabel"];
    public string CpuThrottleToggle => this["CpuThrottleToggle"];
    public string CpuThresholdLabel => this["CpuThresholdLabel"];
    public string CpuThrottleDescription => this["CpuThrottleDescription"];
    /// <summary>
    /// Returns the raw template with its placeholders. Unlike the Get helpers, this property does
    /// not fill the template, so a caller that displays it must pass it through string.Format with
    /// the right arguments.
    /// </summary>
    public string CurrentCpuUsageFormat => this["CurrentCpuUsageFormat"];
    public string StatusStarting => this["StatusStarting"];
    public string StatusStartingService => this["StatusStartingService"];
    public string StatusConnecting => this["StatusConnecting"];
    public string StatusConnectionFailed => this["StatusConnectionFailed"];
    public string StatusScanning => this["StatusScanning"];
    public string StatusScanTimeout => this["StatusScanTimeout"];
    public string StatusServiceTimeout => this["StatusServiceTimeout"];
    /// <summary>
    /// The same resource entry is also filled by GetStatusServiceNotFound. Read through this
    /// property, any placeholder in it stays unfilled.
    /// </summary>
    public string StatusServiceNotFound => this["StatusServiceNotFound"];

    /// <summary>
    /// Language names go through the current UI culture like every other string. After a switch,
    /// each language name is shown in the newly chosen language, not in its own.
    /// </summary>
    public string LangRussian => this["LangRussian"];
    public string LangEnglish => this["LangEnglish"];
    public string ThemeDark => this["ThemeDark"];
    public string ThemeLight => this["ThemeLight"];
    public string ThemeSystem => this["ThemeSystem"];

    public string AppName => this["AppName"];
    public string MatchTypePath => this["MatchTypePath"];
    public string MatchTypePathWildcard => this["MatchTypePathWildcard"];
    public string MatchTypePublisher => this["MatchTypePublisher"];
    /// <summary>
    /// Lookup is case-sensitive, so this key must be spelled MatchTypeSHA256 exactly in the
    /// resource table. An entry named MatchTypeSha256 would not match, and the caption would show
    /// the key.
    /// </summary>
    public string MatchTypeSHA256 => this["MatchTypeSHA256"];
    public string ActionNotifyRemove => this["ActionNotifyRemove"];
    public string ActionNotifyOnly => this["ActionNotifyOnly"];

    /// <summary>
    /// Context-menu captions. Every read goes through the indexer, so a menu built after
    /// ChangeLanguage picks up the new language on its first read.
    /// </summary>
    public string CtxToggleOn => this["CtxToggleOn"];
    public string CtxToggleOff => this["CtxToggleOff"];
    public string CtxOpenFileLocation => this["CtxOpenFileLocation"];
    public string CtxCopyPath => this["CtxCopyPath"];
    public string CtxBlock => this["CtxBlock"];
    public string CtxRemoveFromSystem => this["CtxRemoveFromSystem"];

    public string RemoveConfirmTitle => this["RemoveConfirmTitle"];
    public string RemoveConfirmMessage => this["RemoveConfirmMessage"];
    public string RemoveWithBlock => this["RemoveWithBlock"];
    public string RemoveWithoutBlock => this["RemoveWithoutBlock"];

    public string NotifTitle => this["NotifTitle"];

    /// <summary>
    /// Captions for startup location kinds. This class does not map location values to these
    /// captions; it only exposes them by name. LocUnknown is an ordinary key with no special
    /// fallback role in this code.
    /// </summary>
    public string LocRegistryRun => this["LocRegistryRun"];
    public string LocRegistryRunOnce => this["LocRegistryRunOnce"];
    public string LocRegistryRunServices => this["LocRegistryRunServices"];
    public string LocRegistryPolicies => this["LocRegistryPolicies"];
    public string LocStartupFolder => this["LocStartupFolder"];
    public string LocService => this["LocService"];
    public string LocDriver => this["LocDriver"];
    public string LocTaskScheduler => this["LocTaskScheduler"];
    public string LocWinlogon => this["LocWinlogon"];
    public string LocBootExecute => this["LocBootExecute"];
    public string LocAppInit => this["LocAppInit"];
    public string LocContextMenuHandler => this["LocContextMenuHandler"];
    public string LocBHO => this["LocBHO"];
    public string LocIFEO => this["LocIFEO"];
    public string LocGpoStartup => this["LocGpoStartup"];
    public string LocGpoLogon => this["LocGpoLogon"];
    public string LocWmi => this["LocWmi"];
    public string LocComObject => this["LocComObject"];
    public string LocBrowserPlugin => this["LocBrowserPlugin"];
    public string LocNetworkProvider => this["LocNetworkProvider"];
    public string LocPrintMonitor => this["LocPrintMonitor"];
    public string LocLsa => this["LocLsa"];
    public string LocProtocol => this["LocProtocol"];
    public string LocAppPaths => this["LocAppPaths"];
    public string LocKeyboardHook => this["LocKeyboardHook"];
    public string LocAppxStartupTask => this["LocAppxStartupTask"];
    public string LocActiveSetup => this["LocActiveSetup"];
    public string LocDrivers32 => this["LocDrivers32"];
    public string LocShellExtension => this["LocShellExtension"];
    public string LocLocationLabel => this["LocLocationLabel"];
    public string LocUnknown => this["LocUnknown"];

    /// <summary>
    /// The short status words are independent entries from the longer StatusOn and StatusOff
    /// captions above.
    /// </summary>
    public string StatusEnabledShort => this["StatusEnabledShort"];
    public string StatusDisabledShort => this["StatusDisabledShort"];
    public string StatusBlockedShort => this["StatusBlockedShort"];
    public string StatusDelayedShort => this["StatusDelayedShort"];
    public string CtxDelayedStartup => this["CtxDelayedStartup"];
    public string CtxCancelDelay => this["CtxCancelDelay"];
    public string CtxLaunchNow => this["CtxLaunchNow"];
    public string CtxChangeDelay => this["CtxChangeDelay"];
    /// <summary>
    /// Holds only a unit caption. This code does not attach a number to it, so a caller must join
    /// the value and the caption itself.
    /// </summary>
    public string SecondsShort => this["SecondsShort"];
    public string ToggleEnable => this["ToggleEnable"];
    public string ToggleDisable => this["ToggleDisable"];
    public string ToggleUnblock => this["ToggleUnblock"];

    /// <summary>
    /// The description entries may hold long text. The indexer returns them verbatim, line breaks
    /// included, with no trimming or formatting.
    /// </summary>
    public string AiSection => this["AiSection"];
    public string AiEnableLabel => this["AiEnableLabel"];
    public string AiEnableToggle => this["AiEnableToggle"];
    public string AiEnableDescription => this["AiEnableDescription"];
    public string AiApiKeyLabel => this["AiApiKeyLabel"];
    public string AiApiKeyDescription => this["AiApiKeyDescription"];
    public string AiApiUrlLabel => this["AiApiUrlLabel"];
    public string AiApiUrlDescription => this["AiApiUrlDescription"];
    public string AiModelLabel => this["AiModelLabel"];
    public string AiModelDescription => this["AiModelDescription"];
    public string AiTestConnectionButton => this["AiTestConnectionButton"];
    public string AiTestingStatus => this["AiTestingStatus"];
    public string KillOnDisableLabel => this["KillOnDisableLabel"];
    public string KillOnDisableToggle => this["KillOnDisableToggle"];
    public string KillOnDisableDescription => this["KillOnDisableDescription"];

    /// <summary>
    /// ServiceNotFound reads the same entry that GetServiceNotFound fills with a path. Read through
    /// this property, any placeholder in it stays unfilled.
    /// </summary>
    public string PipeClientConnected => this["PipeClientConnected"];
    public string PipeClientDisconnected => this["PipeClientDisconnected"];
    public string PipeClientError => this["PipeClientError"];
    public string PipeServerError => this["PipeServerError"];
    public string PipeServerStarted => this["PipeServerStarted"];
    public string PipeServerStopped => this["PipeServerStopped"];
    public string ScanRegistry => this["ScanRegistry"];
    public string ScanServices => this["ScanServices"];
    public string ScanStartupFolder => this["ScanStartupFolder"];
    public string ScanTaskScheduler => this["ScanTaskScheduler"];
    public string ScanTimeoutMessage => this["ScanTimeoutMessage"];
    public string ServiceNotFound => this["ServiceNotFound"];
    public string ServiceNotStarted => this["ServiceNotStarted"];
    public string ServiceRegistrationFailed => this["ServiceRegistrationFailed"];
    public string ServiceScCreateFailed => this["ServiceScCreateFailed"];
    public string ServiceStartFailed => this["ServiceStartFailed"];
    public string TaskSchedulerCrash => this["TaskSchedulerCrash"];
    public string TaskSchedulerError => this["TaskSchedulerError"];
    public string UnknownMessageType => this["UnknownMessageType"];

    /// <summary>
    /// Each helper below pairs a fixed key with typed arguments and formats with the UI culture,
    /// skipping the validation that Format performs. For GetStatusLoaded(42), the template's {0}
    /// becomes "42"; a template without {0} simply ignores the argument.
    /// </summary>
    public string GetStatusLoaded(int count) => string.Format(CultureInfo.CurrentUICulture, this["StatusLoaded"], count);
    public string GetStatusError(string message) => string.Format(CultureInfo.CurrentUICulture, this["StatusError"], message);
    /// <summary>
    /// Uses the same key as the ServiceNotFound property; here the path fills {0}.
    /// </summary>
    public string GetServiceNotFound(string path) => string.Format(CultureInfo.CurrentUICulture, this["ServiceNotFound"], path);
    /// <summary>
    /// name fills {0} and location fills {1}. The link is by position only, so swapping the
    /// arguments swaps them in the text.
    /// </summary>
    public string GetNotifText(string name, string location) => string.Format(CultureInfo.CurrentUICulture, this["NotifText"], name, location);

    /// <summary>
    /// Title read raw; the matching body with the entry name inserted comes from
    /// GetBlacklistNotifText.
    /// </summary>
    public string BlacklistNotifTitle => this["BlacklistNotifTitle"];
    /// <summary>
    /// The name fills {0}. A null name is formatted as an empty string by string.Format rather than
    /// throwing.
    /// </summary>
    public string GetBlacklistNotifText(string name) => string.Format(CultureInfo.CurrentUICulture, this["BlacklistNotifText"], name);

    /// <summary>
    /// One shared title serves every action notification; only the body, chosen by
    /// GetActionNotifText, varies.
    /// </summary>
    public string ActionNotifTitle => this["ActionNotifTitle"];
    /// <summary>
    /// Maps an action code to one of several notification templates and inserts the entry name as
    /// {0}. Matching is exact and case-sensitive, so "Killed" does not select the template for
    /// "killed" and instead falls to the default arm.
    /// </summary>
    public string GetActionNotifText(string action, string name)
    {
        // Used only as the format provider; the indexer reads CurrentUICulture again on its own.
        var culture = CultureInfo.CurrentUICulture;
        // Unlisted codes fall to the discard arm. A code that begins with "policyBlocked", such as
        // "policyBlockedTemp", selects ActionPolicyBlocked, and any other code, such as "paused",
        // selects the generic ActionPerformed. StartsWith with a single string argument compares
        // using the current culture. A null action also lands in the discard arm, where calling
        // StartsWith on it throws NullReferenceException.
        var key = action switch
        {
            "killed" => "ActionKilled",
            "disabled" => "ActionDisabled",
            "disabledKilled" => "ActionDisabledKilled",
            "disabledKillSkipped" => "ActionDisabledKillSkipped",
            "autoDisabled" => "ActionAutoDisabled",
            "autoDisabledKilled" => "ActionAutoDisabledKilled",
            "autoDisabledKillSkipped" => "ActionAutoDisabledKillSkipped",
            "removed" => "ActionRemoved",
            "restored" => "ActionRestored",
            "removedAgain" => "ActionRemovedAgain",
            "lockdownBlocked" => "ActionLockdownBlocked",
            _ => action.StartsWith("policyBlocked") ? "ActionPolicyBlocked" : "ActionPerformed"
        };

        // Only the name is passed, so every selected template may use {0} alone. A higher index
        // throws FormatException.
        return string.Format(culture, this[key], name);
    }

    /// <summary>
    /// Progress steps for service startup, each a separate plain entry. None of them takes
    /// arguments; the waiting and attempt messages that carry numbers are the Get helpers further
    /// down.
    /// </summary>
    public string StatusCheckingService => this["StatusCheckingService"];
    public string StatusRegisteringService => this["StatusRegisteringService"];
    public string StatusConfiguringAutoStart => this["StatusConfiguringAutoStart"];
    public string StatusUpdatingServicePath => this["StatusUpdatingServicePath"];
    public string StatusStartingServiceProcess => this["StatusStartingServiceProcess"];
    public string StatusLoadingEntries => this["StatusLoadingEntries"];
    public string BtnRetry => this["BtnRetry"];
    public string BtnExit => this["BtnExit"];
    public string ServiceUacCanceled => this["ServiceUacCanceled"];

    /// <summary>
    /// The button caption and its tooltip are independent entries.
    /// </summary>
    public string BtnExportReport => this["BtnExportReport"];
    public string TooltipExportReport => this["TooltipExportReport"];

    public string ExportReportDialogTitle => this["ExportReportDialogTitle"];
    public string ExportReportFilter => this["ExportReportFilter"];
    public string ExportReportSuccess => this["ExportReportSuccess"];
    public string ExportReportError => this["ExportReportError"];
    public string RemoteNotificationsSection => this["RemoteNotificationsSection"];
    public string RemoteNotificationsDescription => this["RemoteNotificationsDescription"];
    public string TelegramSection => this["TelegramSection"];
    public string TelegramEnableToggle => this["TelegramEnableToggle"];
    public string TelegramBotTokenLabel => this["TelegramBotTokenLabel"];
    public string TelegramBotTokenDescription => this["TelegramBotTokenDescription"];
    public string TelegramChatIdLabel => this["TelegramChatIdLabel"];
    public string TelegramChatIdDescription => this["TelegramChatIdDescription"];
    public string TestTelegramButton => this["TestTelegramButton"];
    public string DiscordSection => this["DiscordSection"];
    public string DiscordEnableToggle => this["DiscordEnableToggle"];
    public string DiscordWebhookUrlLabel => this["DiscordWebhookUrlLabel"];
    public string DiscordWebhookUrlDescription => this["DiscordWebhookUrlDescription"];
    public string TestDiscordButton => this["TestDiscordButton"];
    public string RemoteEventsSection => this["RemoteEventsSection"];
    public string RemoteNotifyNewEntryToggle => this["RemoteNotifyNewEntryToggle"];
    public string RemoteNotifyThreatToggle => this["RemoteNotifyThreatToggle"];
    public string RemoteNotifyBlockedToggle => this["RemoteNotifyBlockedToggle"];
    public string TestingRemoteNotificationStatus => this["TestingRemoteNotificationStatus"];
    /// <summary>
    /// Snapshot captions. Prompts and confirmations here are returned unfilled; if their text
    /// carries placeholders, the caller must fill them.
    /// </summary>
    public string SnapshotsTitle => this["SnapshotsTitle"];
    public string SnapshotsSubtitle => this["SnapshotsSubtitle"];
    public string SnapshotsBtn => this["SnapshotsBtn"];
    public string CreateSnapshotBtn => this["CreateSnapshotBtn"];
    public string SnapshotNamePrompt => this["SnapshotNamePrompt"];
    public string SnapshotDescPrompt => this["SnapshotDescPrompt"];
    public string SnapshotCreatedSuccess => this["SnapshotCreatedSuccess"];
    public string CompareSnapshotBtn => this["CompareSnapshotBtn"];
    public string DeleteSnapshotBtn => this["DeleteSnapshotBtn"];
    public string SnapshotDeleteConfirm => this["SnapshotDeleteConfirm"];
    public string SnapshotDiffAdded => this["SnapshotDiffAdded"];
    public string SnapshotDiffRemoved => this["SnapshotDiffRemoved"];
    public string SnapshotDiffModified => this["SnapshotDiffModified"];
    public string SnapshotDiffUnchanged => this["SnapshotDiffUnchanged"];
    public string SnapshotApplyFilter => this["SnapshotApplyFilter"];
    public string SnapshotResetFilter => this["SnapshotResetFilter"];
    public string SnapshotNoSnapshots => this["SnapshotNoSnapshots"];
    public string SnapshotBadgeNew => this["SnapshotBadgeNew"];
    public string SnapshotBadgeModified => this["SnapshotBadgeModified"];
    /// <summary>
    /// Boot-time page captions. The related comparison sentences that carry a value are the
    /// GetBootTime helpers further down.
    /// </summary>
    public string NavBootTime => this["NavBootTime"];
    public string NavSnapshots => this["NavSnapshots"];
    public string BootTimeTitle => this["BootTimeTitle"];
    public string BootTimeSubtitle => this["BootTimeSubtitle"];
    public string BootTimeRefresh => this["BootTimeRefresh"];
    public string BootTimeNoData => this["BootTimeNoData"];
    public string BootTimeOverall => this["BootTimeOverall"];
    public string BootTimeToDesktop => this["BootTimeToDesktop"];
    public string BootTimePostBoot => this["BootTimePostBoot"];
    public string BootTimeAppsCount => this["BootTimeAppsCount"];
    public string BootTimeOffendersTitle => this["BootTimeOffendersTitle"];
    public string BootTimeHistoryTitle => this["BootTimeHistoryTitle"];
    public string BootTimeColCategory => this["BootTimeColCategory"];
    public string BootTimeColName => this["BootTimeColName"];
    public string BootTimeColPublisher => this["BootTimeColPublisher"];
    public string BootTimeColTotalTime => this["BootTimeColTotalTime"];
    public string BootTimeColDelay => this["BootTimeColDelay"];
    public string BootTimeHistColDate => this["BootTimeHistColDate"];
    public string BootTimeHistColTotal => this["BootTimeHistColTotal"];
    public string BootTimeHistColDesktop => this["BootTimeHistColDesktop"];
    public string BootTimeHistColPost => this["BootTimeHistColPost"];
    public string BootTimeHistColApps => this["BootTimeHistColApps"];
    public string BootTimeHistColRating => this["BootTimeHistColRating"];
    public string DetailMainInfo => this["DetailMainInfo"];
    public string DetailPath => this["DetailPath"];
    public string DetailCommand => this["DetailCommand"];
    public string DetailDetected => this["DetailDetected"];
    public string DetailDelay => this["DetailDelay"];
    public string DetailHash => this["DetailHash"];
    public string DetailRefreshAi => this["DetailRefreshAi"];
    /// <summary>
    /// The number in this key name is part of the key only and is not read by any code here. If the
    /// delay changes elsewhere, the caption keeps whatever its resource text says until that text
    /// is edited.
    /// </summary>
    public string DetailDelay30s => this["DetailDelay30s"];
    public string PublisherUnverified => this["PublisherUnverified"];
    public string ImpactLow => this["ImpactLow"];
    public string ImpactMedium => this["ImpactMedium"];
    public string ImpactHigh => this["ImpactHigh"];
    public string SnapSavedSnapshots => this["SnapSavedSnapshots"];
    public string SnapColName => this["SnapColName"];
    public string SnapColDate => this["SnapColDate"];
    public string SnapColEntries => this["SnapColEntries"];
    public string SnapColMachine => this["SnapColMachine"];
    public string SnapColDesc => this["SnapColDesc"];
    public string SnapBtnCompare => this["SnapBtnCompare"];
    public string SnapCompareTooltip => this["SnapCompareTooltip"];
    public string SnapDeleteTooltip => this["SnapDeleteTooltip"];
    public string SnapResultsHeader => this["SnapResultsHeader"];
    public string SnapColLocation => this["SnapColLocation"];
    public string SnapColCommandLine => this["SnapColCommandLine"];
    public string SnapColChangedParams => this["SnapColChangedParams"];
    public string SnapColCurrentState => this["SnapColCurrentState"];
    public string SnapColBaselineState => this["SnapColBaselineState"];
    public string SnapBtnClose => this["SnapBtnClose"];
    /// <summary>
    /// The delta arrives already formatted as text, so the template only positions it.
    /// GetBootTimeFaster("3.2 s") puts "3.2 s" at {0}, and culture formatting does not change a
    /// string argument.
    /// </summary>
    public string GetBootTimeFaster(string delta) => string.Format(CultureInfo.CurrentUICulture, this["BootTimeFaster"], delta);
    public string GetBootTimeSlower(string delta) => string.Format(CultureInfo.CurrentUICulture, this["BootTimeSlower"], delta);
    public string GetSnapshotDiffTitle(string snapshotName) => string.Format(CultureInfo.CurrentUICulture, this["SnapshotDiffTitle"], snapshotName);
    /// <summary>
    /// name, added and modified fill {0}, {1} and {2} in that order. The counts are formatted with
    /// the UI culture, so a template that gives them a numeric specifier gets language-specific
    /// separators.
    /// </summary>
    public string GetSnapshotActiveComparison(string name, int added, int modified) => string.Format(CultureInfo.CurrentUICulture, this["SnapshotActiveComparison"], name, added, modified);
    /// <summary>
    /// The integer seconds value fills {0}; for 15, the text shows 15 wherever {0} sits.
    /// </summary>
    public string GetStatusWaitingServiceReady(int seconds) => string.Format(CultureInfo.CurrentUICulture, this["StatusWaitingServiceReady"], seconds);
    /// <summary>
    /// For attempt 2 of a total of 5, {0} becomes 2 and {1} becomes 5.
    /// </summary>
    public string GetStatusConnectingAttempt(int attempt, int total) => string.Format(CultureInfo.CurrentUICulture, this["StatusConnectingAttempt"], attempt, total);

    public string ActionProcessConnections => this["ActionProcessConnections"];
    public string ProcessConnectionsTitle => this["ProcessConnectionsTitle"];

    /// <summary>
    /// Legend and notice entries are separate keys per signature state, so each state's wording is
    /// translated on its own.
    /// </summary>
    public string AuthenticodeSection => this["AuthenticodeSection"];
    public string AuthenticodeDescription => this["AuthenticodeDescription"];
    public string AuthenticodeEngineStatus => this["AuthenticodeEngineStatus"];
    public string AuthenticodeCacheNotice => this["AuthenticodeCacheNotice"];
    public string AuthenticodeLegendTitle => this["AuthenticodeLegendTitle"];
    public string AuthenticodeLegendValid => this["AuthenticodeLegendValid"];
    public string AuthenticodeLegendTampered => this["AuthenticodeLegendTampered"];
    public string AuthenticodeLegendUntrusted => this["AuthenticodeLegendUntrusted"];
    public string AuthenticodeLegendUnsigned => this["AuthenticodeLegendUnsigned"];
    public string AuthenticodeAiIntegration => this["AuthenticodeAiIntegration"];

    public string KasperskySection => this["KasperskySection"];
    public string KasperskyDescription => this["KasperskyDescription"];
    public string KasperskyEnabledLabel => this["KasperskyEnabledLabel"];
    public string KasperskyEnabledToggle => this["KasperskyEnabledToggle"];
    public string KasperskyApiKeyLabel => this["KasperskyApiKeyLabel"];
    public string KasperskyApiKeyDescription => this["KasperskyApiKeyDescription"];
    public string KasperskyApiUrlLabel => this["KasperskyApiUrlLabel"];
    public string KasperskyApiUrlDescription => this["KasperskyApiUrlDescription"];
    public string KasperskyTestConnectionButton => this["KasperskyTestConnectionButton"];
    public string KasperskyTestingStatus => this["KasperskyTestingStatus"];
    public string CtxScanKaspersky => this["CtxScanKaspersky"];
    public string KasperskyScanCompletedTitle => this["KasperskyScanCompletedTitle"];
    public string KasperskyScanCompletedMsg => this["KasperskyScanCompletedMsg"];
    public string KasperskyScanFailedMsg => this["KasperskyScanFailedMsg"];
    public string BtnCheckKaspersky => this["BtnCheckKaspersky"];
    /// <summary>
    /// The audit and enforce captions are plain text. Which mode is active is not decided here.
    /// </summary>
    public string AutoGuardsSection => this["AutoGuardsSection"];
    public string AutoGuardsDescription => this["AutoGuardsDescription"];
    public string AutoGuardsModeLabel => this["AutoGuardsModeLabel"];
    public string AutoGuardsModeAudit => this["AutoGuardsModeAudit"];
    public string AutoGuardsModeEnforce => this["AutoGuardsModeEnforce"];
    public string AutoGuardsRulesLabel => this["AutoGuardsRulesLabel"];
    public string GuardDangerousCliLabel => this["GuardDangerousCliLabel"];
    public string GuardDangerousCliToggle => this["GuardDangerousCliToggle"];
    public string GuardDangerousCliDescription => this["GuardDangerousCliDescription"];
    public string GuardTempPathLabel => this["GuardTempPathLabel"];
    public string GuardTempPathToggle => this["GuardTempPathToggle"];
    public string GuardTempPathDescription => this["GuardTempPathDescription"];
    public string GuardScriptsLabel => this["GuardScriptsLabel"];
    public string GuardScriptsToggle => this["GuardScriptsToggle"];
    public string GuardScriptsDescription => this["GuardScriptsDescription"];
    public string GuardUnsignedLabel => this["GuardUnsignedLabel"];
    public string GuardUnsignedToggle => this["GuardUnsignedToggle"];
    public string GuardUnsignedDescription => this["GuardUnsignedDescription"];
    public string GuardNewServicesLabel => this["GuardNewServicesLabel"];
    public string GuardNewServicesToggle => this["GuardNewServicesToggle"];
    public string GuardNewServicesDescription => this["GuardNewServicesDescription"];
    public string GuardSystemProtectedNotice => this["GuardSystemProtectedNotice"];
    /// <summary>
    /// This is the same key GetActionNotifText selects for codes starting with "policyBlocked".
    /// Read here, it comes back unformatted.
    /// </summary>
    public string ActionPolicyBlocked => this["ActionPolicyBlocked"];

    /// <summary>
    /// Captions for the modules and handles views. The empty-state texts are separate entries from
    /// the placeholders and column headers.
    /// </summary>
    public string ProcessModulesTitle => this["ProcessModulesTitle"];
    public string PmTabModules => this["PmTabModules"];
    public string PmTabHandles => this["PmTabHandles"];
    public string PmTotalModules => this["PmTotalModules"];
    public string PmSignedModules => this["PmSignedModules"];
    public string PmUnsignedOrTemp => this["PmUnsignedOrTemp"];
    public string PmTotalHandles => this["PmTotalHandles"];
    public string PmSearchPlaceholder => this["PmSearchPlaceholder"];
    public string PmColModuleName => this["PmColModuleName"];
    public string PmColBaseAddress => this["PmColBaseAddress"];
    public string PmColSize => this["PmColSize"];
    public string PmColSignature => this["PmColSignature"];
    public string PmColPublisher => this["PmColPublisher"];
    public string PmColPath => this["PmColPath"];
    public string PmColDescription => this["PmColDescription"];
    public string PmColHandleType => this["PmColHandleType"];
    public string PmColHandleValue => this["PmColHandleValue"];
    public string PmColHandleName => this["PmColHandleName"];
    public string PmCtxOpenLocation => this["PmCtxOpenLocation"];
    public string PmCtxCopyPath => this["PmCtxCopyPath"];
    public string PmCtxCopyName => this["PmCtxCopyName"];
    public string PmCtxCheckKaspersky => this["PmCtxCheckKaspersky"];
    public string PmCtxCheckVirusTotal => this["PmCtxCheckVirusTotal"];
    public string PmEmptyModules => this["PmEmptyModules"];
    public string PmEmptyHandles => this["PmEmptyHandles"];
    public string ActionProcessModules => this["ActionProcessModules"];

    /// <summary>
    /// Captions for the system information card. Copy and refresh captions are independent of the
    /// toast shown after copying.
    /// </summary>
    public string SysInfoBtn => this["SysInfoBtn"];
    public string SysInfoTooltip => this["SysInfoTooltip"];
    public string SysInfoTitle => this["SysInfoTitle"];
    public string SysInfoSubtitle => this["SysInfoSubtitle"];
    public string SysInfoCardHardware => this["SysInfoCardHardware"];
    public string SysInfoCardOs => this["SysInfoCardOs"];
    public string SysInfoCardDisks => this["SysInfoCardDisks"];
    public string SysInfoCpu => this["SysInfoCpu"];
    public string SysInfoCores => this["SysInfoCores"];
    public string SysInfoRam => this["SysInfoRam"];
    public string SysInfoOsName => this["SysInfoOsName"];
    public string SysInfoBuild => this["SysInfoBuild"];
    public string SysInfoMachine => this["SysInfoMachine"];
    public string SysInfoUser => this["SysInfoUser"];
    public string SysInfoUptime => this["SysInfoUptime"];
    public string SysInfoCopyBtn => this["SysInfoCopyBtn"];
    public string SysInfoCopiedToast => this["SysInfoCopiedToast"];
    public string SysInfoRefreshBtn => this["SysInfoRefreshBtn"];

    /// <summary>
    /// Update settings captions. The texts that take a version or progress value are exposed as raw
    /// Format entries just below.
    /// </summary>
    public string UpdateSectionTitle => this["UpdateSectionTitle"];
    public string UpdateSectionDescription => this["UpdateSectionDescription"];
    public string AutoCheckUpdatesLabel => this["AutoCheckUpdatesLabel"];
    public string AutoCheckUpdatesToggle => this["AutoCheckUpdatesToggle"];
    public string UpdateCheckActionLabel => this["UpdateCheckActionLabel"];
    public string CheckUpdatesButton => this["CheckUpdatesButton"];
    public string UpdateInfoLabel => this["UpdateInfoLabel"];
    public string CheckingForUpdatesText => this["CheckingForUpdatesText"];
    public string UpdateLatestVersionInstalledText => this["UpdateLatestVersionInstalledText"];
    public string UpdateCheckFailedText => this["UpdateCheckFailedText"];
    /// <summary>
    /// UpdateAvailableFormat and DownloadProgressStatusFormat come back as raw templates. The
    /// caller fills their placeholders with string.Format.
    /// </summary>
    public string UpdateAvailableFormat => this["UpdateAvailableFormat"];
    public string UpdateDialogTitle => this["UpdateDialogTitle"];
    public string UpdateDialogSubtitle => this["UpdateDialogSubtitle"];
    public string UpdateNowButton => this["UpdateNowButton"];
    public string RemindLaterButton => this["RemindLaterButton"];
    public string SkipVersionButton => this["SkipVersionButton"];
    public string InstallAndRestartButton => this["InstallAndRestartButton"];
    public string DownloadProgressStatusFormat => this["DownloadProgressStatusFormat"];
    public string UpdateChangelogLabel => this["UpdateChangelogLabel"];

    public string FwStatusAllowed => this["FwStatusAllowed"];
    public string FwStatusBlocked => this["FwStatusBlocked"];
    public string FwStatusBlockedInbound => this["FwStatusBlockedInbound"];
    public string FwStatusBlockedOutbound => this["FwStatusBlockedOutbound"];
    public string FwStatusBlockedBoth => this["FwStatusBlockedBoth"];
    public string FwStatusBanned => this["FwStatusBanned"];
    public string FwStatusProtected => this["FwStatusProtected"];
    public string BlockIp => this["BlockIp"];
    public string UnblockIp => this["UnblockIp"];
    /// <summary>
    /// The durations in these key names are part of the key only. No duration is parsed or computed
    /// here, and the caption text is whatever each language's entry holds.
    /// </summary>
    public string BanDuration15m => this["BanDuration15m"];
    public string BanDuration1h => this["BanDuration1h"];
    public string BanDuration24h => this["BanDuration24h"];
    public string BanPermanent => this["BanPermanent"];
    public string BlockIpTooltip => this["BlockIpTooltip"];
    public string UnblockIpTooltip => this["UnblockIpTooltip"];
    public string BanDurationTooltip => this["BanDurationTooltip"];
    public string PortDefenderTitle => this["PortDefenderTitle"];
    public string PortDefenderSubtitle => this["PortDefenderSubtitle"];
    public string PortDefenderEnabledToggle => this["PortDefenderEnabledToggle"];
    public string PortDefenderProtectedPortsLabel => this["PortDefenderProtectedPortsLabel"];
    public string PortDefenderProtectedPortsTooltip => this["PortDefenderProtectedPortsTooltip"];
    public string PortDefenderThresholdLabel => this["PortDefenderThresholdLabel"];
    public string PortDefenderThresholdTooltip => this["PortDefenderThresholdTooltip"];
    public string PortDefenderWindowLabel => this["PortDefenderWindowLabel"];
    public string PortDefenderWindowTooltip => this["PortDefenderWindowTooltip"];
    public string PortDefenderBanDurationLabel => this["PortDefenderBanDurationLabel"];
    public string PortDefenderBanDurationTooltip => this["PortDefenderBanDurationTooltip"];
    public string PortDefenderAutoEscalateToggle => this["PortDefenderAutoEscalateToggle"];
    public string PortDefenderTrustPrivateToggle => this["PortDefenderTrustPrivateToggle"];
    public string PortDefenderWhitelistLabel => this["PortDefenderWhitelistLabel"];
    public string PortDefenderWhitelistTooltip => this["PortDefenderWhitelistTooltip"];
    public string PortDefenderRulesTitle => this["PortDefenderRulesTitle"];
    public string PortDefenderActiveBansTitle => this["PortDefenderActiveBansTitle"];
    public string PortDefenderUnbanAllButton => this["PortDefenderUnbanAllButton"];
    public string PortDefenderSaveButton => this["PortDefenderSaveButton"];
    public string PortDefenderCloseButton => this["PortDefenderCloseButton"];

    public string NavFirewall => this["NavFirewall"];
    public string NetAlertBtnWhitelist => this["NetAlertBtnWhitelist"];
    public string NetAlertWhitelistTip => this["NetAlertWhitelistTip"];
    public string FirewallHubTitle => this["FirewallHubTitle"];
    /// <summary>
    /// RuleActionAllow, RuleActionBlock, RuleDirIn and RuleDirOut read keys separate from the
    /// FwRuleAction and FwRuleDir entries further down. The same concept can therefore be worded
    /// differently in each view, and a wording change may need editing in both entries.
    /// </summary>
    public string RuleActionAllow => this["RuleActionAllow"];
    public string RuleActionBlock => this["RuleActionBlock"];
    public string RuleDirIn => this["RuleDirIn"];
    public string RuleDirOut => this["RuleDirOut"];
    /// <summary>
    /// The FilteringMode keys here and the NetFilterMode keys below are separate resource entries
    /// with parallel names.
    /// </summary>
    public string FilteringModeNormal => this["FilteringModeNormal"];
    public string FilteringModeWhitelist => this["FilteringModeWhitelist"];
    public string FilteringModeKillswitch => this["FilteringModeKillswitch"];
    public string BtnCreateRule => this["BtnCreateRule"];
    public string BtnEditRule => this["BtnEditRule"];
    public string BtnDeleteRule => this["BtnDeleteRule"];
    /// <summary>
    /// total, established and listening fill {0}, {1} and {2}; the call (12, 5, 3) puts 12 at {0},
    /// 5 at {1} and 3 at {2}.
    /// </summary>
    public string GetFwSocketCount(int total, int established, int listening) => string.Format(CultureInfo.CurrentUICulture, this["FwSocketCountFormat"], total, established, listening);
    /// <summary>
    /// expiresText arrives already formatted and fills {0}, and repeatCount fills {1}.
    /// GetPortDefenderBanPermanent below uses its own template, with repeatCount at {0}.
    /// </summary>
    public string GetPortDefenderBanStatus(string expiresText, int repeatCount) => string.Format(CultureInfo.CurrentUICulture, this["PortDefenderBanStatusFormat"], expiresText, repeatCount);
    public string GetPortDefenderBanPermanent(int repeatCount) => string.Format(CultureInfo.CurrentUICulture, this["PortDefenderBanPermanentFormat"], repeatCount);

    public string NetFwStateUnknown => this["NetFwStateUnknown"];
    public string NetStatusLoading => this["NetStatusLoading"];
    public string NetProfileDomainDefault => this["NetProfileDomainDefault"];
    public string NetProfilePrivateDefault => this["NetProfilePrivateDefault"];
    public string NetProfilePublicDefault => this["NetProfilePublicDefault"];
    public string NetBtnRefreshStatus => this["NetBtnRefreshStatus"];
    public string NetFilteringModeHeader => this["NetFilteringModeHeader"];
    public string NetFilterModeNormal => this["NetFilterModeNormal"];
    public string NetFilterModeWhitelist => this["NetFilterModeWhitelist"];
    public string NetFilterModeKillswitch => this["NetFilterModeKillswitch"];
    public string NetInteractiveAlertsCheck => this["NetInteractiveAlertsCheck"];
    public string NetInteractiveAlertsTip => this["NetInteractiveAlertsTip"];
    public string NetLiveConnectionsHeader => this["NetLiveConnectionsHeader"];
    public string NetFilterAll => this["NetFilterAll"];
    public string NetFilterWan => this["NetFilterWan"];
    public string NetFilterLan => this["NetFilterLan"];
    public string NetFilterEstablished => this["NetFilterEstablished"];
    public string NetFilterListen => this["NetFilterListen"];
    /// <summary>
    /// The interval in the key name is part of the key only. The caption does not follow any timer
    /// setting.
    /// </summary>
    public string NetAutoRefresh2s => this["NetAutoRefresh2s"];
    public string NetBtnRefreshNow => this["NetBtnRefreshNow"];
    /// <summary>
    /// Reads the same entry that GetNetConnectionsSummary fills; this property returns it with its
    /// placeholders intact.
    /// </summary>
    public string NetConnectionsSummaryFormat => this["NetConnectionsSummaryFormat"];
    public string NetTabFirewallRules => this["NetTabFirewallRules"];
    public string NetRulesFilterLabel => this["NetRulesFilterLabel"];
    public string NetRulesFilterAll => this["NetRulesFilterAll"];
    public string NetRulesFilterInbound => this["NetRulesFilterInbound"];
    public string NetRulesFilterOutbound => this["NetRulesFilterOutbound"];
    public string NetRulesFilterBlock => this["NetRulesFilterBlock"];
    public string NetBtnCreateRule => this["NetBtnCreateRule"];
    public string NetBtnEditRule => this["NetBtnEditRule"];
    public string NetBtnDeleteRule => this["NetBtnDeleteRule"];
    public string NetBtnExport => this["NetBtnExport"];
    public string NetBtnExportTip => this["NetBtnExportTip"];
    public string NetBtnImport => this["NetBtnImport"];
    public string NetBtnImportTip => this["NetBtnImportTip"];
    public string NetBtnSecurityPresets => this["NetBtnSecurityPresets"];
    public string NetPresetMaxPrivacy => this["NetPresetMaxPrivacy"];
    public string NetPresetGaming => this["NetPresetGaming"];
    public string NetPresetPublicWifi => this["NetPresetPublicWifi"];
    public string NetPresetReset => this["NetPresetReset"];
    public string NetRulesTabHeader => this["NetRulesTabHeader"];
    public string NetAttackLogTabHeader => this["NetAttackLogTabHeader"];
    public string NetBtnRefreshRules => this["NetBtnRefreshRules"];
    public string NetBtnAntiTelemetry => this["NetBtnAntiTelemetry"];
    public string NetBtnAntiTelemetryTip => this["NetBtnAntiTelemetryTip"];
    public string NetTabPortDefender => this["NetTabPortDefender"];
    public string NetTabWhitelist => this["NetTabWhitelist"];
    public string NetTabBlacklist => this["NetTabBlacklist"];
    public string NetSearchWhitelistHint => this["NetSearchWhitelistHint"];
    public string NetSearchBlacklistHint => this["NetSearchBlacklistHint"];
    public string NetBtnAddToWhitelist => this["NetBtnAddToWhitelist"];
    public string NetBtnRemoveFromWhitelist => this["NetBtnRemoveFromWhitelist"];
    public string NetBtnAddToBlacklist => this["NetBtnAddToBlacklist"];
    public string NetBtnRemoveFromBlacklist => this["NetBtnRemoveFromBlacklist"];
    public string NetColFullPath => this["NetColFullPath"];
    public string NetColAddedAt => this["NetColAddedAt"];
    public string NetColBlockedAt => this["NetColBlockedAt"];
    public string NetNoWhitelistTitle => this["NetNoWhitelistTitle"];
    public string NetNoWhitelistSubtitle => this["NetNoWhitelistSubtitle"];
    public string NetNoBlacklistTitle => this["NetNoBlacklistTitle"];
    public string NetNoBlacklistSubtitle => this["NetNoBlacklistSubtitle"];
    public string NetTabAttackBans => this["NetTabAttackBans"];
    public string NetBtnUnbanSelectedIp => this["NetBtnUnbanSelectedIp"];
    public string NetBtnResetAllBans => this["NetBtnResetAllBans"];
    public string NetNoConnectionsTitle => this["NetNoConnectionsTitle"];
    public string NetNoConnectionsSubtitle => this["NetNoConnectionsSubtitle"];
    public string NetNoRulesTitle => this["NetNoRulesTitle"];
    public string NetNoBansTitle => this["NetNoBansTitle"];
    /// <summary>
    /// Rule editor captions. The create and edit titles are separate entries, so the dialog must
    /// choose between them.
    /// </summary>
    public string FwRuleCreateTitle => this["FwRuleCreateTitle"];
    public string FwRuleEditTitle => this["FwRuleEditTitle"];
    public string FwRuleSubtitle => this["FwRuleSubtitle"];
    public string FwRuleNameLabel => this["FwRuleNameLabel"];
    public string FwRuleDescLabel => this["FwRuleDescLabel"];
    public string FwRuleActionLabel => this["FwRuleActionLabel"];
    public string FwRuleActionAllow => this["FwRuleActionAllow"];
    public string FwRuleActionBlock => this["FwRuleActionBlock"];
    public string FwRuleDirectionLabel => this["FwRuleDirectionLabel"];
    public string FwRuleDirInbound => this["FwRuleDirInbound"];
    public string FwRuleDirOutbound => this["FwRuleDirOutbound"];
    public string FwRuleProtocolLabel => this["FwRuleProtocolLabel"];
    public string FwRuleLocalPortsLabel => this["FwRuleLocalPortsLabel"];
    public string FwRuleRemotePortsLabel => this["FwRuleRemotePortsLabel"];
    public string FwRuleRemoteIpsLabel => this["FwRuleRemoteIpsLabel"];
    public string FwRuleProgramPathLabel => this["FwRuleProgramPathLabel"];
    public string FwRuleBtnBrowse => this["FwRuleBtnBrowse"];
    public string FwRuleServiceNameLabel => this["FwRuleServiceNameLabel"];
    public string FwRuleProfilesLabel => this["FwRuleProfilesLabel"];
    public string FwRuleProfileDomain => this["FwRuleProfileDomain"];
    public string FwRuleProfilePrivate => this["FwRuleProfilePrivate"];
    public string FwRuleProfilePublic => this["FwRuleProfilePublic"];
    public string FwRuleEnabledCheck => this["FwRuleEnabledCheck"];
    public string FwRuleBtnSave => this["FwRuleBtnSave"];
    /// <summary>
    /// Alert button captions. Each button has a matching tooltip entry further down, with its own
    /// translation.
    /// </summary>
    public string NetAlertTitle => this["NetAlertTitle"];
    public string NetAlertBtnAllowAlways => this["NetAlertBtnAllowAlways"];
    public string NetAlertBtnAllowSession => this["NetAlertBtnAllowSession"];
    public string NetAlertBtnBlock => this["NetAlertBtnBlock"];
    public string NetColProcess => this["NetColProcess"];
    public string NetColProtocol => this["NetColProtocol"];
    public string NetColLocalAddress => this["NetColLocalAddress"];
    public string NetColRemoteAddress => this["NetColRemoteAddress"];
    public string NetColStatus => this["NetColStatus"];
    public string NetColNetworkGeo => this["NetColNetworkGeo"];
    public string NetColFirewall => this["NetColFirewall"];
    public string NetColEnabled => this["NetColEnabled"];
    public string NetColAction => this["NetColAction"];
    public string NetColDirection => this["NetColDirection"];
    public string NetColName => this["NetColName"];
    public string NetColProgram => this["NetColProgram"];
    public string NetColLocalPorts => this["NetColLocalPorts"];
    public string NetColRemoteAddresses => this["NetColRemoteAddresses"];
    public string NetColProfiles => this["NetColProfiles"];
    public string NetColIp => this["NetColIp"];
    public string NetColPort => this["NetColPort"];
    public string NetColAttempts => this["NetColAttempts"];
    public string NetColReason => this["NetColReason"];
    public string NetColRemaining => this["NetColRemaining"];
    public string NetColRepeats => this["NetColRepeats"];
    public string NetSearchConnectionsHint => this["NetSearchConnectionsHint"];
    public string NetSearchRulesHint => this["NetSearchRulesHint"];
    public string NetCtxBlockRemoteIp => this["NetCtxBlockRemoteIp"];
    public string NetCtxCreateRuleForProcess => this["NetCtxCreateRuleForProcess"];
    public string NetCtxCopyRemoteIp => this["NetCtxCopyRemoteIp"];
    public string NetCtxCopyEndpoint => this["NetCtxCopyEndpoint"];
    public string NetCtxWhois => this["NetCtxWhois"];
    public string NetCtxVirusTotal => this["NetCtxVirusTotal"];
    public string NetCtxKillProcess => this["NetCtxKillProcess"];
    public string NetNoRulesSubtitle => this["NetNoRulesSubtitle"];
    public string NetNoBansSubtitle => this["NetNoBansSubtitle"];
    public string NetDefenderStateLoading => this["NetDefenderStateLoading"];
    public string NetStatusReady => this["NetStatusReady"];
    /// <summary>
    /// Hint entries are returned verbatim. Any example values inside them are plain text, not
    /// validation rules.
    /// </summary>
    public string FwRuleProtocolAny => this["FwRuleProtocolAny"];
    public string FwRuleNameHint => this["FwRuleNameHint"];
    public string FwRuleDescHint => this["FwRuleDescHint"];
    public string FwRulePortsHint => this["FwRulePortsHint"];
    public string FwRuleRemoteIpsHint => this["FwRuleRemoteIpsHint"];
    public string FwRuleProgramHint => this["FwRuleProgramHint"];
    public string FwRuleServiceHint => this["FwRuleServiceHint"];
    public string FwRuleBtnCancel => this["FwRuleBtnCancel"];
    public string NetAlertCloseTip => this["NetAlertCloseTip"];
    public string NetAlertAllowAlwaysTip => this["NetAlertAllowAlwaysTip"];
    public string NetAlertAllowSessionTip => this["NetAlertAllowSessionTip"];
    public string NetAlertBlockTip => this["NetAlertBlockTip"];
    public string NetAlertCountdownHint => this["NetAlertCountdownHint"];
    /// <summary>
    /// A raw template that nothing in this class fills.
    /// </summary>
    public string NetBansCountFormat => this["NetBansCountFormat"];
    public string PortDefenderPortsHint => this["PortDefenderPortsHint"];
    public string PortDefenderWhitelistHint => this["PortDefenderWhitelistHint"];

    /// <summary>
    /// total, wan and processes fill {0}, {1} and {2}. The template shared with
    /// NetConnectionsSummaryFormat decides which of them appear.
    /// </summary>
    public string GetNetConnectionsSummary(int total, int wan, int processes) => string.Format(CultureInfo.CurrentUICulture, this["NetConnectionsSummaryFormat"], total, wan, processes);
    /// <summary>
    /// Uses the same key as the StatusServiceNotFound property; here the name fills {0}.
    /// </summary>
    public string GetStatusServiceNotFound(string name) => string.Format(CultureInfo.CurrentUICulture, this["StatusServiceNotFound"], name);

    /// <summary>
    /// Titles and messages for confirmations. The confirmations that take arguments are the Get
    /// helpers after this group, each reading a key that ends in Format.
    /// </summary>
    public string NetKillswitchConfirmMsg => this["NetKillswitchConfirmMsg"];
    public string NetKillswitchConfirmTitle => this["NetKillswitchConfirmTitle"];
    public string NetDeleteRuleConfirmTitle => this["NetDeleteRuleConfirmTitle"];
    public string NetClearBansConfirmTitle => this["NetClearBansConfirmTitle"];
    public string NetKillProcessConfirmTitle => this["NetKillProcessConfirmTitle"];
    public string NetImportConfirmTitle => this["NetImportConfirmTitle"];
    public string NetImportCompletedTitle => this["NetImportCompletedTitle"];
    public string NetPresetAppliedTitle => this["NetPresetAppliedTitle"];
    public string FwPortsOnlyTcpUdpMsg => this["FwPortsOnlyTcpUdpMsg"];
    public string FwPortsOnlyTcpUdpTitle => this["FwPortsOnlyTcpUdpTitle"];
    public string FwSelfBlockGuardTitle => this["FwSelfBlockGuardTitle"];

    /// <summary>
    /// direction is typed as object and formatted through its own ToString. An enum value therefore
    /// appears as its member name unless the template gives a format specifier, and null appears as
    /// an empty string.
    /// </summary>
    public string GetNetDeleteRuleConfirm(string name, object direction) => string.Format(CultureInfo.CurrentUICulture, this["NetDeleteRuleConfirmFormat"], name, direction);
    /// <summary>
    /// The count fills {0}. With the UI culture as provider, a template specifier such as {0:N0}
    /// renders 1500 with that language's group separator.
    /// </summary>
    public string GetNetClearBansConfirm(int count) => string.Format(CultureInfo.CurrentUICulture, this["NetClearBansConfirmFormat"], count);
    public string GetNetKillProcessConfirm(string processName, int pid) => string.Format(CultureInfo.CurrentUICulture, this["NetKillProcessConfirmFormat"], processName, pid);
    public string GetNetImportConfirm(int count) => string.Format(CultureInfo.CurrentUICulture, this["NetImportConfirmFormat"], count);
    public string GetNetStatusExported(int count, string fileName) => string.Format(CultureInfo.CurrentUICulture, this["NetStatusExportedFormat"], count, fileName);
    public string GetNetStatusPresetApplied(string displayName, int applied) => string.Format(CultureInfo.CurrentUICulture, this["NetStatusPresetAppliedFormat"], displayName, applied);
    /// <summary>
    /// GetNetImportCompleted(7, 2) puts 7 at {0} and 2 at {1}.
    /// </summary>
    public string GetNetImportCompleted(int imported, int skipped) => string.Format(CultureInfo.CurrentUICulture, this["NetImportCompletedFormat"], imported, skipped);

    /// <summary>
    /// Switches the display language and tells bound views to refresh. The code must be a culture
    /// name CultureInfo accepts, such as "ru-RU" or "en". An unknown name throws
    /// CultureNotFoundException and a null one throws ArgumentNullException.
    /// </summary>
    public void ChangeLanguage(string cultureCode)
    {
        // The culture is built before any assignment, so a rejected code throws while the old
        // culture and bindings are still in place and no event has been raised.
        var culture = new CultureInfo(cultureCode);
        // Sets the UI culture that the indexer and every Get helper read. The change applies to
        // the calling thread and the code that flows from it, so it reaches the bindings only when
        // called on the thread that reads them.
        CultureInfo.CurrentUICulture = culture;
        // Also sets the formatting culture, so culture-dependent ToString calls elsewhere agree
        // with the UI language. The helpers in this class format with CurrentUICulture instead.
        CultureInfo.CurrentCulture = culture;

        // Notify WPF that all bindings should re-evaluate.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // "Item[]" is the property name WPF uses for indexer bindings. Raising it tells bindings
        // written against the indexer with a key to refresh as well.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// Raises the same empty-name refresh without touching any culture, for cases where the culture
    /// was set by other means. Unlike ChangeLanguage, it does not raise "Item[]".
    /// </summary>
    public void RaiseAllChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Properties placed after the culture methods behave like those above; their position in the
    /// class has no effect.
    /// </summary>
    public string NetAlertBtnAllowPort => this["NetAlertBtnAllowPort"];
    public string NetAlertAllowPortTip => this["NetAlertAllowPortTip"];
    public string FirewallSilentPid0Label => this["FirewallSilentPid0Label"];
    public string FirewallSilentPid0Hint => this["FirewallSilentPid0Hint"];
    /// <summary>
    /// NetAlertPidFormat and NetAlertCountdownFormat are raw templates returned unfilled.
    /// </summary>
    public string NetAlertPidFormat => this["NetAlertPidFormat"];
    /// <summary>
    /// These three properties read keys whose names differ from the property names:
    /// NetAlertProcessUnknown, NetAlertPathUnknown and NetAlertInternet. Searching the resource
    /// table by property name will not find them.
    /// </summary>
    public string NetAlertUnknownProcess => this["NetAlertProcessUnknown"];
    public string NetAlertUnknownPath => this["NetAlertPathUnknown"];
    public string NetAlertCountryInternet => this["NetAlertInternet"];
    public string NetAlertProtocolDefault => this["NetAlertProtocolDefault"];
    public string NetAlertCountdownFormat => this["NetAlertCountdownFormat"];
    public string NetAlertCountdownPaused => this["NetAlertCountdownPaused"];

    public string NetAlertAiAnalyzing => this["NetAlertAiAnalyzing"];
    public string NetAlertAiVerdictBadge => this["NetAlertAiVerdictBadge"];
    public string NetAlertAiPurposeLabel => this["NetAlertAiPurposeLabel"];
    /// <summary>
    /// Reads the NetAlertAiBlockingRiskLabel key, which differs from the property name.
    /// </summary>
    public string NetAlertAiRiskLabel => this["NetAlertAiBlockingRiskLabel"];
    public string NetAlertAiRecommendationLabel => this["NetAlertAiRecommendationLabel"];
    public string NetAlertRecAllowAlways => this["NetAlertRecAllowAlways"];
    public string NetAlertRecAllowSession => this["NetAlertRecAllowSession"];
    public string NetAlertRecBlockAlways => this["NetAlertRecBlockAlways"];
    public string NetAlertRecBlockSession => this["NetAlertRecBlockSession"];
    public string NetAlertAiPurposeFallback => this["NetAlertAiPurposeFallback"];
    public string NetAlertAiRiskFallback => this["NetAlertAiRiskFallback"];
    public string NetAlertAiRecommendationFallback => this["NetAlertAiRecommendationFallback"];
    public string NetAlertAiUnavailable => this["NetAlertAiUnavailable"];
    public string NetAlertAiStandardRisk => this["NetAlertAiStandardRisk"];
    public string NetAlertAiStandardRecommendation => this["NetAlertAiStandardRecommendation"];
    public string NetAlertBlockSessionTip => this["NetAlertBlockSessionTip"];
    public string NetAlertBtnBlockSession => this["NetAlertBtnBlockSession"];
    /// <summary>
    /// The label, toggle and hint for autonomous decisions are separate entries, and the
    /// default-action pair that follows is independent of them.
    /// </summary>
    public string AiAutonomousDecisionsLabel => this["AiAutonomousDecisionsLabel"];
    public string AiAutonomousDecisionsToggle => this["AiAutonomousDecisionsToggle"];
    public string AiAutonomousDecisionsHint => this["AiAutonomousDecisionsHint"];
    public string AiAutonomousDefaultActionLabel => this["AiAutonomousDefaultActionLabel"];
    public string AiAutonomousDefaultActionHint => this["AiAutonomousDefaultActionHint"];

    /// <summary>
    /// ACL matrix captions. As with every property here, an entry missing from all tables in the
    /// culture chain shows its key, so NetAclEmptyText would display as "NetAclEmptyText".
    /// </summary>
    public string NetTabAclMatrix => this["NetTabAclMatrix"];
    public string NetTabAclMatrixTip => this["NetTabAclMatrixTip"];
    public string NetAclFilterAll => this["NetAclFilterAll"];
    public string NetAclFilterAllow => this["NetAclFilterAllow"];
    public string NetAclFilterPrompt => this["NetAclFilterPrompt"];
    public string NetAclFilterBlock => this["NetAclFilterBlock"];
    public string NetAclFilterSystem => this["NetAclFilterSystem"];
    public string NetAclFilterSession => this["NetAclFilterSession"];
    public string NetAclSearchPlaceholder => this["NetAclSearchPlaceholder"];
    public string NetAclBtnAddExe => this["NetAclBtnAddExe"];
    public string NetAclRefreshTip => this["NetAclRefreshTip"];
    public string NetAclColApp => this["NetAclColApp"];
    public string NetAclColPolicy => this["NetAclColPolicy"];
    public string NetAclColDuration => this["NetAclColDuration"];
    public string NetAclColSource => this["NetAclColSource"];
    public string NetAclColSockets => this["NetAclColSockets"];
    public string NetAclColActions => this["NetAclColActions"];
    public string NetAclRowWhitelistTip => this["NetAclRowWhitelistTip"];
    public string NetAclRowBlacklistTip => this["NetAclRowBlacklistTip"];
    public string NetAclRowKillProcessTip => this["NetAclRowKillProcessTip"];
    public string NetAclEmptyText => this["NetAclEmptyText"];
}
