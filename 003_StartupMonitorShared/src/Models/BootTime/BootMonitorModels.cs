/*
 * Holds boot-time data for display: BootSessionInfo describes one boot and its phase durations,
 * BootDegradationEvent describes one item that slowed a boot, and BootTimeReport bundles the
 * latest boot, recent sessions and top offenders. Every display property is computed on read from
 * the raw millisecond values. The static BootSessionInfo.FormatDuration turns milliseconds into
 * Russian-labelled text for all three classes. The report's comparisons read RecentSessions by
 * position, so that list's order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StartupMonitor.Shared.Models.BootTime;

public class BootDegradationEvent
{
    public string Name { get; set; } = string.Empty;
    public string? FriendlyName { get; set; }
    public string? Path { get; set; }
    public string? Publisher { get; set; }
    public string? Version { get; set; }
    public BootDegradationCategory Category { get; set; }
    public long TotalTimeMs { get; set; }
    public long DegradationTimeMs { get; set; }
    public DateTime Timestamp { get; set; }
    public int EventId { get; set; }
    public string? LinkedStartupEntryId { get; set; }

    /// <summary>
    /// Falls back to Name when FriendlyName is null, empty or whitespace only.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(FriendlyName) ? Name : FriendlyName!;

    /// <summary>
    /// Always prefixed with a plus sign, e.g. 2500 ms gives "+2.5 с", and zero or a negative value
    /// gives "+0 мс".
    /// </summary>
    public string DisplayDegradationTime => $"+{BootSessionInfo.FormatDuration(DegradationTimeMs)}";

    public string DisplayDegradation => DisplayDegradationTime;

    /// <summary>
    /// Only values strictly above 2000 ms get the first colour, so exactly 2000 ms still gets the
    /// second.
    /// </summary>
    public string BadgeColor => DegradationTimeMs > 2000 ? "#EF4444" : "#F59E0B";

    public string DisplayTotalTime => BootSessionInfo.FormatDuration(TotalTimeMs);

    /// <summary>
    /// Any category not listed, including a value outside the enum, falls into the default label.
    /// </summary>
    public string DisplayCategory => Category switch
    {
        BootDegradationCategory.Application => "Приложение",
        BootDegradationCategory.Driver => "Драйвер",
        BootDegradationCategory.Service => "Служба",
        BootDegradationCategory.GroupPolicy => "Групповая политика",
        BootDegradationCategory.Device => "Устройство",
        _ => "Система"
    };

    /// <summary>
    /// Only three categories have their own colour; GroupPolicy, Device and every other value share
    /// the default.
    /// </summary>
    public string CategoryColor => Category switch
    {
        BootDegradationCategory.Application => "#3B82F6",
        BootDegradationCategory.Service => "#F59E0B",
        BootDegradationCategory.Driver => "#8B5CF6",
        _ => "#64748B"
    };
}

public class BootSessionInfo
{
    public int BootInstance { get; set; }
    public DateTime Timestamp { get; set; }
    public long BootTimeMs { get; set; }
    public long MainPathBootTimeMs { get; set; }
    public long PostBootTimeMs { get; set; }
    public long KernelInitTimeMs { get; set; }
    public long DriverInitTimeMs { get; set; }
    public long CriticalServicesInitTimeMs { get; set; }
    public long UserProfileInitTimeMs { get; set; }
    public long ExplorerInitTimeMs { get; set; }
    public int StartupAppsCount { get; set; }
    public bool IsRebootAfterInstall { get; set; }

    public string DisplayBootTime => FormatDuration(BootTimeMs);

    public string DisplayMainPath => FormatDuration(MainPathBootTimeMs);
    public string DisplayMainPathBootTime => DisplayMainPath;

    public string DisplayPostBoot => FormatDuration(PostBootTimeMs);
    public string DisplayPostBootTime => DisplayPostBoot;

    /// <summary>
    /// ToLocalTime treats an Unspecified Kind as UTC and leaves a Local one unchanged.
    /// </summary>
    public string DisplayDateTime => Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    public string SpeedRating
    {
        get
        {
            // Bounds are inclusive: 30 000 ms is Fast, 65 000 ms is Normal and 65 001 ms is Slow.
            return BootTimeMs switch
            {
                <= 30_000 => "Fast",
                <= 65_000 => "Normal",
                _ => "Slow"
            };
        }
    }

    /// <summary>
    /// Matches on the exact strings SpeedRating returns, so renaming a rating there sends it to the
    /// default colour here.
    /// </summary>
    public string RatingColor => SpeedRating switch
    {
        "Fast" => "#10B981",
        "Normal" => "#F59E0B",
        _ => "#EF4444"
    };

    public string SpeedRatingColor => RatingColor;

    /// <summary>
    /// Zero and negative input both give "0 мс". Seconds use the invariant culture so the separator
    /// is always a dot, e.g. 2500 gives "2.5 с". From 60 s on, minutes and seconds are both
    /// truncated: 125 700 ms is 125.7 s, giving "2 мин 5 с".
    /// </summary>
    public static string FormatDuration(long ms)
    {
        if (ms <= 0) return "0 мс";
        if (ms < 1000) return $"{ms} мс";
        double sec = ms / 1000.0;
        if (sec < 60.0) return $"{sec.ToString("F1", CultureInfo.InvariantCulture)} с";
        int m = (int)(sec / 60.0);
        int s = (int)(sec % 60.0);
        return $"{m} мин {s} с";
    }
}

public class BootTimeReport
{
    public BootSessionInfo? LatestBoot { get; set; }
    public List<BootSessionInfo> RecentSessions { get; set; } = new();
    public List<BootDegradationEvent> TopOffenders { get; set; } = new();
    public int TotalSessionsRecorded { get; set; }
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    public bool HasData => LatestBoot != null;

    public long? DeltaPreviousBootMs
    {
        get
        {
            // RecentSessions[1] is treated as the boot before LatestBoot, so the list must be
            // ordered newest first with the latest at index 0. A positive result means the latest
            // boot was slower.
            if (RecentSessions.Count >= 2 && LatestBoot != null)
            {
                var prev = RecentSessions[1];
                return LatestBoot.BootTimeMs - prev.BootTimeMs;
            }
            return null;
        }
    }

    public string DisplayDelta
    {
        get
        {
            long? delta = DeltaPreviousBootMs;
            if (!delta.HasValue) return "Первая запись";
            // Differences under one second either way count as no change. For example, a delta of
            // -4200 ms gives the faster message with "4.2 с".
            if (Math.Abs(delta.Value) < 1000) return "Без изменений";
            if (delta.Value < 0)
            {
                return "⚡ На " + BootSessionInfo.FormatDuration(Math.Abs(delta.Value)) + " быстрее";
            }
            return "⚠️ На " + BootSessionInfo.FormatDuration(delta.Value) + " медленнее";
        }
    }

    public string DeltaColor
    {
        get
        {
            long? delta = DeltaPreviousBootMs;
            if (!delta.HasValue) return "#94A3B8"; // Gray
            // These thresholds differ from DisplayDelta: a delta of +1500 ms reads as slower but
            // stays yellow, only +3000 ms or more turns red, and +500 ms reads as unchanged yet is
            // yellow.
            if (delta.Value <= -1000) return "#10B981"; // Green
            if (delta.Value >= 3000) return "#EF4444"; // Red
            return "#F59E0B"; // Yellow
        }
    }
}
