using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Helpers;

/// <summary>Результат проверки authenticode для пути запуска.</summary>
public record SignatureVerificationResult(
    DigitalSignatureStatus Status,
    bool IsSigned,
    string? SignerName,
    string? IssuerName,
    string? ErrorDetail);
