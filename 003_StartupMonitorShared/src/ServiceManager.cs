/*
 * Checks and repairs the Windows service registration for the monitor and starts it. Registration
 * status is read from the service's registry key first and falls back to ServiceController.
 * "Running" means a process named StartupMonitor.Service exists, and the controller is consulted
 * only when no such process is found. EnsureServiceConfiguredAndRunningAsync reads that status,
 * registers or re-points the service through elevated sc calls, and starts it directly, with
 * elevation or as a hidden console process. It then polls the status until the service runs or the
 * timeout passes. StopService stops the service through the controller and kills any leftover
 * processes.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using Microsoft.Win32;

namespace StartupMonitor.Shared;

public static class ServiceManager
{
    private const string ServiceName = "StartupMonitor";
    private static readonly string ServiceExeName = "StartupMonitor.Service.exe";
    /// <summary>
    /// SDDL applied with sc sdset after each create or reconfigure, replacing the service's access
    /// rights.
    /// </summary>
    private const string DefaultServiceSecurityDescriptor = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

    /// <summary>
    /// Matches by process name without the .exe extension. Every returned Process is disposed
    /// before returning, so only the count is kept.
    /// </summary>
    public static bool IsProcessRunning(string processName)
    {
        var procs = Process.GetProcessesByName(processName);
        bool running = procs.Length > 0;
        foreach (var p in procs) p.Dispose();
        return running;
    }

    /// <summary>
    /// Based on the process, so an instance started with --console counts as running just as the
    /// registered service does.
    /// </summary>
    public static bool IsServiceRunning()
    {
        return IsProcessRunning("StartupMonitor.Service");
    }

    /// <summary>
    /// Reading Status forces a lookup in the service control manager. Any exception, including a
    /// missing service, yields false.
    /// </summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            _ = sc.Status;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the raw ImagePath, which can include quotes and arguments such as --windows-service.
    /// Returns null when the key is absent or unreadable.
    /// </summary>
    public static string? GetInstalledServicePath()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\StartupMonitor");
            return key?.GetValue("ImagePath")?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// IsPathCorrect is a substring match of ExpectedPath inside CurrentPath, so a quoted ImagePath
    /// with trailing arguments still counts as correct.
    /// </summary>
    public record ServiceRegistrationStatus(bool IsInstalled, bool IsAutoStart, bool IsPathCorrect, bool IsRunning, string? CurrentPath, string ExpectedPath);

    public static ServiceRegistrationStatus CheckServiceStatus()
    {
        // The expected executable is assumed to sit in the calling program's base directory, so
        // the result depends on which program hosts this code.
        string expectedPath = Path.Combine(AppContext.BaseDirectory, ServiceExeName);
        bool isRunning = IsProcessRunning("StartupMonitor.Service");

        string? currentPath = null;
        bool isAutoStart = false;
        bool isInstalled = false;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\StartupMonitor");
            if (key != null)
            {
                isInstalled = true;
                currentPath = key.GetValue("ImagePath")?.ToString();
                var startVal = key.GetValue("Start");
                // Only an int value of 2 counts here. Any other start type leaves isAutoStart
                // false unless the controller check below reports Automatic.
                if (startVal is int startInt && startInt == 2) // 2 = Automatic
                {
                    isAutoStart = true;
                }
            }
        }
        catch { }

        // Fallback to ServiceController if registry check found no service key
        if (!isInstalled)
        {
            isInstalled = IsServiceInstalled();
        }

        // A process-level hit is never overridden to false, because the controller is only asked
        // when no matching process exists.
        bool actuallyRunning = isRunning;
        if (isInstalled && !actuallyRunning)
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                actuallyRunning = sc.Status == ServiceControllerStatus.Running;
                if (sc.StartType == ServiceStartMode.Automatic)
                {
                    isAutoStart = true;
                }
            }
            catch { }
        }

        // A ImagePath of "C:\app\StartupMonitor.Service.exe" (quoted) followed by
        // --windows-service, compared against the expected path C:\app\StartupMonitor.Service.exe,
        // passes case-insensitively. Because currentPath comes only from the registry, a service
        // found only through ServiceController is never path-correct.
        bool pathCorrect = isInstalled && !string.IsNullOrEmpty(currentPath) && currentPath.Contains(expectedPath, StringComparison.OrdinalIgnoreCase);

        return new ServiceRegistrationStatus(isInstalled, isAutoStart, pathCorrect, actuallyRunning, currentPath, expectedPath);
    }

    /// <summary>
    /// Works in order: registration, then autostart, then start, re-reading the status after each
    /// change. It can throw FileNotFoundException, OperationCanceledException when elevation is
    /// declined, InvalidOperationException when an sc call fails, or TimeoutException.
    /// </summary>
    public static async Task EnsureServiceConfiguredAndRunningAsync(Action<string>? reportProgress = null, int timeoutMs = 45000)
    {
        var status = CheckServiceStatus();
        
        // 1. Verify the service executable exists
        if (!File.Exists(status.ExpectedPath))
        {
            throw new FileNotFoundException($"Исполняемый файл службы не найден: {status.ExpectedPath}", status.ExpectedPath);
        }

        // 2. Check and configure registration
        if (!status.IsInstalled || !status.IsPathCorrect)
        {
            if (status.IsInstalled)
            {
                reportProgress?.Invoke("Обновление пути к службе в реестре Windows...");
                // The escaped quotes keep a path containing spaces intact, with --windows-service
                // appended outside them. Reconfiguring also forces start=auto, so this branch
                // skips the separate autostart step.
                await RunScElevated($"config \"{ServiceName}\" binPath=\"\\\"{status.ExpectedPath}\\\" --windows-service\" start=auto");
            }
            else
            {
                reportProgress?.Invoke("Служба не зарегистрирована. Регистрация в автозапуск Windows...");
                try
                {
                    await RunScElevated($"create \"{ServiceName}\" binPath=\"\\\"{status.ExpectedPath}\\\" --windows-service\" start=auto");
                }
                catch (Exception ex) when (ex.Message.Contains("1072"))
                {
                    // Service exists in SCM but registry key check failed or marked it as deleted.
                    // Kill possible running ghost process.
                    try
                    {
                        Process.GetProcessesByName("StartupMonitor.Service").ToList().ForEach(p => p.Kill());
                    }
                    catch { }

                    // Wait for deletion to complete
                    await Task.Delay(2000);

                    // Try create again
                    await RunScElevated($"create \"{ServiceName}\" binPath=\"\\\"{status.ExpectedPath}\\\" --windows-service\" start=auto");
                }
            }

            // Fallback configs applied universally
            await RunScElevated($"failure \"StartupMonitor\" reset=86400 actions=restart/5000/restart/10000/restart/30000", checkExitCode: false);
            // Runs only after a create or config. The failure-actions call before it ignores sc's
            // exit code, but this call throws on a nonzero code.
            await RunScElevated($"sdset \"StartupMonitor\" \"{DefaultServiceSecurityDescriptor}\"");

            // Re-check status after creation/update
            status = CheckServiceStatus();
        }
        else if (!status.IsAutoStart)
        {
            reportProgress?.Invoke("Служба отключена в автозапуске. Настройка режима автозапуска...");
            // Only the start mode changes here, because the binary path already matched.
            await RunScElevated("config \"StartupMonitor\" start=auto");
            status = CheckServiceStatus();
        }

        // 3. Start if not running
        if (!status.IsRunning)
        {
            reportProgress?.Invoke("Запуск службы StartupMonitor...");
            
            // True only when Start was issued here. A service that is already running or
            // start-pending leaves it false, which still leads to the elevated sc start.
            bool started = false;
            try
            {
                // Try direct start first (works if IU (Interactive Users) has start rights in SDDL)
                using var sc = new ServiceController(ServiceName);
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                {
                    sc.Start();
                    started = true;
                }
            }
            catch { }

            // If the elevated start fails, including when the prompt is declined, the code
            // launches the executable with --console instead. It skips that launch if such a
            // process already exists.
            if (!started)
            {
                try
                {
                    reportProgress?.Invoke("Запуск службы с повышенными правами...");
                    await RunScElevated($"start \"StartupMonitor\"");
                }
                catch (Exception ex)
                {
                    // Fallback to background process when service is inaccessible (e.g. 1062, 1063, 1072)
                    if (!IsServiceRunning())
                    {
                        reportProgress?.Invoke("Запуск фонового процесса службы...");
                        var psi = new ProcessStartInfo
                        {
                            FileName = status.ExpectedPath,
                            Arguments = "--console",
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true
                        };
                        using var p = Process.Start(psi);
                        // Only a null Process surfaces as an error here, carrying the sc failure
                        // message. A process that starts and then exits is caught by the polling
                        // timeout instead.
                        if (p == null)
                        {
                            throw new InvalidOperationException("Не удалось запустить службу: " + ex.Message);
                        }
                    }
                }
            }

            // Wait until running
            var sw = Stopwatch.StartNew();
            // Polls every 500 ms, so the default 45000 ms allows about 90 checks before the
            // TimeoutException. For example, a check at 1500 ms elapsed reports 1 second, because
            // the division truncates.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(500);
                var s = CheckServiceStatus();
                int seconds = (int)(sw.ElapsedMilliseconds / 1000);
                reportProgress?.Invoke($"Ожидание готовности службы ({seconds} с)...");

                if (s.IsRunning)
                {
                    reportProgress?.Invoke("Служба успешно запущена!");
                    return;
                }
            }
            throw new System.TimeoutException($"Служба StartupMonitor не перешла в состояние работы за {timeoutMs / 1000} секунд.");
        }
        else
        {
            reportProgress?.Invoke("Служба активна.");
        }
    }

    /// <summary>
    /// Runs the same flow with no progress reporting and a longer default timeout.
    /// </summary>
    public static async Task EnsureServiceRunningAsync(int timeoutMs = 60000)
    {
        await EnsureServiceConfiguredAndRunningAsync(null, timeoutMs);
    }

    public static async Task TryInstallServiceAsync()
    {
        // Uses a fixed 45-second timeout and no progress callback.
        await EnsureServiceConfiguredAndRunningAsync(null, 45000);
    }

    /// <summary>
    /// Launches sc through the shell with the runas verb, so each call can raise its own elevation
    /// prompt. The exit code is read only after the process ends.
    /// </summary>
    private static async Task RunScElevated(string arguments, bool checkExitCode = true)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sc",
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                throw new OperationCanceledException("Действие отменено пользователем (требуются права администратора).");
            }
            await proc.WaitForExitAsync();
            if (checkExitCode && proc.ExitCode != 0)
            {
                // The message names only the sc subcommand, the first word of arguments, such as
                // create or config.
                throw new InvalidOperationException($"sc {arguments.Split(' ')[0]} завершился с кодом {proc.ExitCode}");
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Maps this Win32Exception code to the same cancellation that a null Process produces.
            throw new OperationCanceledException("Действие отменено пользователем (требуются права администратора).", ex);
        }
    }

    /// <summary>
    /// Best effort and never throws. It stops the service through the controller, waits up to 15
    /// seconds, then kills any StartupMonitor.Service processes still present.
    /// </summary>
    public static void StopService()
    {
        if (IsServiceInstalled())
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                }

                // Also reached when the service is already stopped. A timeout throws, is
                // swallowed, and falls through to the kill loop.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                // Returns only when no process remains, so a console instance started with
                // --console is still killed below.
                if (!IsServiceRunning()) return;
            }
            catch
            {
            }
        }

        foreach (var proc in Process.GetProcessesByName("StartupMonitor.Service"))
        {
            try { proc.Kill(); }
            catch { }
            finally { proc.Dispose(); }
        }
    }

    /// <summary>
    /// Checks by process name, like IsServiceRunning.
    /// </summary>
    public static bool IsUiRunning()
    {
        return IsProcessRunning("StartupMonitor.UI");
    }
}
