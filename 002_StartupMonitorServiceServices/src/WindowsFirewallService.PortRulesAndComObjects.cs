/*
 * Creates or re-enables a Windows Firewall block rule for one port, protocol and direction through
 * the firewall COM API. UpsertPortRule gets a policy object, looks up the rule by its derived name
 * in the policy's rule collection, and either updates the match or builds and adds a new rule. The
 * policy, collection and rule are released in finally on both paths.
 */
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    private string UpsertPortRule(int port, FirewallProtocol protocol, int direction, string? appPath, string? reason)
    {
        // The name is derived from port, protocol, direction and app path, so it is the lookup key
        // that decides update versus create.
        var name = PortRuleName(port, protocol, direction, appPath);
        object? policyComObj = null;
        object? existing = null;
        dynamic? rule = null;
        try
        {
            dynamic policy = CreatePolicy(out policyComObj);
            var existingRules = policy.Rules;
            existing = existingRules;
            rule = FindRule(existingRules, name);

            // A found rule keeps its description, ports and profiles; it is only re-enabled and
            // optionally re-pointed at the app.
            if (rule != null)
            {
                if (!string.IsNullOrEmpty(appPath))
                    rule.ApplicationName = appPath;
                rule.Enabled = true;
                return name;
            }

            Release(rule);
            rule = CreateRuleObject();
            rule.Name = name;
            // Trim drops the trailing space left when reason is null; any direction other than
            // DirIn reads "Out".
            rule.Description = $"Блокировка порта {(int)protocol}/{port} {(direction == DirIn ? "In" : "Out")} (StartupMonitor). {reason ?? string.Empty}".Trim();
            rule.Grouping = RuleGroup;
            rule.Direction = direction;
            rule.Action = ActionBlock;
            rule.Enabled = true;
            rule.Profiles = ProfilesAll;
            rule.Protocol = (int)protocol;
            rule.LocalPorts = port.ToString();
            if (!string.IsNullOrEmpty(appPath))
                rule.ApplicationName = appPath;
            existingRules.Add(rule);
            return name;
        }
        finally
        {
            Release(rule);
            Release(existing);
            Release(policyComObj);
        }
    }

    private static dynamic CreatePolicy(out object? raw)
    {
        // Passing false makes an unregistered ProgID yield null instead of throwing, which is
        // mapped to FirewallNotAvailableException.
        var type = Type.GetTypeFromProgID(PolicyProgId, false)
                   ?? throw new FirewallNotAvailableException(
                       "COM-класс HNetCfg.FwPolicy2 не зарегистрирован (повреждён брандмауэр Windows?).");
        object policy;
        try
        {
            policy = Activator.CreateInstance(type)!;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw new FirewallNotAvailableException("Не удалось создать INetFwPolicy2.", ex);
        }
        if (policy == null)
            throw new FirewallNotAvailableException("Activator.CreateInstance(HNetCfg.FwPolicy2) вернул null.");
        // The out parameter hands the caller the same object so it can release it.
        raw = policy;
        return policy;
    }

    private static object CreateRuleObject()
    {
        var type = Type.GetTypeFromProgID(RuleProgId, false)
                   ?? throw new FirewallNotAvailableException("COM-класс HNetCfg.FWRule не зарегистрирован.");
        return Activator.CreateInstance(type) ?? throw new FirewallNotAvailableException("Не удалось создать INetFwRule.");
    }
}
