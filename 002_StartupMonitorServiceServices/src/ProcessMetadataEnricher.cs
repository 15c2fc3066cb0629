using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Fills in process details: the full image path (QueryFullProcessImageName, which also works
/// for processes whose MainModule is inaccessible) and the file publisher (cached by path).
/// </summary>
public class ProcessMetadataEnricher
{
    internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);

    private readonly ConcurrentDictionary<string, string?> _publisherByPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The full Win32 path of the process executable, or null if the process is inaccessible
    /// (exited, protected, or the system PIDs 0 and 4).
    /// </summary>
    public static string? TryGetProcessPath(int pid)
    {
        if (pid <= 4) return null;
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            uint size = 1024;
            var buffer = new StringBuilder((int)size);
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>Fills in the process path and publisher if they are not known yet.</summary>
    public void Enrich(ProcessInfo process)
    {
        if (string.IsNullOrEmpty(process.FilePath))
        {
            try { process.FilePath = TryGetProcessPath(process.ProcessId) ?? string.Empty; }
            catch { /* process is inaccessible */ }
        }

        if (string.IsNullOrEmpty(process.Publisher) && !string.IsNullOrEmpty(process.FilePath))
        {
            process.Publisher = _publisherByPath.GetOrAdd(process.FilePath, static path =>
            {
                try { return FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim(); }
                catch { return null; }
            }) ?? string.Empty;
        }
    }
}
