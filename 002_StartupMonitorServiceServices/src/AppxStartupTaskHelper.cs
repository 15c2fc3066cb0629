using Microsoft.Win32;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Read / write Windows Appx StartupTask state.
/// State = REG_DWORD (0=Disabled, 1=DisabledByUser, 2=Enabled, 4=EnabledByPolicy).
///
/// HKCU path: HKEY_CURRENT_USER\Software\Classes\Local Settings\Software\Microsoft\
///              Windows\CurrentVersion\AppModel\SystemAppData\{pfn}\{taskId}
/// User-specific (no elevation needed for current user's HKCU).
/// </summary>
public static class AppxStartupTaskHelper
{
    private const string SystemAppDataPath =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    /// <summary>
    /// Returns true when the task is enabled. If any user has it enabled → true.
    /// If no state found anywhere → assume enabled (default state).
    /// </summary>
    public static bool ReadState(string pfn, string taskId)
    {
        // A task counts as enabled if any profile has State 2 or 4. State 0 or 1 marks it as found
        // but disabled. For example, HKCU 1 and another profile 2 gives true.
        bool anyFound = false;
        bool anyEnabled = false;

        // Helper: попытаться прочитать State для одного userKey
        void TryRead(RegistryKey baseKey)
        {
            using var key = baseKey.OpenSubKey($@"{SystemAppDataPath}\{pfn}\{taskId}");
            if (key == null) return;

            // Only DWORD values unbox to int, so a State of any other kind is treated as absent.
            if (key.GetValue("State") is int state)
            {
                anyFound = true;
                if (state == 2 || state == 4)
                    anyEnabled = true;
            }
        }

        // 1. Текущий пользователь
        TryRead(Registry.CurrentUser);

        // 2. Все остальные пользователи
        foreach (var (sid, _) in WatcherHelper.GetUserProfiles())
        {
            // Profiles whose key cannot be opened are skipped.
            using var userKey = Registry.Users.OpenSubKey(sid);
            if (userKey != null) TryRead(userKey);
        }

        if (!anyFound) return true;  // Нет state → считаем что включён
        return anyEnabled;
    }

    /// <summary>
    /// Writes the enabled/disabled state to registry.
    /// Writes to current user (HKCU) and all other user profiles.
    /// Creates the task key when it does not exist yet.
    /// </summary>
    public static bool WriteState(string pfn, string taskId, bool enabled)
    {
        // Disabling writes 1 (DisabledByUser), never 0.
        int stateValue = enabled ? 2 : 1;  // 2=Enabled, 1=DisabledByUser

        bool TryWrite(RegistryKey baseKey)
        {
            try
            {
                // CreateSubKey creates any missing intermediate keys. Any failure, such as access
                // denied, makes this profile return false.
                using var key = baseKey.CreateSubKey($@"{SystemAppDataPath}\{pfn}\{taskId}");
                key.SetValue("State", stateValue, RegistryValueKind.DWord);
                return true;
            }
            catch { return false; }
        }

        // 1. Current user HKCU
        bool result = TryWrite(Registry.CurrentUser);

        // 2. All other user profiles
        foreach (var (sid, _) in WatcherHelper.GetUserProfiles())
        {
            // The profile key must be opened writable for CreateSubKey beneath it to succeed.
            using var userKey = Registry.Users.OpenSubKey(sid, writable: true);
            if (userKey != null)
                result |= TryWrite(userKey);
        }

        // The result is true when at least one profile was written.
        return result;
    }
}
