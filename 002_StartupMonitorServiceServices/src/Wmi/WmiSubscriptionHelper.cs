using System.Management;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Wmi;

/// <summary>
/// Permanent WMI event subscriptions in root\subscription: an __EventFilter (the trigger), a
/// CommandLineEventConsumer or ActiveScriptEventConsumer (what runs) and the
/// __FilterToConsumerBinding that joins them. One entry is reported per consumer; a consumer with
/// no binding is still reported (FilterName "Unbound" for the watcher). Disabling deletes only the
/// binding, removing deletes all three, and both can be undone from the saved paths or payload.
/// </summary>
public static class WmiSubscriptionHelper
{
    private const string SubscriptionNamespace = @"root\subscription";
    private const string CommandLineConsumer = "CommandLineEventConsumer";
    private const string ActiveScriptConsumer = "ActiveScriptEventConsumer";

    public static List<StartupEntry> ScanSubscriptions()
    {
        var scope = Connect();
        var bindings = new List<(string FilterPath, string ConsumerPath)>();
        foreach (var binding in FindAllBindings(scope))
        {
            using (binding)
                bindings.Add((binding["Filter"]?.ToString() ?? "", binding["Consumer"]?.ToString() ?? ""));
        }

        var entries = new List<StartupEntry>();
        foreach (var consumerClass in new[] { CommandLineConsumer, ActiveScriptConsumer })
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {consumerClass}"));
            foreach (ManagementObject consumer in searcher.Get())
            {
                using (consumer)
                    entries.Add(ToEntry(scope, consumer, consumerClass, bindings));
            }
        }
        return entries;
    }

    private static StartupEntry ToEntry(ManagementScope scope, ManagementObject consumer, string consumerClass,
        List<(string FilterPath, string ConsumerPath)> bindings)
    {
        var consumerName = consumer["Name"]?.ToString() ?? string.Empty;
        var consumerPath = consumer.Path.RelativePath;
        string commandLine, filePath;
        if (consumerClass == CommandLineConsumer)
        {
            var template = consumer["CommandLineTemplate"]?.ToString() ?? string.Empty;
            var executable = consumer["ExecutablePath"]?.ToString() ?? string.Empty;
            commandLine = !string.IsNullOrWhiteSpace(template) ? template : executable;
            filePath = !string.IsNullOrWhiteSpace(executable) ? executable : WatcherHelper.ParsePath(template);
        }
        else
        {
            var scriptFile = consumer["ScriptFileName"]?.ToString() ?? string.Empty;
            var scriptText = consumer["ScriptText"]?.ToString() ?? string.Empty;
            commandLine = !string.IsNullOrWhiteSpace(scriptText) ? scriptText : scriptFile;
            filePath = scriptFile;
        }

        var entry = new StartupEntry
        {
            Name = consumerName,
            FilePath = filePath,
            CommandLine = commandLine,
            Location = EntryLocation.WMISubscription,
            LocationDetail = consumerPath
        };
        entry.RawData["ConsumerType"] = consumerClass;
        entry.RawData["ConsumerPath"] = consumerPath;

        // Binding paths name the consumer by its relative path, with or without the namespace.
        var binding = bindings.FirstOrDefault(b => SamePath(b.ConsumerPath, consumerPath));
        if (!string.IsNullOrEmpty(binding.FilterPath))
        {
            entry.RawData["FilterPath"] = binding.FilterPath;
            try
            {
                using var filter = new ManagementObject(scope, new ManagementPath(binding.FilterPath), null);
                filter.Get();
                entry.RawData["FilterName"] = filter["Name"]?.ToString() ?? string.Empty;
                entry.RawData["FilterQuery"] = filter["Query"]?.ToString() ?? string.Empty;
            }
            catch
            {
                entry.RawData["FilterName"] = binding.FilterPath;
            }
        }

        entry.Id = WatcherHelper.ComputeStableId(entry);
        entry.DetectedAt = DateTime.UtcNow;
        EntryOperations.ResolveAndEnrichEntry(entry, true);
        return entry;
    }

    /// <summary>Deletes the consumer's bindings; returns the filter and consumer they joined.</summary>
    public static WmiDisablePayload DisableSubscription(StartupEntry entry)
    {
        var scope = Connect();
        var consumerPath = GetConsumerPath(entry);
        string? filterPath = entry.RawData.GetValueOrDefault("FilterPath");
        foreach (var binding in FindBindings(scope, consumerPath))
        {
            using (binding)
            {
                filterPath ??= binding["Filter"]?.ToString();
                binding.Delete();
            }
        }
        if (string.IsNullOrEmpty(filterPath))
            throw new InvalidOperationException("Подписка WMI не привязана к фильтру событий");
        return new WmiDisablePayload(filterPath, consumerPath);
    }

    public static void EnableSubscription(WmiDisablePayload payload)
    {
        var scope = Connect();
        if (FindBindings(scope, payload.ConsumerPath).Any()) return;
        CreateBinding(scope, payload.FilterPath, payload.ConsumerPath);
    }

    /// <summary>
    /// Reads everything needed to recreate the subscription, then deletes the bindings, the
    /// consumer and the filter (the filter only if no other binding uses it).
    /// </summary>
    public static WmiSubscriptionPayload RemoveSubscription(StartupEntry entry)
    {
        var scope = Connect();
        var consumerPath = GetConsumerPath(entry);
        using var consumer = new ManagementObject(scope, new ManagementPath(consumerPath), null);
        consumer.Get();

        var payload = new WmiSubscriptionPayload
        {
            ConsumerType = consumer.ClassPath.ClassName,
            ConsumerName = consumer["Name"]?.ToString() ?? string.Empty,
            BindingConsumerPath = consumerPath
        };
        if (payload.ConsumerType == CommandLineConsumer)
        {
            payload.CommandLineTemplate = consumer["CommandLineTemplate"]?.ToString();
            payload.ExecutablePath = consumer["ExecutablePath"]?.ToString();
            payload.WorkingDirectory = consumer["WorkingDirectory"]?.ToString();
        }
        else
        {
            payload.ScriptingEngine = consumer["ScriptingEngine"]?.ToString();
            payload.ScriptText = consumer["ScriptText"]?.ToString();
            payload.ScriptFileName = consumer["ScriptFileName"]?.ToString();
        }

        var bindings = FindBindings(scope, consumerPath).ToList();
        payload.BindingFilterPath = bindings.Select(b => b["Filter"]?.ToString()).FirstOrDefault(p => !string.IsNullOrEmpty(p))
            ?? entry.RawData.GetValueOrDefault("FilterPath");
        ManagementObject? filter = null;
        if (!string.IsNullOrEmpty(payload.BindingFilterPath))
        {
            try
            {
                filter = new ManagementObject(scope, new ManagementPath(payload.BindingFilterPath), null);
                filter.Get();
                payload.FilterName = filter["Name"]?.ToString() ?? string.Empty;
                payload.FilterQuery = filter["Query"]?.ToString() ?? string.Empty;
                payload.FilterQueryLanguage = filter["QueryLanguage"]?.ToString() ?? "WQL";
                payload.FilterNamespace = filter["EventNamespace"]?.ToString() ?? @"root\cimv2";
            }
            catch
            {
                filter?.Dispose();
                filter = null;
            }
        }

        foreach (var binding in bindings)
        {
            using (binding) binding.Delete();
        }
        consumer.Delete();
        if (filter != null)
        {
            using (filter)
            {
                var filterInUse = FindAllBindings(scope).Any(b =>
                {
                    using (b) return SamePath(b["Filter"]?.ToString(), payload.BindingFilterPath);
                });
                if (!filterInUse) filter.Delete();
            }
        }
        return payload;
    }

    /// <summary>Recreates the filter (unless it still exists), the consumer and their binding.</summary>
    public static void RestoreSubscription(WmiSubscriptionPayload payload)
    {
        var scope = Connect();

        string? filterPath = null;
        if (!string.IsNullOrEmpty(payload.FilterName))
        {
            using var filterClass = new ManagementClass(scope, new ManagementPath("__EventFilter"), null);
            using var filter = filterClass.CreateInstance();
            filter["Name"] = payload.FilterName;
            filter["Query"] = payload.FilterQuery;
            filter["QueryLanguage"] = payload.FilterQueryLanguage;
            filter["EventNamespace"] = payload.FilterNamespace;
            filterPath = filter.Put().RelativePath;
        }

        using var consumerClass = new ManagementClass(scope, new ManagementPath(payload.ConsumerType), null);
        using var consumer = consumerClass.CreateInstance();
        consumer["Name"] = payload.ConsumerName;
        if (payload.ConsumerType == CommandLineConsumer)
        {
            if (payload.CommandLineTemplate != null) consumer["CommandLineTemplate"] = payload.CommandLineTemplate;
            if (payload.ExecutablePath != null) consumer["ExecutablePath"] = payload.ExecutablePath;
            if (payload.WorkingDirectory != null) consumer["WorkingDirectory"] = payload.WorkingDirectory;
        }
        else
        {
            if (payload.ScriptingEngine != null) consumer["ScriptingEngine"] = payload.ScriptingEngine;
            if (payload.ScriptText != null) consumer["ScriptText"] = payload.ScriptText;
            if (payload.ScriptFileName != null) consumer["ScriptFileName"] = payload.ScriptFileName;
        }
        var consumerPath = consumer.Put().RelativePath;

        filterPath ??= payload.BindingFilterPath;
        if (!string.IsNullOrEmpty(filterPath))
            CreateBinding(scope, filterPath, consumerPath);
    }

    private static ManagementScope Connect()
    {
        var scope = new ManagementScope(SubscriptionNamespace);
        scope.Connect();
        return scope;
    }

    private static string GetConsumerPath(StartupEntry entry)
    {
        var path = entry.RawData.GetValueOrDefault("ConsumerPath");
        return !string.IsNullOrEmpty(path) ? path : entry.LocationDetail;
    }

    private static void CreateBinding(ManagementScope scope, string filterPath, string consumerPath)
    {
        using var bindingClass = new ManagementClass(scope, new ManagementPath("__FilterToConsumerBinding"), null);
        using var binding = bindingClass.CreateInstance();
        binding["Filter"] = filterPath;
        binding["Consumer"] = consumerPath;
        binding.Put();
    }

    private static IEnumerable<ManagementObject> FindBindings(ManagementScope scope, string consumerPath)
    {
        foreach (var binding in FindAllBindings(scope))
        {
            if (SamePath(binding["Consumer"]?.ToString(), consumerPath)) yield return binding;
            else binding.Dispose();
        }
    }

    private static IEnumerable<ManagementObject> FindAllBindings(ManagementScope scope)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM __FilterToConsumerBinding"));
        foreach (ManagementObject binding in searcher.Get()) yield return binding;
    }

    /// <summary>Compares WMI paths by their relative part ("Class.Name=\"x\""), ignoring case.</summary>
    private static bool SamePath(string? a, string? b)
    {
        static string Relative(string? p)
        {
            if (string.IsNullOrEmpty(p)) return string.Empty;
            var colon = p.IndexOf(':');
            var equals = p.IndexOf('=');
            return (colon >= 0 && (equals < 0 || colon < equals) ? p[(colon + 1)..] : p).Trim();
        }
        return string.Equals(Relative(a), Relative(b), StringComparison.OrdinalIgnoreCase);
    }
}
