namespace StartupMonitor.Shared.Models.BootTime;

/// <summary>Kind of component that slowed the boot (Diagnostics-Performance events). Values are pinned.</summary>
public enum BootDegradationCategory
{
    Unknown = 0,
    Application = 1,
    Driver = 2,
    Service = 3,
    GroupPolicy = 4,
    Device = 5,
}
