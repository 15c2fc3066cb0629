/*
 * Matches running processes to their startup entries and gathers parent-process data from Windows.
 * UpdateIndex builds three case-insensitive frozen maps from a batch of entries. LinkProcess then
 * tries the normalized executable path first and the process name second, and copies the matched
 * entry's id, location, command line and threat onto the process. A process that matches no entry
 * gets its parent name and a command-line heuristic check instead. UpdateIndex must run before
 * LinkProcess or MatchProcess; until then the maps are empty and nothing matches. The static
 * helpers read parent PIDs and thread counts through ntdll and the Toolhelp snapshot API.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Runtime.InteropServices;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Links running processes to their startup entries via fast O(1) lookups.
/// </summary>
public class ProcessStartupLinker
{
    /// <summary>
    /// UpdateIndex replaces these maps whole rather than editing them, and they start empty so that
    /// lookups made before the first index simply miss.
    /// </summary>
    private FrozenDictionary<string, StartupEntry> _pathToEntryMap = FrozenDictionary<string, StartupEntry>.Empty;
    private FrozenDictionary<string, StartupEntry> _serviceNameToEntryMap = FrozenDictionary<string, StartupEntry>.Empty;
    private FrozenDictionary<string, StartupEntry> _nameToEntryMap = FrozenDictionary<string, StartupEntry>.Empty;

    // ── P/Invoke Declarations ──────────────────────────────────────────────

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint processHandle,
        int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation,
        int processInformationLength,
        out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool Process32First(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool Process32Next(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Field order and widths must mirror the Win32 PROCESSENTRY32 layout for marshalling;
    /// szExeFile is a fixed MAX_PATH buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct PROCESSENTRY32
    {
        public uint   dwSize;
        public uint   cntUsage;
        public uint   th32ProcessID;
        public nint   th32DefaultHeapID;
        public uint   th32ModuleID;
        public uint   cntThreads;
        public uint   th32ParentProcessID;
        public int    pcPriClassBase;
        public uint   dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>
    /// Snapshot process information containing Parent PID and Thread Count for fast lookup.
    /// </summary>
    public readonly record struct ProcessSnapshotEntry(int ParentPid, int ThreadCount);

    /// <summary>
    /// Pointer-sized fields keep this layout correct for information class 0 on both 32-bit and
    /// 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nuint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    /// <summary>
    /// Pre-computes all caches. Call ONCE before processing a batch of processes.
    /// </summary>
    public void UpdateIndex(IEnumerable<StartupEntry> entries)
    {
        // Keys compare case-insensitively, and the indexer assignment means a later entry with the
        // same key replaces an earlier one.
        var pathMap  = new Dictionary<string, StartupEntry>(StringComparer.OrdinalIgnoreCase);
        var svcMap   = new Dictionary<string, StartupEntry>(StringComparer.OrdinalIgnoreCase);
        var nameMap  = new Dictionary<string, StartupEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // ── Path → Entry map ──
            if (!string.IsNullOrWhiteSpace(entry.FilePath))
            {
                // Entries go through the same NormalizePath as LinkProcess, so a quoted registry
                // command and a bare process path reduce to the same key.
                var normalized = NormalizePath(entry.FilePath);
                if (!string.IsNullOrEmpty(normalized))
                    pathMap[normalized] = entry;
            }

            // ── Service Name → Entry map ──
            if (entry.Location == EntryLocation.Services && !string.IsNullOrWhiteSpace(entry.LocationDetail))
                svcMap[entry.LocationDetail.Trim()] = entry;

            // ── Process Name → Entry map (fallback) ──
            if (!string.IsNullOrWhiteSpace(entry.Name))
                nameMap[entry.Name.Trim()] = entry;
        }

        // Frozen copies cost more to build but give fast reads, which suits building once per
        // batch and then doing many lookups.
        _pathToEntryMap        = pathMap.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        _serviceNameToEntryMap = svcMap.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        _nameToEntryMap        = nameMap.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Links a process to its startup entry. Fast enough to call per-process in a realtime stream.
    /// </summary>
    public void LinkProcess(ProcessInfo proc, IReadOnlyDictionary<int, string>? processNamesByPid = null)
    {
        // Priority 1: Process path → Entry (most specific & accurate)
        if (!string.IsNullOrWhiteSpace(proc.FilePath))
        {
            // For example, "C:\Tools\app.exe /s" and "c:\tools\APP.EXE" both reduce to a key that
            // matches under the ignore-case comparer.
            var normalized     = NormalizePath(proc.FilePath);
            if (!string.IsNullOrEmpty(normalized) && _pathToEntryMap.TryGetValue(normalized, out var entry))
            {
                SetStartupInfo(proc, entry);
                return;
            }
        }

        // Priority 2: Process name → Entry (fallback for processes with no path)
        if (!string.IsNullOrWhiteSpace(proc.ProcessName) &&
            _nameToEntryMap.TryGetValue(proc.ProcessName, out var nameEntry))
        {
            // The path lookup failed to reach this point; index keys were trimmed, but ProcessName
            // is looked up exactly as given.
            SetStartupInfo(proc, nameEntry);
            return;
        }

        // Parent process name lookup
        if (proc.ParentProcessId > 0 && processNamesByPid != null &&
            processNamesByPid.TryGetValue(proc.ParentProcessId, out var parentName))
        {
            // This runs only for processes that matched no entry, because both match branches
            // return before this step.
            proc.ParentProcessName = parentName;
        }

        // Run CLI heuristic analysis on processes without a matching startup entry.
        // Catches malicious command lines that never had a persistence mechanism.
        if (proc.ThreatInfo is not { HasThreat: true })
        {
            // Analysis runs only when no threat is already set, and its result replaces ThreatInfo
            // only when it reports a threat.
            var cliThreat = CliHeuristicAnalyzer.Analyze(proc.CommandLine, proc.FilePath);
            if (cliThreat.HasThreat)
                proc.ThreatInfo = cliThreat;
        }
    }

    /// <summary>
    /// Checks if a given executable path or process name matches a registered startup entry.
    /// </summary>
    public (bool IsMatch, string? EntryId, EntryLocation? Location) MatchProcess(string? filePath, string? processName, bool isService = false)
    {
        // A throwaway ProcessInfo lets the full LinkProcess logic run; with no PID map passed, the
        // parent-name step is skipped.
        var testProc = new ProcessInfo
        {
            FilePath = filePath ?? string.Empty,
            ProcessName = processName ?? string.Empty,
            IsService = isService
        };

        // Any CLI heuristic result written to the temporary object is discarded; only the three
        // returned fields leave this method.
        LinkProcess(testProc);

        return (testProc.IsStartupEntry, testProc.StartupEntryId, testProc.StartupLocation);
    }

    private static void SetStartupInfo(ProcessInfo proc, StartupEntry entry)
    {
        proc.StartupEntryId        = entry.Id;
        proc.StartupLocation       = entry.Location;
        proc.StartupLocationDetail = entry.LocationDetail;

        // The entry's command line only fills in an empty one and never overwrites a command line
        // the process already reported.
        if (string.IsNullOrEmpty(proc.CommandLine) && !string.IsNullOrEmpty(entry.CommandLine))
        {
            proc.CommandLine = entry.CommandLine;
        }

        // A threat on the process survives when the entry has none; an entry threat always wins
        // when present.
        if (entry.ThreatInfo is { HasThreat: true })
        {
            proc.ThreatInfo = entry.ThreatInfo;
        }
    }

    /// <summary>
    /// Normalizes a path for comparison: strips quotes, trailing args, expands env vars, resolves to a full path.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        try
        {
            var cleaned = path.Trim();

            // Extract path from quoted strings
            if (cleaned.StartsWith('"'))
            {
                // For "\"C:\a b\x.exe\" -arg" the closing quote is at index 13, giving "C:\a
                // b\x.exe"; with no closing quote, or a closing quote at index 1, only the quotes
                // are trimmed.
                var closingQuoteIndex = cleaned.IndexOf('"', 1);
                cleaned = closingQuoteIndex > 1
                    ? cleaned.Substring(1, closingQuoteIndex - 1)
                    : cleaned.Trim('"');
            }
            else
            {
                // Handle commands with arguments: take portion up to and including .exe
                var exeIdx = cleaned.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // For "C:\x\app.exe /s", exeIdx is 8, and index 12 is whitespace, so the result is
                // "C:\x\app.exe". Unquoted paths without ".exe" followed by whitespace are kept
                // whole.
                if (exeIdx > 0 && exeIdx + 4 < cleaned.Length && char.IsWhiteSpace(cleaned[exeIdx + 4]))
                    cleaned = cleaned[..(exeIdx + 4)];
            }

            // Expands %VAR% tokens, and GetFullPath then resolves any relative path against the
            // current directory.
            cleaned = Environment.ExpandEnvironmentVariables(cleaned.Trim());
            return Path.GetFullPath(cleaned);
        }
        catch
        {
            // If any step throws, for example on illegal path characters, the result is only
            // trimmed of quotes and spaces, so it may not equal the normalized form of the same
            // file.
            return path.Trim('"', ' ');
        }
    }

    // ── Static helper methods ──────────────────────────────────────────────

    public static int GetParentProcessId(nint processHandle)
    {
        // A zero handle returns 0, the same value as a failed query, so callers cannot tell the
        // two cases apart.
        if (processHandle == IntPtr.Zero) return 0;
        try
        {
            var pbi    = new PROCESS_BASIC_INFORMATION();
            // Information class 0 asks for basic information, and a status of 0 is NT success; any
            // other status falls through to 0.
            var status = NtQueryInformationProcess(processHandle, 0, ref pbi, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _);
            if (status == 0)
                return pbi.InheritedFromUniqueProcessId.ToInt32();
        }
        catch { }
        return 0;
    }

    public static Dictionary<int, ProcessSnapshotEntry> GetProcessSnapshotMap()
    {
        var map    = new Dictionary<int, ProcessSnapshotEntry>();
        // Flag 0x2 requests a snapshot of all processes; both zero and -1 (INVALID_HANDLE_VALUE)
        // mean no snapshot was made.
        var hSnapshot = CreateToolhelp32Snapshot(0x00000002, 0);
        if (hSnapshot == IntPtr.Zero || hSnapshot == new IntPtr(-1))
            return map;

        try
        {
            // dwSize must be set before Process32First, or the enumeration call fails.
            var procEntry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
            if (Process32First(hSnapshot, ref procEntry))
            {
                do
                {
                    // PID 0, the idle process, is skipped, so every key in the map is a positive
                    // PID.
                    if (procEntry.th32ProcessID > 0)
                        map[(int)procEntry.th32ProcessID] = new ProcessSnapshotEntry(
                            (int)procEntry.th32ParentProcessID,
                            (int)procEntry.cntThreads);
                }
                while (Process32Next(hSnapshot, ref procEntry));
            }
        }
        catch { }
        finally { CloseHandle(hSnapshot); }
        // Returns an empty map if the snapshot failed, and a partial map if enumeration threw
        // partway through.
        return map;
    }

    /// <summary>Returns a pid → parentPid dictionary only. Thin projection of <see cref="GetProcessSnapshotMap"/>.</summary>
    public static Dictionary<int, int> GetParentPidMap()
    {
        // Takes one snapshot and keeps only the parent PID from each entry.
        var snap   = GetProcessSnapshotMap();
        var result = new Dictionary<int, int>(snap.Count);
        foreach (var kvp in snap)
            result[kvp.Key] = kvp.Value.ParentPid;
        return result;
    }
}
