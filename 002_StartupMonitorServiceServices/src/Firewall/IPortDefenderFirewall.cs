using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services.Firewall;

/// <summary>
/// Брандмауэр, через который Port Defender и пайп-сервер блокируют адреса и читают правила.
/// Реализуется <see cref="WindowsFirewallService"/>.
/// </summary>
public interface IPortDefenderFirewall
{
    /// <summary>Блокирует IP-адрес (агрегированное правило или отдельные правила на адрес).</summary>
    FirewallOperationResult BlockIp(BlockIpRequest request);

    /// <summary>Снимает управляемую блокировку IP-адреса.</summary>
    FirewallOperationResult UnblockIp(UnblockIpRequest request);

    /// <summary>Есть ли включённое блокирующее правило приложения для порта.</summary>
    bool IsPortBlocked(int port, FirewallProtocol protocol, FirewallDirection direction, string? applicationPath = null);

    /// <summary>Правила приложения (с префиксом StartupMonitor_).</summary>
    IReadOnlyList<FirewallRuleDto> ListManagedRules();

    /// <summary>Удаляет все правила приложения и возвращает их число.</summary>
    int RemoveAllManagedRules();

    /// <summary>Все правила брандмауэра.</summary>
    IReadOnlyList<FirewallRuleDto> GetAllRules();

    /// <summary>Пути и имена приложений, на которые есть правила.</summary>
    HashSet<string> GetApplicationRulePaths();

    /// <summary>Текущий режим фильтрации.</summary>
    FirewallFilteringMode GetFilteringMode();

    /// <summary>Снимок всех правил для резервной копии.</summary>
    FirewallBackupDto ExportRulesBackup();

    /// <summary>Восстанавливает правила из резервной копии.</summary>
    (int Imported, int Skipped) ImportRulesBackup(FirewallBackupDto backup, bool overwriteExisting = false);

    /// <summary>Применяет пресет безопасности и возвращает число применённых правил.</summary>
    int ApplyPreset(SecurityPresetType presetType);
}
