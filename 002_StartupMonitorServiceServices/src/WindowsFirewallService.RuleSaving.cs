/*
 * Reads the Windows Firewall rule collection through COM to collect the application paths of
 * enabled outbound allow rules, and writes rules from a DTO, splitting an in-and-out request into
 * one rule per direction. Both public methods hold the shared _sync lock, so their COM work does
 * not interleave within the process. Each COM object obtained (policy, rule collection,
 * enumerator, each rule) is handed to Release when done. A firewall-down failure is logged or
 * returned as a failed result instead of being thrown.
 */
using System.Runtime.InteropServices;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Управление правилами брандмауэра Windows.
/// Операции сериализуются блокировкой внутри процесса.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    /// <summary>
    /// Пути приложений из включённых правил <c>Allow</c> + <c>Outbound</c>; без записи в брандмауэр.
    /// </summary>
    public HashSet<string> GetOutboundAllowApplicationRulePaths()
    {
        lock (_sync)
        {
            // Paths are lowercased before adding anyway, so the ignore-case comparer only makes
            // duplicates that differ by case collapse to one entry.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These are declared outside the try so the finally block can release whatever was
            // obtained, even when the policy or enumerator creation fails partway.
            object? policy = null;
            object? rulesObj = null;
            System.Collections.IEnumerator? enumerator = null;
            try
            {
                var fw = CreatePolicy(out policy);
                rulesObj = fw.Rules;
                enumerator = ((System.Collections.IEnumerable)rulesObj).GetEnumerator();
                int processed = 0;
                while (true)
                {
                    bool moveNext;
                    // A failing MoveNext ends the walk and keeps the paths gathered so far,
                    // instead of abandoning the whole read.
                    try { moveNext = enumerator.MoveNext(); } catch { break; }
                    if (!moveNext) break;
                    dynamic rule = enumerator.Current;
                    try
                    {
                        // The fallbacks are inbound and block, so a rule whose direction or action
                        // cannot be read is skipped.
                        int dir = SafeGetInt(rule, "Direction", DirIn);
                        int action = SafeGetInt(rule, "Action", ActionBlock);
                        if (dir != DirOut || action != ActionAllow)
                        {
                            continue;
                        }
                        // A rule whose Enabled flag cannot be read counts as enabled.
                        if (!SafeGetBool(rule, "Enabled", true))
                        {
                            continue;
                        }
                        // Rules with no application, such as port-only rules, add nothing.
                        var app = SafeGet(rule, "ApplicationName");
                        if (app is null)
                        {
                            continue;
                        }
                        var pApp = NormalizeRuleAppPath(app);
                        if (pApp is not null)
                        {
                            result.Add(pApp);
                        }
                    }
                    catch
                    {
                        // ignore ComException etc.
                    }
                    finally
                    {
                        // The finally runs on each continue too, so every enumerated rule is
                        // released whether it matched or not.
                        Release(rule);
                    }
                    // Каждые 100 правил уступаем процессор другим потокам.
                    if (++processed % 100 == 0) Thread.Yield();
                }
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                // Only firewall-down errors are caught here; the method then returns the set
                // gathered before the failure, which is often empty.
                Log.Warning(ex, "Firewall недоступен при чтении разрешающих исходящих правил");
            }
            finally
            {
                Release(enumerator);
                Release(rulesObj);
                Release(policy);
            }

            return result;
        }
    }

    private static string? NormalizeRuleAppPath(string? app)
    {
        // Example: "\"C:/Tools/App/\"" becomes "c:\tools\app". Quotes and surrounding spaces are
        // removed, slashes become backslashes, the trailing backslash is dropped, and the result
        // is lowercased.
        if (string.IsNullOrWhiteSpace(app)) return null;
        var s = app.Trim().Trim('"');
        // If expansion throws, the unexpanded path is kept.
        try { s = Environment.ExpandEnvironmentVariables(s); } catch { }

        s = s.Replace('/', '\\').TrimEnd('\\');
        // A value that was only slashes or quotes ends empty here and yields null.
        if (s.Length == 0) return null;
        return s.ToLowerInvariant();
    }

    /// <summary>
    /// Прямая запись правила через COM по типизированной DTO. Пишет точную
    /// комбинацию направления, без второго неявного правила.
    ///
    /// Для <see cref="FirewallDirection.InOutBoth"/> создаёт два правила —
    /// <c>{name}_In</c> и <c>{name}_Out</c>; иначе одно правило с именем <c>{name}</c>.
    /// </summary>
    public FirewallOperationResult CreateOrUpdateRule(FirewallRuleDto rule)
    {
        // Input is checked before taking the lock, so invalid DTOs fail without touching COM.
        if (rule is null)
        {
            return FirewallOperationResult.Fail("Пустое правило.");
        }
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            return FirewallOperationResult.Fail("Пустое имя правила.");
        }

        lock (_sync)
        {
            try
            {
                // InOutBoth — два правила (In и Out), иначе одно.
                var dirs = rule.Direction == FirewallDirection.InOutBoth
                    ? new[] { FirewallDirection.Inbound, FirewallDirection.Outbound }
                    : new[] { rule.Direction == FirewallDirection.Outbound
                        ? FirewallDirection.Outbound
                        : FirewallDirection.Inbound };
                var createdNames = new List<string>(dirs.Length);
                // Any direction other than Outbound or InOutBoth is written as inbound. If the
                // second write throws, the first rule stays in place and a failure is returned.
                foreach (var dir in dirs)
                {
                    // A single rule uses the trimmed name; a pair named "Web" becomes "Web_In" and
                    // "Web_Out".
                    var ruleName = dirs.Length == 1 ? rule.Name.Trim() : rule.Name.Trim()
                        + (dir == FirewallDirection.Outbound ? "_Out" : "_In");
                    createdNames.Add(UpsertGenericRule(rule, ruleName, dir == FirewallDirection.Outbound ? DirOut : DirIn));
                }
                Log.Information("Firewall: правило {Name} создано/обновлено ({Dir})", rule.Name, rule.Direction);
                // The stored names are joined with "+", for example "Web_In+Web_Out".
                return FirewallOperationResult.Ok(
                    $"Правило {rule.Name} сохранено.",
                    string.Join("+", createdNames),
                    true);
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                // This filtered catch comes before the general one, so firewall-down errors get
                // their own message and are not logged as warnings.
                return FirewallOperationResult.Fail(
                    "Служба брандмауэра Windows недоступна (MpsSvc остановлена?).",
                    rule.Name);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CreateOrUpdateRule({Name}) не выполнен", rule.Name);
                return FirewallOperationResult.Fail(
                    $"Не удалось сохранить правило {rule.Name}: {FriendlyError(ex)}",
                    rule.Name);
            }
        }
    }

}
