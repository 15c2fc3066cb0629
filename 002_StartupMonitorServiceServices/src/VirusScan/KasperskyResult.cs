namespace StartupMonitor.Service.Services.VirusScan;

/// <summary>Разобранный ответ Kaspersky OpenTIP по одному SHA256.</summary>
public sealed class KasperskyResult
{
    /// <summary>Red, Yellow, Green или Grey.</summary>
    public string Zone { get; set; } = "Grey";
    public string FileStatus { get; set; } = string.Empty;
    public string DetectionName { get; set; } = string.Empty;
    public int? HitsCount { get; set; }
    public string? Signer { get; set; }
    public string? DescriptionUrl { get; set; }
    /// <summary>Получен ли разборчивый ответ сервиса о файле.</summary>
    public bool IsFound { get; set; }
}
