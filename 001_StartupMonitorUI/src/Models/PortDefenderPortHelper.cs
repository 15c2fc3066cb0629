namespace StartupMonitor.UI.Models;

/// <summary>
/// What the port defender dialogs show about a port: the well-known service behind it, a short
/// description, its risk when exposed, and the badge colours for that risk.
/// </summary>
public static class PortDefenderPortHelper
{
    private static readonly Dictionary<int, (string Service, string Description, PortRiskLevel Risk)> KnownPorts = new()
    {
        [21] = ("FTP", "Передача файлов без шифрования; частая цель перебора паролей.", PortRiskLevel.High),
        [22] = ("SSH", "Удалённый доступ к командной строке; цель перебора паролей.", PortRiskLevel.High),
        [23] = ("Telnet", "Удалённый доступ без шифрования; пароли передаются открытым текстом.", PortRiskLevel.Critical),
        [25] = ("SMTP", "Отправка почты; открытый порт используют для рассылки спама.", PortRiskLevel.Medium),
        [53] = ("DNS", "Служба имён; открытый сервер используют для DDoS-усиления.", PortRiskLevel.Medium),
        [80] = ("HTTP", "Веб-сервер без шифрования.", PortRiskLevel.Medium),
        [110] = ("POP3", "Получение почты без шифрования.", PortRiskLevel.Medium),
        [135] = ("RPC", "Удалённый вызов процедур Windows; путь для сетевых червей.", PortRiskLevel.Critical),
        [139] = ("NetBIOS", "Общий доступ к файлам (NetBIOS); раскрывает сведения о системе.", PortRiskLevel.High),
        [143] = ("IMAP", "Доступ к почте без шифрования.", PortRiskLevel.Medium),
        [443] = ("HTTPS", "Веб-сервер с шифрованием TLS.", PortRiskLevel.Low),
        [445] = ("SMB", "Общий доступ к файлам Windows; цель эксплойтов и шифровальщиков.", PortRiskLevel.Critical),
        [1433] = ("MS SQL", "Сервер баз данных Microsoft SQL Server.", PortRiskLevel.High),
        [1900] = ("SSDP/UPnP", "Обнаружение устройств UPnP; используется для DDoS-усиления.", PortRiskLevel.Medium),
        [3306] = ("MySQL", "Сервер баз данных MySQL.", PortRiskLevel.High),
        [3389] = ("RDP", "Удалённый рабочий стол; главная цель перебора паролей.", PortRiskLevel.Critical),
        [5432] = ("PostgreSQL", "Сервер баз данных PostgreSQL.", PortRiskLevel.High),
        [5900] = ("VNC", "Удалённое управление экраном; часто со слабой защитой.", PortRiskLevel.High),
        [5985] = ("WinRM", "Удалённое управление Windows (HTTP).", PortRiskLevel.High),
        [8080] = ("HTTP-Alt", "Альтернативный веб-порт; прокси и панели управления.", PortRiskLevel.Medium),
    };

    /// <summary>The ports offered as presets, each with its label "port — service".</summary>
    public static IEnumerable<(int Port, string Label)> GetPresets()
    {
        return KnownPorts.OrderBy(p => p.Key).Select(p => (p.Key, $"{p.Key} — {p.Value.Service}"));
    }

    public static (string ServiceName, string Description, PortRiskLevel RiskLevel) GetPortInfo(int port)
    {
        if (KnownPorts.TryGetValue(port, out var known))
        {
            return known;
        }

        var range = port switch
        {
            < 1024 => "Системный порт (0–1023) без известной службы.",
            < 49152 => "Зарегистрированный порт (1024–49151) без известной службы.",
            _ => "Динамический порт (49152–65535)."
        };
        return ("Пользовательский", range, PortRiskLevel.Custom);
    }

    public static string GetRiskBadgeText(PortRiskLevel risk) => risk switch
    {
        PortRiskLevel.Low => "Низкий риск",
        PortRiskLevel.Medium => "Средний риск",
        PortRiskLevel.High => "Высокий риск",
        PortRiskLevel.Critical => "Критический риск",
        _ => "Свой порт"
    };

    public static string GetRiskBadgeColor(PortRiskLevel risk) => risk switch
    {
        PortRiskLevel.Low => "#2E7D32",
        PortRiskLevel.Medium => "#F9A825",
        PortRiskLevel.High => "#EF6C00",
        PortRiskLevel.Critical => "#C62828",
        _ => "#00897B"
    };

    public static string GetRiskTextColor(PortRiskLevel risk) => risk switch
    {
        PortRiskLevel.Medium => "#000000",
        _ => "#FFFFFF"
    };
}
