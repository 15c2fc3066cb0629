namespace StartupMonitor.Shared.Models;

// Enums travel as numbers over the pipe and into startup-monitor.json, so every value is pinned.
// Files written in different dialects name the same value differently; those names are aliases
// of one value, so a rule made in the UI matches in the service.

/// <summary>State of a startup entry.</summary>
public enum EntryStatus
{
    Enabled = 0,
    Active = Enabled,
    Ok = Enabled,
    Safe = Enabled,

    Disabled = 1,
    Disable = Disabled,
    Override = Disabled,

    Blocked = 2,

    Delayed = 3,
    DelayedStartup = Delayed,

    /// <summary>Matched a notify-only blacklist rule; the entry keeps running.</summary>
    Warning = 4,
    KnownBad = Warning,
}

/// <summary>
/// Where an autostart entry lives. (int)EntryLocation feeds the persisted entry IDs, so values are
/// only ever appended. Names that mean the same registry key share a value; names that stand in
/// separate arms of one switch keep distinct values.
/// </summary>
public enum EntryLocation
{
    Registry_Run = 0,
    Run = Registry_Run,
    LM_Run = Registry_Run,
    HklmRun = Registry_Run,
    RegistryLocalMachineRun = Registry_Run,
    HKLM = Registry_Run,

    Registry_RunOnce = 1,
    RunOnce = Registry_RunOnce,
    LM_RunOnce = Registry_RunOnce,
    HklmRunOnce = Registry_RunOnce,
    RegistryLocalMachineRunOnce = Registry_RunOnce,

    Registry_RunServices = 2,
    RunServices = Registry_RunServices,

    Registry_PoliciesRun = 3,
    Policies = Registry_PoliciesRun,
    Policy = Registry_PoliciesRun,

    Registry_Winlogon = 4,
    WinlogonShell = Registry_Winlogon,
    WinlogonShellLocalMachine = Registry_Winlogon,

    Registry_SessionManager = 5,
    BootExecute = Registry_SessionManager,

    Registry_Windows = 6,
    AppInit = Registry_Windows,
    AppInitDLL = Registry_Windows,
    AppInitDlls = Registry_Windows,
    AppInitDllsLocalMachine = Registry_Windows,

    Registry_Ifeo = 7,
    IFEO = Registry_Ifeo,
    Ifeo = Registry_Ifeo,
    ImageFileExecutionOptions = Registry_Ifeo,

    Registry_BrowserHelper = 8,
    BHO = Registry_BrowserHelper,
    BrowserHelperObject = Registry_BrowserHelper,

    Registry_ShellContextMenuHandlers = 9,
    ContextMenu = Registry_ShellContextMenuHandlers,
    ShellExtension = Registry_ShellContextMenuHandlers,

    Registry_ActiveSetup = 10,
    ActiveSetup = Registry_ActiveSetup,
    ActiveSetupHklm = Registry_ActiveSetup,

    Registry_GroupPolicyStartup = 11,
    GroupPolicyStartup = Registry_GroupPolicyStartup,

    Registry_GroupPolicyLogon = 12,
    GroupPolicyLogon = Registry_GroupPolicyLogon,

    StartupFolder = 13,
    UserShellStartup = StartupFolder,

    Service = 14,
    Services = Service,
    WindowsService = Service,
    ServicesRegistry = Service,

    Driver = 15,
    DriverFilter = Driver,

    ScheduledTask = 16,
    Task = ScheduledTask,
    TaskScheduler = ScheduledTask,

    WmiSubscription = 17,
    WMISubscription = WmiSubscription,

    AppxStartupTask = 18,
    Appx = AppxStartupTask,

    // The scanner has no HKCU/HKLM split, so the current-user names below are never produced by
    // it; they stay distinct because the UI converters switch on them beside the LM names.
    HkcuRun = 19,
    RegistryCurrentUserRun = HkcuRun,
    HKCU = HkcuRun,

    HkcuRunOnce = 20,
    RegistryCurrentUserRunOnce = HkcuRunOnce,

    WinlogonShellCurrentUser = 21,
    WinlogonUserinitCurrentUser = 22,
    WinlogonUserinitLocalMachine = 23,
    AppInitDllsWow64LocalMachine = 24,
    KnownDll = 25,
    PrintMonitor = 26,
    LsaNotificationPackage = 27,
    PeerDistCachingSvcChanging = 28,
    PeerDistCachingSvcPolicy = 29,
    PlainPeerDistCachingSvcChanging = 30,
    PlainPeerDistCachingSvcPolicy = 31,
    TerminalServicesInitialProgram = 32,
    ActiveSetupHkcu = 33,
    MediaPlayerPlugin = 34,
    NetworkSpoolerDll = 35,
    TerminalServicesDll = 36,
}

/// <summary>What a blacklist rule does to a matching entry.</summary>
public enum BlacklistAction
{
    Notify = 0,
    NotifyOnly = Notify,
    Block = 1,
    KillProcess = 2,
    RemoveAndBlock = 3,
    KillAndRemove = 4,
    Quarantine = 5,
    DeleteKey = 6,
}

/// <summary>How a blacklist rule's value is compared with an entry.</summary>
public enum BlacklistMatchType
{
    ExactPath = 0,
    Path = ExactPath,
    FilePath = ExactPath,

    Wildcard = 1,
    PathWildcard = Wildcard,

    PublisherMask = 2,
    Publisher = PublisherMask,

    HashSha256 = 3,
    SHA256 = HashSha256,

    Name = 4,
}

/// <summary>Threat level found by the command-line heuristics.</summary>
public enum CliThreatLevel
{
    None = 0,
    Low = 1,
    Notice = Low,
    Medium = 2,
    High = 3,
    Critical = 4,
}

/// <summary>Authenticode state of a file.</summary>
public enum DigitalSignatureStatus
{
    Unknown = 0,
    NotSigned = 1,

    Valid = 2,
    SignedValid = Valid,

    InvalidSignature = 3,
    Invalid = InvalidSignature,
    HashMismatch = InvalidSignature,
    Tampered = InvalidSignature,

    Expired = 4,
    Revoked = 5,

    UntrustedRoot = 6,
    SelfSigned = UntrustedRoot,

    ExplicitDistrust = 7,
    UntrustedPublisher = ExplicitDistrust,
}
