/*
 * Counts connection events per key within a sliding time window and reports when a count reaches a
 * threshold. Each key holds a queue of UTC timestamps; old timestamps are dropped from the front
 * each time the key is recorded or queried, so the queue length is the rate. Keys are kept in an
 * LRU list, and when capacity is reached the least recently recorded key is evicted before a new
 * one is added. A single lock guards the dictionary, the list and each queue. Keys are trimmed and
 * compared case-insensitively.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// LRU-кэш со sliding-window счётчиком входящих подключений по IP.
/// Класс владеет состоянием: все методы потокобезопасны через внутренний <c>lock</c>.
/// </summary>
public sealed class SlidingWindowTracker
{
    private readonly object _sync = new();

    private readonly int _defaultThreshold;
    private readonly TimeSpan _defaultWindow;
    private readonly int _maxCapacity;

    public int Threshold => _defaultThreshold;
    public TimeSpan Window => _defaultWindow;
    public int MaxCapacity => _maxCapacity;
    /// <summary>
    /// Read under the lock because the dictionary can change during another thread's insert.
    /// </summary>
    public int TrackedKeysCount { get { lock (_sync) return _entries.Count; } }
    public int TrackedCount => TrackedKeysCount;

    private sealed class TrackerEntry
    {
        public required string Key { get; init; }
        public DateTime LastAccessed { get; set; }
        public Queue<DateTime> Timestamps { get; } = new();
    }

    /// <summary>
    /// Holds the same queue object as the matching TrackerEntry and is added, removed and cleared
    /// together with _entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _ipTimestamps
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key to its node in _lruList, so a key can be found and moved to the end of the list without
    /// searching the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<TrackerEntry>> _entries
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered from least to most recently recorded: the first node is the one evicted, and a
    /// recorded key moves to the end.
    /// </summary>
    private readonly LinkedList<TrackerEntry> _lruList = new();

    public SlidingWindowTracker(int threshold = 10, TimeSpan? window = null, int maxCapacity = 10_000)
    {
        // Threshold and capacity are raised to at least 1, so a threshold of 0 acts as 1 and the
        // store can always hold one key.
        _defaultThreshold = Math.Max(1, threshold);
        _defaultWindow = window ?? TimeSpan.FromMinutes(1);
        _maxCapacity = Math.Max(1, maxCapacity);
    }

    /// <summary>
    /// The enum's numeric value is used as a number of seconds for the window.
    /// </summary>
    public SlidingWindowTracker(int threshold, TimeWindowUnit unit, int maxCapacity = 10_000)
        : this(threshold, TimeSpan.FromSeconds((int)unit), maxCapacity) { }

    /// <summary>
    /// Атомарно фиксирует подключение и сразу проверяет, достигла ли последовательность
    /// порогового значения. Текущее количество подключений возвращается в <paramref name="currentRate"/>.
    /// </summary>
    public bool RecordConnectionAndCheckThreshold(string ip, int threshold, TimeSpan window, out int currentRate)
    {
        // Blank or null input is treated as no event: no key is created, the rate is 0 and the
        // result is false.
        if (string.IsNullOrWhiteSpace(ip))
        {
            currentRate = 0;
            return false;
        }

        string normalized = ip.Trim();
        DateTime now = DateTime.UtcNow;

        lock (_sync)
        {
            if (!_entries.TryGetValue(normalized, out var node))
            {
                // Eviction happens only when a new key arrives at full capacity, so the key count
                // never exceeds _maxCapacity; with capacity 1, recording B after A drops A.
                if (_entries.Count >= _maxCapacity) EvictLru();

                var entry = new TrackerEntry { Key = normalized, LastAccessed = now };
                node = _lruList.AddLast(entry);
                _entries[normalized] = node;
                _ipTimestamps[normalized] = entry.Timestamps;
            }
            else
            {
                _lruList.Remove(node);
                _lruList.AddLast(node);
                node.Value.LastAccessed = now;
            }

            Queue<DateTime> timestamps = node.Value.Timestamps;
            // The window comes from the caller and the queue is shared, so a short window here
            // drops timestamps that a later call with a longer window would have counted. With a
            // 60 s window, a queue [t0, t30] and now t70, t0 is dropped (70 > 60) and t30 kept;
            // after the enqueue the rate is 2.
            while (timestamps.Count > 0 && now - timestamps.Peek() > window)
                timestamps.Dequeue();

            timestamps.Enqueue(now);
            currentRate = timestamps.Count;
            // The event just recorded counts toward the threshold: with threshold 10, the tenth
            // event inside the window returns true.
            return currentRate >= threshold;
        }
    }

    /// <summary>LRU + очистка при превышении размера. Возвращает true, если порог достигнут.</summary>
    public bool RecordConnection(string ip, DateTime? timestamp = null)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        string normalized = ip.Trim();
        // The optional timestamp lets callers record at a time other than now; pruning uses the
        // default window and the result uses the default threshold.
        DateTime now = timestamp ?? DateTime.UtcNow;

        lock (_sync)
        {
            if (!_entries.TryGetValue(normalized, out var node))
            {
                if (_entries.Count >= _maxCapacity) EvictLru();

                var entry = new TrackerEntry { Key = normalized, LastAccessed = now };
                node = _lruList.AddLast(entry);
                _entries[normalized] = node;
                _ipTimestamps[normalized] = entry.Timestamps;
            }
            else
            {
                _lruList.Remove(node);
                _lruList.AddLast(node);
                node.Value.LastAccessed = now;
            }

            var timestamps = node.Value.Timestamps;
            while (timestamps.Count > 0 && now - timestamps.Peek() > _defaultWindow)
                timestamps.Dequeue();

            timestamps.Enqueue(now);
            return timestamps.Count >= _defaultThreshold;
        }
    }

    /// <summary>
    /// Pruning uses the default window; reading a count does not move the key in the LRU order.
    /// </summary>
    public int GetConnectionCount(string ip, DateTime? timestamp = null)
    {
        if (string.IsNullOrWhiteSpace(ip)) return 0;
        string normalized = ip.Trim();
        DateTime now = timestamp ?? DateTime.UtcNow;

        lock (_sync)
        {
            if (!_entries.TryGetValue(normalized, out var node)) return 0;
            var timestamps = node.Value.Timestamps;
            while (timestamps.Count > 0 && now - timestamps.Peek() > _defaultWindow)
                timestamps.Dequeue();
            return timestamps.Count;
        }
    }

    /// <summary>Текущая «скорость» подключений с произвольным окном, без порога.</summary>
    public int GetCurrentRate(string ip, TimeSpan window)
    {
        if (string.IsNullOrWhiteSpace(ip)) return 0;
        string normalized = ip.Trim();
        DateTime now = DateTime.UtcNow;

        lock (_sync)
        {
            if (!_entries.TryGetValue(normalized, out var node)) return 0;
            var timestamps = node.Value.Timestamps;
            while (timestamps.Count > 0 && now - timestamps.Peek() > window)
                timestamps.Dequeue();
            return timestamps.Count;
        }
    }

    public bool IsTracked(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        // Only checks presence; a tracked key may have no timestamps left in its window.
        lock (_sync) return _entries.ContainsKey(ip.Trim());
    }

    public bool Remove(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        string normalized = ip.Trim();
        lock (_sync)
        {
            // The node is removed from both structures and the mirrored queue, keeping the three
            // in step.
            if (_entries.TryGetValue(normalized, out var node))
            {
                _lruList.Remove(node);
                _entries.Remove(normalized);
                _ipTimestamps.TryRemove(normalized, out _);
                return true;
            }
            return false;
        }
    }

    /// <summary>Алиас для <see cref="Remove"/>.</summary>
    public bool Reset(string ip) => Remove(ip);

    /// <summary>
    /// Сбрасывает счётчики всех ключей, начинающихся с <c>{ip}|</c>.
    /// </summary>
    public void ResetRulesForIp(string ip)
    {
        // Unlike the other methods, blank input throws here instead of returning quietly.
        ArgumentException.ThrowIfNullOrWhiteSpace(ip);

        // Все ключи этого IP начинаются как "{ip}|".
        string prefix = ip.Trim() + "|";

        lock (_sync)
        {
            // Keys are copied to an array first because Remove changes _entries; Remove takes the
            // same lock again, which C# lock allows on the same thread.
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
                Remove(key);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
            _lruList.Clear();
            _ipTimestamps.Clear();
        }
    }

    /// <summary>
    /// Called only under the lock and only when a new key is about to be added.
    /// </summary>
    private void EvictLru()
    {
        var node = _lruList.First;
        if (node is null) return;
        _lruList.RemoveFirst();
        _entries.Remove(node.Value.Key);
        _ipTimestamps.TryRemove(node.Value.Key, out _);
    }
}
