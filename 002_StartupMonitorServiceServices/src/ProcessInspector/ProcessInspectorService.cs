using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.ProcessInspector;

/// <summary>
/// Modules loaded by a process (with publisher and signature) and, on request, its open
/// handles (NtQuerySystemInformation + NtQueryObject on a duplicate of the handle).
/// </summary>
public class ProcessInspectorService
{
    private const int SystemExtendedHandleInformation = 64;
    private const int ObjectNameInformation = 1;
    private const int ObjectTypeInformation = 2;
    private const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;
    private const uint PROCESS_DUP_HANDLE = 0x0040;
    private const uint DUPLICATE_SAME_ACCESS = 0x2;
    private const uint FILE_TYPE_DISK = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX
    {
        public nint Object;
        public nint UniqueProcessId;
        public nint HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(int infoClass, nint info, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern uint NtQueryObject(nint handle, int infoClass, nint info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(nint hSourceProcess, nint hSource, nint hTargetProcess,
        out nint lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, uint dwOptions);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetFileType(nint hFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(nint hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    public ProcessModulesResponse InspectProcess(int pid, bool includeHandles)
    {
        using var profile = ExecutionProfiler.Measure("Service.ProcessInspector.Inspect");
        var response = new ProcessModulesResponse { ProcessId = pid };
        if (pid <= 0)
        {
            response.ErrorMessage = "Не указан идентификатор процесса.";
            return response;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            foreach (ProcessModule module in process.Modules)
            {
                using (module)
                    response.Modules.Add(DescribeModule(module));
            }
            if (includeHandles)
                response.Handles = ReadHandles(pid);
            response.Success = true;
        }
        catch (ArgumentException)
        {
            response.ErrorMessage = $"Процесс {pid} не найден (уже завершён?).";
        }
        catch (Exception ex)
        {
            response.ErrorMessage = $"Не удалось прочитать модули процесса {pid}: {ex.Message}";
        }
        return response;
    }

    private static ProcessModuleInfo DescribeModule(ProcessModule module)
    {
        var path = module.FileName ?? string.Empty;
        var info = new ProcessModuleInfo
        {
            ModuleName = module.ModuleName ?? Path.GetFileName(path),
            FilePath = path,
            BaseAddress = $"0x{module.BaseAddress.ToInt64():X}",
            IsTempPath = IsTempPath(path)
        };
        try
        {
            var version = module.FileVersionInfo;
            info.CompanyName = version.CompanyName;
            info.FileDescription = version.FileDescription;
        }
        catch { /* no version resource */ }
        var signature = AuthenticodeVerifier.VerifyFile(path);
        info.IsSigned = signature.IsSigned;
        info.SignerName = signature.SignerName;
        return info;
    }

    private static bool IsTempPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var temp = Path.GetTempPath().TrimEnd('\\');
        return path.StartsWith(temp, StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\Windows\Temp\", StringComparison.OrdinalIgnoreCase);
    }

    private static List<ProcessHandleInfo> ReadHandles(int pid)
    {
        var result = new List<ProcessHandleInfo>();
        var source = OpenProcess(PROCESS_DUP_HANDLE, false, pid);
        if (source == IntPtr.Zero) return result;

        var length = 1 << 20;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            uint status;
            while ((status = NtQuerySystemInformation(SystemExtendedHandleInformation, buffer, length, out var needed)) == STATUS_INFO_LENGTH_MISMATCH)
            {
                length = Math.Max(length * 2, needed + (1 << 16));
                buffer = Marshal.ReAllocHGlobal(buffer, length);
            }
            if (status != 0) return result;

            // SYSTEM_HANDLE_INFORMATION_EX: NumberOfHandles, Reserved, then the entries.
            var count = (long)Marshal.ReadIntPtr(buffer);
            var entrySize = Marshal.SizeOf<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>();
            var first = buffer + 2 * IntPtr.Size;
            var typeNames = new Dictionary<ushort, string>();
            for (long i = 0; i < count; i++)
            {
                var entry = Marshal.PtrToStructure<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>(first + (int)(i * entrySize));
                if (entry.UniqueProcessId != pid) continue;
                if (!DuplicateHandle(source, entry.HandleValue, GetCurrentProcess(), out var copy, 0, false, DUPLICATE_SAME_ACCESS))
                    continue;
                try
                {
                    if (!typeNames.TryGetValue(entry.ObjectTypeIndex, out var type))
                        typeNames[entry.ObjectTypeIndex] = type = QueryObjectString(copy, ObjectTypeInformation);
                    result.Add(new ProcessHandleInfo
                    {
                        HandleValue = $"0x{entry.HandleValue.ToInt64():X}",
                        HandleType = type,
                        Name = type == "File" ? FilePathOf(copy) : QueryObjectString(copy, ObjectNameInformation)
                    });
                }
                finally
                {
                    CloseHandle(copy);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            CloseHandle(source);
        }
        return result;
    }

    /// <summary>Reads the UNICODE_STRING that heads the object's type or name information.</summary>
    private static string QueryObjectString(nint handle, int infoClass)
    {
        const int length = 2048;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (NtQueryObject(handle, infoClass, buffer, length, out _) != 0) return string.Empty;
            var text = Marshal.PtrToStructure<UNICODE_STRING>(buffer);
            return text.Length == 0 || text.Buffer == IntPtr.Zero
                ? string.Empty
                : Marshal.PtrToStringUni(text.Buffer, text.Length / 2);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Names only disk files: querying the name of a synchronous pipe handle can block forever.
    /// </summary>
    private static string FilePathOf(nint handle)
    {
        if (GetFileType(handle) != FILE_TYPE_DISK) return string.Empty;
        var path = new StringBuilder(1024);
        var written = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 0);
        if (written == 0 || written >= path.Capacity) return string.Empty;
        var text = path.ToString();
        return text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..] : text;
    }
}
