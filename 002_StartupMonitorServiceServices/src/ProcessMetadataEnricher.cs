using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Дополняет сведения о процессе: полный путь образа (QueryFullProcessImageName, работает и
/// для процессов, у которых MainModule недоступен) и издатель файла (с кешем по пути).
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
    /// Полный Win32-путь исполняемого файла процесса или null, если процесс недоступен
    /// (завершился, защищён, системные PID 0 и 4).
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

    /// <summary>Заполняет путь и издателя процесса, если они ещё не известны.</summary>
    public void Enrich(ProcessInfo process)
    {
        if (string.IsNullOrEmpty(process.FilePath))
        {
            try { process.FilePath = TryGetProcessPath(process.ProcessId) ?? string.Empty; }
            catch { /* процесс недоступен */ }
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
