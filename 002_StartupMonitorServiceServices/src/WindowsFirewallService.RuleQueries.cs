/*
 * Answers queries against the Windows Firewall rule collection: whether a port is blocked, which
 * rules are managed, the full rule list, removal of all managed rules, and the application paths
 * that rules name. Each method opens a fresh policy COM object through CreatePolicy and reads its
 * Rules collection. It releases the rules and then the policy in finally blocks. Every method
 * except IsPortBlocked and ListManagedRules runs under the _sync lock. GetAllRules and
 * GetApplicationRulePaths turn errors that IsFirewallDown accepts into an empty or partial result,
 * while the other methods let exceptions propagate.
 */
using System.Collections;
using Microsoft.Win32;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Реализация <see cref="IPortDefenderFirewall"/> через COM-API Windows Firewall with Advanced Security.
/// Доступ к CLSID_NetFwPolicy2 идёт через late-binding (<c>dynamic</c>), чтобы не плодить новые C#-интерфейсы
/// для каждого метода INetFwRule и не зависеть от наличия Firewall PIAs в сборке.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    /// <inheritdoc />
    public bool IsPortBlocked(
        int port,
        FirewallProtocol protocol,
        FirewallDirection direction,
        string? applicationPath = null)
    {
        // Normalized once, so the rule name for each direction below is built from the same path
        // string.
        string normalizedAppPath = NormalizeAppPath(applicationPath);
        object? policyCom = null;
        dynamic? rules = null;

        try
        {
            dynamic policy = CreatePolicy(out policyCom);
            rules = policy.Rules;

            // A blocking rule in any one requested direction is enough; the loop returns at the
            // first match.
            foreach (int dir in WantedDirs(direction))
            {
                string ruleName = PortRuleName(port, protocol, dir, normalizedAppPath);

                // The current name format is tried first, and the legacy lookup runs only when it
                // finds nothing.
                dynamic? rule = FindRule(rules, ruleName);
                if (rule == null)
                {
                    // Обратная совместимость со старым форматом имени правила.
                    rule = FindLegacyPortRule(rules, port, protocol, dir, normalizedAppPath);
                }
                if (rule != null)
                {
                    try
                    {
                        bool enabled = false;
                        bool blocking = false;
                        // Each property read is guarded on its own, so a failing read leaves its
                        // flag false. An unreadable rule then counts as not blocking instead of
                        // aborting the whole check.
                        try { enabled = (bool)(rule.Enabled); } catch { }
                        // 0 = NET_FW_ACTION_BLOCK
                        try { blocking = (int)(rule.Action) == ActionBlock; } catch { }
                        // Both conditions are required, so a disabled block rule or an enabled
                        // allow rule does not count.
                        if (enabled && blocking)
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        // Runs even on the early return, so the found rule's COM reference is
                        // released on every path.
                        Release(rule);
                    }
                }
            }

            // Reached when no direction had an enabled blocking rule, including when no rule was
            // found at all.
            return false;
        }
        finally
        {
            Release((object?)rules);
            Release(policyCom);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<FirewallRuleDto> ListManagedRules()
    {
        object? policyCom = null;
        dynamic? rules = null;
        try
        {
            dynamic policy = CreatePolicy(out policyCom);
            rules = policy.Rules;
            List<FirewallRuleDto> all = EnumerateRules(rules);
            // The filter runs on the already built list, so every rule is read before the
            // unmanaged ones are dropped.
            return all.Where(r => r.IsManaged).ToList();
        }
        finally
        {
            Release((object?)rules);
            Release(policyCom);
        }
    }

    /// <inheritdoc />
    public int RemoveAllManagedRules()
    {
        lock (_sync)
        {
            object? policyCom = null;
            dynamic? rules = null;
            try
            {
                dynamic policy = CreatePolicy(out policyCom);
                rules = policy.Rules;

                // Names are copied into a separate list first, so deletions start only after
                // enumeration of the collection has finished.
                List<FirewallRuleDto> all = EnumerateRules(rules);
                List<string> managed = all.Where(r => r.IsManaged).Select(r => r.Name).ToList();

                int removed = 0;
                foreach (string name in managed)
                {
                    // Only successful removals are counted. With three managed rules and one
                    // removal returning false, the method logs and returns 2.
                    if (RemoveRuleByName(rules, name))
                    {
                        removed++;
                    }
                }

                Log.Information("Firewall: удалено управляемых правил: {Count}", removed);
                return removed;
            }
            finally
            {
                Release((object?)rules);
                Release(policyCom);
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<FirewallRuleDto> GetAllRules()
    {
        lock (_sync)
        {
            object? policyCom = null;
            dynamic? rules = null;
            try
            {
                dynamic policy = CreatePolicy(out policyCom);
                rules = policy.Rules;
                // Exceptions that IsFirewallDown rejects leave this method, while accepted ones
                // become an empty list with a warning.
                return EnumerateRules(rules);
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                Log.Warning(ex, "Firewall недоступен при перечислении правил");
                return Array.Empty<FirewallRuleDto>();
            }
            finally
            {
                Release((object?)rules);
                Release(policyCom);
            }
        }
    }

    /// <inheritdoc />
    public HashSet<string> GetApplicationRulePaths()
    {
        lock (_sync)
        {
            // Case-insensitive, so paths that differ only in letter case collapse into one entry.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            object? policyCom = null;
            dynamic? rules = null;
            IEnumerator? enumerator = null;
            try
            {
                dynamic policy = CreatePolicy(out policyCom);
                rules = policy.Rules;

                // Явный enumerator вместо foreach: ошибка в MoveNext прерывает обход,
                // а ошибка при чтении отдельного правила пропускает только это правило.
                enumerator = ((System.Collections.IEnumerable)rules).GetEnumerator();

                int processed = 0;
                while (true)
                {
                    bool moved;
                    try
                    {
                        // A failure while advancing ends the walk but keeps whatever was collected
                        // so far.
                        moved = enumerator.MoveNext();
                    }
                    catch
                    {
                        break;
                    }
                    if (!moved)
                    {
                        break;
                    }

                    dynamic? element = enumerator.Current;
                    try
                    {
                        // Rules with a missing or blank application contribute nothing.
                        string? path = (string?)SafeGet(element, "ApplicationName");
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            string trimmed = path.Trim();
                            // Each rule with an application can add up to four forms: the trimmed
                            // path, its environment-expanded form, the file name and the name
                            // without extension. For %SystemRoot%\System32\svchost.exe these are
                            // the raw path, the expanded path, svchost.exe and svchost.
                            result.Add(trimmed);

                            try
                            {
                                // The expanded form is added only when expansion changed the text,
                                // since an identical string is already in the set.
                                string expanded = Environment.ExpandEnvironmentVariables(trimmed);
                                if (!string.Equals(expanded, trimmed, StringComparison.OrdinalIgnoreCase))
                                {
                                    result.Add(expanded);
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                // The file name comes from the unexpanded trimmed path, not from
                                // the expanded one.
                                string fileName = System.IO.Path.GetFileName(trimmed);
                                if (!string.IsNullOrWhiteSpace(fileName))
                                {
                                    result.Add(fileName);
                                    string nameNoExt = System.IO.Path.GetFileNameWithoutExtension(trimmed);
                                    if (!string.IsNullOrWhiteSpace(nameNoExt))
                                    {
                                        result.Add(nameNoExt);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Each element is released whether or not reading it failed.
                        Release(element);
                    }

                    processed++;
                    if (processed % 100 == 0)
                    {
                        // Every 100 rules the thread offers its time slice to other ready threads
                        // during a long walk.
                        System.Threading.Thread.Yield();
                    }
                }
            }
            catch (Exception ex) when (IsFirewallDown(ex))
            {
                // The set is still returned afterwards, holding the paths gathered before the
                // failure.
                Log.Warning(ex, "Firewall недоступен при быстром чтении путей приложений");
            }
            finally
            {
                // Released innermost first: the enumerator, then the collection, then the policy.
                Release(enumerator);
                Release((object?)rules);
                Release(policyCom);
            }

            return result;
        }
    }

}
