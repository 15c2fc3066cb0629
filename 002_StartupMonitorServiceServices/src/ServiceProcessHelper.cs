/*
 * Builds a map from process ID to the names of the Win32 services that process hosts, read
 * straight from the Service Control Manager. Two EnumServicesStatusEx calls are made: one with no
 * buffer to learn the size, then one into an unmanaged buffer of that size, whose records are
 * walked one by one. Any failure yields an empty or partial map rather than an exception.
 */
using System.Runtime.InteropServices;

namespace StartupMonitor.Service.Services;

public static class ServiceProcessHelper
{
    private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    /// <summary>
    /// Info level 0 asks for ENUM_SERVICE_STATUS_PROCESS records, which carry the process ID.
    /// </summary>
    private const int SC_ENUM_PROCESS_INFO = 0;
    private const uint SERVICE_WIN32 = 0x30; // SERVICE_WIN32_OWN_PROCESS | SERVICE_WIN32_SHARE_PROCESS
    private const uint SERVICE_STATE_ALL = 0x03; // SERVICE_ACTIVE | SERVICE_INACTIVE

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool EnumServicesStatusEx(
        IntPtr hSCManager,
        int infoLevel,
        uint dwServiceType,
        uint dwServiceState,
        IntPtr lpServices,
        uint cbBufSize,
        out uint pcbBytesNeeded,
        out uint lpServicesReturned,
        ref uint lpResumeHandle,
        string? pszGroupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    /// <summary>
    /// The layout must match the native record; the two strings are pointers into the same buffer,
    /// and PtrToStructure copies them into managed strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct ENUM_SERVICE_STATUS_PROCESS
    {
        public string lpServiceName;
        public string lpDisplayName;
        public SERVICE_STATUS_PROCESS ServiceStatusProcess;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS_PROCESS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    /// <summary>
    /// Нативный низкоуровневый биндинг Win32 EnumServicesStatusEx. 
    /// Возвращает словарь: Сопоставление PID процесса -> Список имен служб.
    /// Не использует WMI.
    /// </summary>
    public static Dictionary<int, List<string>> GetRunningServicesByPid()
    {
        var result = new Dictionary<int, List<string>>();
        // Opened with enumerate access only; if the manager cannot be opened the empty map is
        // returned.
        var hSCManager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
        if (hSCManager == IntPtr.Zero)
        {
            return result;
        }

        try
        {
            uint bytesNeeded = 0;
            uint servicesReturned = 0;
            uint resumeHandle = 0;

            // Первый вызов определяет требуемый объем памяти в байтах
            EnumServicesStatusEx(
                hSCManager,
                SC_ENUM_PROCESS_INFO,
                SERVICE_WIN32,
                SERVICE_STATE_ALL,
                IntPtr.Zero,
                0,
                out bytesNeeded,
                out servicesReturned,
                ref resumeHandle,
                null);

            // The first call's return value is ignored; only the reported size matters, and zero
            // means there is nothing to read.
            if (bytesNeeded == 0)
            {
                return result;
            }

            var buffer = Marshal.AllocHGlobal((int)bytesNeeded);
            try
            {
                // Records are read only when this call succeeds; otherwise the map stays empty.
                if (EnumServicesStatusEx(
                    hSCManager,
                    SC_ENUM_PROCESS_INFO,
                    SERVICE_WIN32,
                    SERVICE_STATE_ALL,
                    buffer,
                    bytesNeeded,
                    out bytesNeeded,
                    out servicesReturned,
                    ref resumeHandle,
                    null))
                {
                    var structSize = Marshal.SizeOf<ENUM_SERVICE_STATUS_PROCESS>();
                    for (int i = 0; i < servicesReturned; i++)
                    {
                        // Records sit back to back at the start of the buffer. Example: on 64-bit,
                        // two string pointers plus nine uints give 52 bytes, padded to 56, so
                        // record 2 starts at offset 112.
                        var ptr = new IntPtr(buffer.ToInt64() + (i * structSize));
                        var service = Marshal.PtrToStructure<ENUM_SERVICE_STATUS_PROCESS>(ptr);
                        var pid = (int)service.ServiceStatusProcess.dwProcessId;
                        
                        // Stopped services report process ID 0 and are left out, so only running
                        // services appear.
                        if (pid > 0)
                        {
                            // Several services can share one process, so each PID collects a list.
                            if (!result.TryGetValue(pid, out var serviceNames))
                            {
                                serviceNames = new List<string>();
                                result[pid] = serviceNames;
                            }

                            var displayName = service.lpDisplayName;
                            var svcName = service.lpServiceName;
                            // The display name is preferred and the service name is used when it
                            // is blank; a name already in that PID's list is not added twice.
                            var friendly = !string.IsNullOrWhiteSpace(displayName) ? displayName : svcName;

                            if (!string.IsNullOrWhiteSpace(friendly) && !serviceNames.Contains(friendly))
                            {
                                serviceNames.Add(friendly!);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Freed after all records are copied, and also when marshalling throws.
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Silently ignore to maintain resilience
        }
        finally
        {
            CloseServiceHandle(hSCManager);
        }

        return result;
    }
}
