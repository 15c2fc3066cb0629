using System.Net;
using Microsoft.Win32.TaskScheduler;
using StartupMonitor.Shared.Models.Firewall;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Брандмауэр Windows: правила приложения для блокировки IP-адресов и портов.
/// </summary>
public sealed partial class WindowsFirewallService : StartupMonitor.Service.Services.Firewall.IPortDefenderFirewall
{
    private readonly object _sync = new();

    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<WindowsFirewallService>();

    /// <summary>Разбирает сырой Rules, возвращая счётчики: (правил приложения по префиксу имени,
    /// IP/CIDR в агрегированных правилах). Если перечисление прерывается ошибкой,
    /// возвращаются счётчики, набранные до неё.</summary>
    internal static (int Managed, int AggregatedIpCount) ReadManagedRuleCounts(object rules)
    {
        // Counting runs in two stages. A failing MoveNext ends the loop but keeps the totals so
        // far. A failing property read on one rule is swallowed by SafeGet and does not stop the
        // loop.
        ArgumentNullException.ThrowIfNull(rules);

        var managed = 0;
        var aggregated = 0;

        System.Collections.IEnumerator? enumerator = null;
        try
        {
            enumerator = ((System.Collections.IEnumerable)rules).GetEnumerator();
            while (true)
            {
                bool hasNext;
                try
                {
                    // MoveNext has its own try block so an enumeration failure is logged and ends
                    // the loop with partial counts rather than throwing.
                    hasNext = enumerator.MoveNext();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Firewall: перечисление имён для статуса прервано");
                    break;
                }
                if (!hasNext) break;

                var obj = enumerator.Current;
                try
                {
                    var name = SafeGet(obj, "Name") ?? string.Empty;
                    if (name.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase))
                        managed++;
                    // Aggregated names must match exactly, while the prefix check ignores case. A
                    // rule can be counted both as managed and as aggregated.
                    if (name == AggregatedRuleNameIn || name == AggregatedRuleNameOut)
                        aggregated += CountAddresses(SafeGet(obj, "RemoteAddresses") ?? string.Empty);
                }
                finally
                {
                    // Each rule is released in finally, even when a property read throws, so no
                    // COM reference survives the iteration.
                    Release(obj);
                }
            }
        }
        finally
        {
            // Here the enumerator is still null if GetEnumerator threw. Release ignores null.
            Release(enumerator);
        }
        return (managed, aggregated);
    }

    /// <summary>
    /// Читает свойство COM-объекта правила.
    /// Известные свойства — через dynamic (DLR). Прочие — Type.InvokeMember(BindingFlags.GetProperty).
    /// </summary>
    internal static object? ReadRuleProperty(object rule, string property)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentException.ThrowIfNullOrEmpty(property);

        dynamic r = rule;
        return property switch
        {
            "Name"            => r.Name,
            "Description"     => r.Description,
            "Direction"       => r.Direction,
            "Action"          => r.Action,
            "Protocol"        => r.Protocol,
            "Profiles"        => r.Profiles,
            "ApplicationName" => r.ApplicationName,
            "LocalPorts"      => r.LocalPorts,
            "RemotePorts"     => r.RemotePorts,
            "RemoteAddresses" => r.RemoteAddresses,
            "ServiceName"     => r.ServiceName,
            "Enabled"         => r.Enabled,
            "Grouping"        => r.Grouping,
            _ => rule.GetType().InvokeMember(property,
                System.Reflection.BindingFlags.GetProperty, null, rule, null)
        };
    }

    private static string? SafeGet(object rule, string property)
    {
        try
        {
            var raw = ReadRuleProperty(rule, property);

            // Returns null both for a missing value and for a failed read, so callers cannot tell
            // the two apart.
            return raw?.ToString();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Firewall: свойство {Property} недоступно при строковом чтении", property);
            return null;
        }
    }

    private static int SafeGetInt(object rule, string property, int fallback)
    {
        try
        {
            var raw = ReadRuleProperty(rule, property);
            // A null value and a failed conversion both return the fallback.
            return raw is null ? fallback : Convert.ToInt32(raw);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Firewall: свойство {Property} недоступно при числовом чтении", property);

            return fallback;
        }
    }

    private static bool SafeGetBool(object rule, string property, bool fallback)
    {
        try
        {
            var raw = ReadRuleProperty(rule, property);
            return raw is null ? fallback : Convert.ToBoolean(raw);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Firewall: свойство {Property} недоступно при логическом чтении", property);

            return fallback;
        }
    }

    private static bool IsEnabledSafe(object policy, int profile)
    {
        try
        {
            dynamic p = policy;

            // Any failure, including a bad profile index, reports the profile as disabled.
            return (bool)p.FirewallEnabled[profile];
        }
        catch
        {
            return false;
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject is null) return;
        // FinalReleaseComObject drops every runtime reference at once, so the object must not be
        // touched afterwards. Objects that are not COM objects are left alone.
        try { if (Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Недоступен ли брандмауэр: нет прав, служба брандмауэра (MpsSvc) отключена
    /// или не смогла запуститься. Ошибки неверных параметров правила (например, 0x80070057)
    /// сюда НЕ относятся.
    ///
    /// FirewallNotAvailableException всегда считается отказом брандмауэра.
    /// </summary>
    private static bool IsFirewallDown(Exception ex)
    {
        if (ex is FirewallNotAvailableException) return true;
        if (ex is COMException comEx)
        {
            // Отказы брандмауэра:
            //   0x80070005 — отказано в доступе (служба должна работать от SYSTEM)
            //   0x80070422 — служба «Брандмауэр Windows» отключена (MpsSvc)
            //   0x8007042C — не удалось запустить зависимую службу
            var hr = comEx.HResult;
            // Only these three HRESULTs count as the firewall being down. Every other COMException
            // is left to the caller.
            return hr == HResultAccessDenied
                || hr == HResultServiceDisabled
                || hr == HResultFirewallServiceDown;
        }

        return false;
    }

    private static string FriendlyError(Exception ex)
    {
        if (ex is COMException comEx)
        {
            if (comEx.HResult == HResultServiceDisabled)
                return "служба брандмауэра отключена (MpsSvc).";
            switch (comEx)
            {
                case { HResult: HResultAccessDenied }:
                    return "отказано в доступе (служба должна работать от SYSTEM).";
                default:
                    // The HRESULT prints as unsigned hex, e.g. -2147024809 gives `COM 0x80070057:
                    // …`.
                    return $"COM 0x{comEx.HResult:X8}: {comEx.Message}";
            }
        }

        return ex.Message;
    }

    // ---------------- помощники фильтров -------------------------------

    /// <summary>Нормализует адрес: у CIDR адресная часть приводится к каноническому виду,
    /// одиночный адрес только обрезается.</summary>
    private static string NormalizeAddress(string ip)
    {
        var parts = ip.Split('/', 2);

        if (parts.Length == 2 && IPAddress.TryParse(parts[0].Trim(), out var a))

            return $"{a}/{parts[1].Trim()}";

        return parts[0].Trim();
    }

    /// <summary>Адреса в списке NetFw через запятую, обрезанные, без пустых и без «*».</summary>
    private static IEnumerable<string> SplitAddresses(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
           .Where(s => s != "*" && s.Length > 0)
           .Select(s => s.Trim());

    private static int CountAddresses(string csv) => SplitAddresses(csv).Count();

    /// <summary>Содержится ли IP в списке RemoteAddresses. IP сравниваются без учёта регистра.</summary>
    private static bool AddressListContains(string csv, string normalizedIp) =>
        SplitAddresses(csv).Any(a =>
            string.Equals(a, normalizedIp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "*", StringComparison.Ordinal));

    private static string SanitizeIp(string ip) => ip
        .Replace(":", "_")
        .Replace("/", "_")
        .Replace(".", "_")
        .Replace("*", "any");

    /// <summary>
    /// Direction 2 gives `Out`. Every other value gives `In`.
    /// </summary>
    private static string SingleIpRuleName(string normalizedIp, int direction) =>
        $"{RulePrefix}Block_IP_{SanitizeIp(normalizedIp)}_{(direction == DirOut ? "Out" : "In")}";

    /// <summary>
    /// Очищает путь приложения для per-app правил: обрезает пробелы и кавычки.
    /// Предупреждает в логе, если путь не абсолютный или файл не найден.
    /// </summary>
    private static string? NormalizeAppPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Убираем пробелы и кавычки вокруг пути
        var clean = path.Trim().Trim('"');
        // The path is returned even when it is relative or missing. The check only writes a
        // warning.
        if (!Path.IsPathRooted(clean))
            Log.Warning("Firewall: ApplicationName '{Path}' не абсолютный — правило может не сработать", clean);
        else if (!System.IO.File.Exists(clean))
            Log.Warning("Firewall: файл '{Path}' не найден — правило создаётся впрок", clean);

        return clean;
    }

    /// <summary>Уникальное имя правила блокировки порта. Без пути —
    /// `StartupMonitor_Block_Port_«протокол»_80_In_System`.
    /// С путём — `..._80_In_App_msedge_«SHA-256 полного пути»`: хеш
    /// различает одноимённые приложения в разных каталогах
    /// (`C:\Apps\app.exe` vs `D:\app.exe`).</summary>
    internal static string PortRuleName(
        int port, FirewallProtocol protocol, int direction, string? appPath)
    {
        // The path is resolved and upper-cased before hashing, so `c:\apps\App.exe` and
        // `C:\Apps\app.exe` give the same 64-hex-digit suffix.
        var appSuffix = string.IsNullOrEmpty(appPath)
            ? "System"
            : $"App_{Path.GetFileNameWithoutExtension(appPath)}_" +
              Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                  Path.GetFullPath(appPath).ToUpperInvariant())));
        return $"{RulePrefix}Block_Port_{protocol}_{port}_" +
               $"{(direction == DirOut ? "Out" : "In")}_{appSuffix}";
    }

    /// <summary>
    /// Фоллбэк для per-app правил старого формата (`..._App_«имя»` без хеш-суффикса).
    /// Правило возвращается, только если его ApplicationName указывает на тот же файл;
    /// вызывающий отвечает за его освобождение.
    /// </summary>
    private static object? FindLegacyPortRule(
        dynamic rules, int port, FirewallProtocol protocol, int direction, string? appPath)
    {
        if (string.IsNullOrEmpty(appPath)) return null;
        // The old format has no hash suffix, so it differs only in the last segment.
        var legacyName = $"{RulePrefix}Block_Port_{protocol}_{port}_" +
                         $"{(direction == DirOut ? "Out" : "In")}_App_" +
                         Path.GetFileNameWithoutExtension(appPath);
        object? cand = FindRule(rules, legacyName);
        if (cand is null) return null;
        try
        {
            dynamic v = cand;
            var appPathOnRule = (string?)v.ApplicationName;
            // The legacy rule is accepted only when both paths resolve to the same full path,
            // ignoring case.
            if (!string.IsNullOrEmpty(appPathOnRule) &&
                string.Equals(Path.GetFullPath(appPathOnRule), Path.GetFullPath(appPath),
                              StringComparison.OrdinalIgnoreCase))
            {
                // Setting cand to null before returning stops the finally block from releasing the
                // returned rule. Ownership passes to the caller.
                var found = cand;
                cand = null;
                return found;
            }
            return null;
        }
        finally
        {
            // This releases a rejected candidate, including one whose ApplicationName read threw.
            Release(cand);
        }
    }

    /// <summary>Направления NetFw (1 — входящее, 2 — исходящее) для направления из модели.</summary>
    private static IEnumerable<int> WantedDirs(FirewallDirection direction)
    {
        // Both yields 1 and then 2. Any other value yields nothing.
        if (direction is FirewallDirection.Inbound or FirewallDirection.Both)
            yield return DirIn;
        if (direction is FirewallDirection.Outbound or FirewallDirection.Both)
            yield return DirOut;
    }

    // ---------------- управление из общего GUI -------------------------

    /// <summary>
    /// UI-модель правила приложения. Без привязки к COM:
    /// правило включено, действует во всех профилях и входит в группу приложения.
    /// </summary>
    internal static FirewallRuleDto CreateManagedRuleDto(
        string name, string description,
        FirewallDirection direction, FirewallAction action,
        FirewallProtocol protocol,
        string localPorts = "", string remoteIps = "",
        string? remotePorts = null, string? applicationPath = null)
    {
        return new FirewallRuleDto
        {
            Name            = name,
            Description     = description,
            Direction       = direction,
            Action          = action,
            Protocol        = protocol,
            LocalPorts      = localPorts,
            RemotePorts     = remotePorts,
            RemoteAddresses = remoteIps,
            ApplicationPath = applicationPath,
            Enabled         = true,
            Profiles        = FirewallProfile.All,
            Grouping        = RuleGroup,
            IsManaged       = true
        };
    }
}
