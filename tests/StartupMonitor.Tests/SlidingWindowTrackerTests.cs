/*
 * Tests a per-key sliding-window connection counter whose keys join an address and a rule with
 * "|". Each record call adds one connection, reports the count still inside the window through its
 * out value, and returns true once that count reaches the threshold. The tests also cover clearing
 * every rule counter for one address and dropping the least recently used key when capacity is
 * full.
 */
using StartupMonitor.Service.Services.Firewall;

namespace StartupMonitor.Tests;

public class SlidingWindowTrackerTests
{
    [Fact]
    public void Threshold_is_reached_on_the_nth_connection_inside_the_window()
    {
        var tracker = new SlidingWindowTracker();
        var window = TimeSpan.FromMilliseconds(200);

        Assert.False(tracker.RecordConnectionAndCheckThreshold("203.0.113.9|r1", 3, window, out _));
        Assert.False(tracker.RecordConnectionAndCheckThreshold("203.0.113.9|r1", 3, window, out _));
        Assert.False(tracker.RecordConnectionAndCheckThreshold("203.0.113.9|r2", 3, window, out var otherRule));
        // The third "r1" record reaches the threshold of 3, while "r2" stays at 1, so each key is
        // counted on its own.
        Assert.True(tracker.RecordConnectionAndCheckThreshold("203.0.113.9|r1", 3, window, out var rate));
        Assert.Equal((3, 1), (rate, otherRule));

        // Sleeping past the 200 ms window lets the earlier timestamps expire, so the next record
        // counts only itself and gives 1.
        Thread.Sleep(300);
        Assert.False(tracker.RecordConnectionAndCheckThreshold("203.0.113.9|r1", 3, window, out rate));
        Assert.Equal(1, rate);
    }

    [Fact]
    public void Reset_for_an_address_clears_only_its_rule_counters()
    {
        var tracker = new SlidingWindowTracker();
        var window = TimeSpan.FromMinutes(1);
        foreach (var key in new[] { "203.0.113.9|r1", "203.0.113.9|r2", "203.0.113.90|r1" })
            tracker.RecordConnectionAndCheckThreshold(key, 10, window, out _);

        tracker.ResetRulesForIp("203.0.113.9");

        Assert.False(tracker.IsTracked("203.0.113.9|r1"));
        Assert.False(tracker.IsTracked("203.0.113.9|r2"));
        tracker.RecordConnectionAndCheckThreshold("203.0.113.90|r1", 10, window, out var rate);
        Assert.Equal(2, rate);
    }

    [Fact]
    public void Past_capacity_the_least_recently_used_address_is_dropped()
    {
        var tracker = new SlidingWindowTracker(maxCapacity: 2);
        var window = TimeSpan.FromMinutes(1);

        tracker.RecordConnectionAndCheckThreshold("a", 10, window, out _);
        tracker.RecordConnectionAndCheckThreshold("b", 10, window, out _);
        // Touching "a" again leaves "b" least recently used, so adding "c" at capacity 2 drops
        // "b".
        tracker.RecordConnectionAndCheckThreshold("a", 10, window, out _);
        tracker.RecordConnectionAndCheckThreshold("c", 10, window, out _);

        Assert.Equal((true, false, true), (tracker.IsTracked("a"), tracker.IsTracked("b"), tracker.IsTracked("c")));
    }
}
