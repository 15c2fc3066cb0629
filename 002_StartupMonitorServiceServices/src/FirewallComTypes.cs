namespace StartupMonitor.Service.Services;

/// <summary>
/// Брандмауэр Windows недоступен: COM-класс не зарегистрирован или объект политики не создан.
/// <see cref="WindowsFirewallService"/> возвращает это как результат «недоступен», а не как сбой.
/// </summary>
public sealed class FirewallNotAvailableException : Exception
{
    public FirewallNotAvailableException(string message) : base(message) { }

    public FirewallNotAvailableException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Значения перечислений COM-API брандмауэра (NET_FW_ACTION, NET_FW_RULE_DIRECTION).</summary>
internal static class FwEnums
{
    public const int NetFwActionBlock = 0;
    public const int NetFwActionAllow = 1;
    public const int NetFwRuleDirectionIn = 1;
    public const int NetFwRuleDirectionOut = 2;
}

/// <summary>В каких направлениях IP-адрес закрыт включённым блокирующим правилом.</summary>
public enum FirewallBlockStatus
{
    NotBlocked = 0,
    InboundBlocked = 1,
    OutboundBlocked = 2,
    BothBlocked = 3
}
