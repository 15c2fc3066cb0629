using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Starts a program on the interactive user's desktop. The service runs in session 0, so it takes
/// the token of the user in the active console session (WTSQueryUserToken, which needs the
/// service's LocalSystem rights) and calls CreateProcessAsUser on winsta0\default with that user's
/// environment. A process that already runs in a user session (console mode) starts the program
/// directly.
/// </summary>
public static class UserSessionLauncher
{
    private const uint InvalidSessionId = 0xFFFFFFFF;
    private const uint TokenAllAccess = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewConsole = 0x00000010;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, System.Text.StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns the new process id on success; the message then describes the launch, otherwise it
    /// tells why it failed.
    /// </summary>
    public static (bool success, string? message, int pid) Launch(string filePath, string? commandLine, ILogger logger)
    {
        try
        {
            var launchCommand = BuildCommandLine(filePath, commandLine);
            if (string.IsNullOrWhiteSpace(launchCommand))
                return (false, "Не указан путь к программе", 0);

            var workingDirectory = GetWorkingDirectory(filePath);

            if (Process.GetCurrentProcess().SessionId != 0)
            {
                // Already in a user session: the program belongs to this desktop.
                var started = StartInCurrentSession(launchCommand, workingDirectory);
                logger.LogInformation("Программа запущена в текущей сессии: {Command} (PID {Pid})", launchCommand, started);
                return (true, $"Запущено в текущей сессии (PID {started})", started);
            }

            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == InvalidSessionId)
                return (false, "Нет активной пользовательской сессии", 0);

            if (!WTSQueryUserToken(sessionId, out var userToken))
                return (false, $"Не удалось получить токен пользователя сессии {sessionId}: {new Win32Exception(Marshal.GetLastWin32Error()).Message}", 0);

            IntPtr primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                if (!DuplicateTokenEx(userToken, TokenAllAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                    return (false, $"Не удалось создать первичный токен: {new Win32Exception(Marshal.GetLastWin32Error()).Message}", 0);

                // Without the user's environment block the program would see SYSTEM's variables.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                    environment = IntPtr.Zero;

                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = @"winsta0\default"
                };

                var commandBuffer = new System.Text.StringBuilder(launchCommand, Math.Max(launchCommand.Length + 1, 1024));
                if (!CreateProcessAsUser(primaryToken, null, commandBuffer, IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment | CreateNewConsole, environment, workingDirectory, ref startupInfo, out var processInfo))
                {
                    return (false, $"CreateProcessAsUser: {new Win32Exception(Marshal.GetLastWin32Error()).Message}", 0);
                }

                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                logger.LogInformation("Программа запущена в сессии пользователя {Session}: {Command} (PID {Pid})",
                    sessionId, launchCommand, processInfo.dwProcessId);
                return (true, $"Запущено в сессии {sessionId} (PID {processInfo.dwProcessId})", processInfo.dwProcessId);
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                CloseHandle(userToken);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось запустить программу в сессии пользователя: {Path}", filePath);
            return (false, ex.Message, 0);
        }
    }

    /// <summary>
    /// The stored command line is used as it is. Without one, the file itself is started; a file
    /// that is not a program (a shortcut from a startup folder, a document) is opened through
    /// "cmd /c start" the way Explorer would open it.
    /// </summary>
    private static string BuildCommandLine(string filePath, string? commandLine)
    {
        if (!string.IsNullOrWhiteSpace(commandLine)) return commandLine.Trim();
        if (string.IsNullOrWhiteSpace(filePath)) return string.Empty;

        var path = filePath.Trim().Trim('"');
        var extension = Path.GetExtension(path);
        if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || extension.Equals(".com", StringComparison.OrdinalIgnoreCase))
            return $"\"{path}\"";

        var cmdExe = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        return $"\"{cmdExe}\" /c start \"\" \"{path}\"";
    }

    private static string? GetWorkingDirectory(string filePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath?.Trim().Trim('"'));
            return !string.IsNullOrEmpty(directory) && Directory.Exists(directory) ? directory : null;
        }
        catch { return null; }
    }

    private static int StartInCurrentSession(string launchCommand, string? workingDirectory)
    {
        var program = WatcherHelper.ParsePath(launchCommand);
        var arguments = launchCommand.Trim();
        // The program part is cut off the command line, quoted or not.
        if (arguments.StartsWith('"'))
        {
            var endQuote = arguments.IndexOf('"', 1);
            arguments = endQuote > 0 ? arguments[(endQuote + 1)..] : string.Empty;
        }
        else if (arguments.StartsWith(program, StringComparison.OrdinalIgnoreCase))
        {
            arguments = arguments[program.Length..];
        }

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = program,
            Arguments = arguments.Trim(),
            UseShellExecute = true,
            WorkingDirectory = workingDirectory ?? string.Empty
        });
        return process?.Id ?? 0;
    }
}
