using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StartupMonitor.Shared.Helpers;

/// <summary>
/// CPU load readings (GetSystemTimes) and the thread settings the background scanners use to stay
/// out of the user's way. Where Windows is not there to answer, the load reads as 0 and the thread
/// calls do nothing.
/// </summary>
public static class CpuUsageHelper
{
    private static readonly object Sync = new();
    private static ulong _lastIdle, _lastKernel, _lastUser;
    private static DateTime _lastSampleUtc = DateTime.MinValue;
    private static double _lastCpu;

    // Per-process CPU time at the previous GetCpuUsagePairForPids call.
    private static readonly Dictionary<int, TimeSpan> LastProcessTimes = new();
    private static DateTime _lastPairUtc = DateTime.MinValue;

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        public uint Low;
        public uint High;
        public readonly ulong Value => ((ulong)High << 32) | Low;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadIdealProcessor(IntPtr hThread, uint dwIdealProcessor);

    /// <summary>
    /// System-wide CPU load in percent since the previous reading. With <paramref name="useCache"/>
    /// a reading younger than one second is returned again instead of sampling anew (a first call
    /// samples over 100 ms).
    /// </summary>
    public static double GetCpuUsage(bool useCache)
    {
        lock (Sync)
        {
            if (useCache && (DateTime.UtcNow - _lastSampleUtc).TotalSeconds < 1)
            {
                return _lastCpu;
            }

            try
            {
                if (_lastSampleUtc == DateTime.MinValue)
                {
                    ReadSystemTimes(out _lastIdle, out _lastKernel, out _lastUser);
                    Thread.Sleep(100);
                }

                ReadSystemTimes(out var idle, out var kernel, out var user);
                // Kernel time includes idle time.
                ulong total = (kernel - _lastKernel) + (user - _lastUser);
                ulong idleDelta = idle - _lastIdle;
                _lastCpu = total == 0 ? 0 : Math.Clamp(100.0 * (total - idleDelta) / total, 0, 100);
                _lastIdle = idle;
                _lastKernel = kernel;
                _lastUser = user;
            }
            catch (Exception)
            {
                _lastCpu = 0;
            }

            _lastSampleUtc = DateTime.UtcNow;
            return _lastCpu;
        }
    }

    /// <summary>
    /// Returns (total, external): total is the system-wide CPU load, external the share of it used
    /// by the given processes (the program's own UI and service), both in percent of all cores,
    /// measured since the previous call.
    /// </summary>
    public static (double total, double external) GetCpuUsagePairForPids(int[] pids)
    {
        double total = GetCpuUsage(false);

        lock (Sync)
        {
            var now = DateTime.UtcNow;
            double wallMs = (now - _lastPairUtc).TotalMilliseconds * Environment.ProcessorCount;
            double busyMs = 0;

            foreach (var pid in pids.Distinct())
            {
                try
                {
                    using var p = Process.GetProcessById(pid);
                    var cpu = p.TotalProcessorTime;
                    if (LastProcessTimes.TryGetValue(pid, out var previous) && cpu >= previous)
                    {
                        busyMs += (cpu - previous).TotalMilliseconds;
                    }
                    LastProcessTimes[pid] = cpu;
                }
                catch (Exception)
                {
                    LastProcessTimes.Remove(pid);
                }
            }

            bool firstCall = _lastPairUtc == DateTime.MinValue;
            _lastPairUtc = now;
            double external = firstCall || wallMs <= 0 ? 0 : Math.Clamp(100.0 * busyMs / wallMs, 0, 100);
            return (total, external);
        }
    }

    /// <summary>
    /// Gives the current thread an ideal processor: the given core, or the last core when
    /// <paramref name="core"/> is negative (core 0 takes most interrupts and UI work).
    /// </summary>
    public static void AssignCurrentThreadToIdealCore(int core = -1)
    {
        try
        {
            int count = Environment.ProcessorCount;
            if (count <= 1) return;
            uint target = (uint)(core >= 0 ? core % count : count - 1);
            SetThreadIdealProcessor(GetCurrentThread(), target);
        }
        catch (Exception)
        {
            // No kernel32 here: nothing to tune.
        }
    }

    /// <summary>Lowers the current thread's priority so scans yield to everything else.</summary>
    public static void SetCurrentThreadLowPriority()
    {
        try
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
        }
        catch (Exception)
        {
            // Some hosts refuse priority changes; the scan just runs at normal priority.
        }
    }

    /// <summary>
    /// Waits, polling every <paramref name="pollMs"/>, until the system load drops to
    /// <paramref name="maxPct"/> or below, but never longer than <paramref name="maxWaitMs"/>.
    /// </summary>
    public static async Task WaitForCpuHeadroomAsync(double maxPct, int pollMs, int maxWaitMs, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        while (GetCpuUsage(false) > maxPct && sw.ElapsedMilliseconds < maxWaitMs)
        {
            await Task.Delay(pollMs, ct).ConfigureAwait(false);
        }
    }

    private static void ReadSystemTimes(out ulong idle, out ulong kernel, out ulong user)
    {
        if (!GetSystemTimes(out var i, out var k, out var u))
        {
            throw new InvalidOperationException("GetSystemTimes failed: " + Marshal.GetLastWin32Error());
        }
        idle = i.Value;
        kernel = k.Value;
        user = u.Value;
    }
}
