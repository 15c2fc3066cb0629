namespace StartupMonitor.Shared.Models;

/// <summary>
/// Minimální konfigurace AutoGuardu pro update z admin rozhraní.
/// </summary>
public record AutoGuardConfigPayload(
    string Mode,
    bool BlockTempPath,
    bool BlockUnsigned,
    bool BlockScripts,
    bool BlockDangerousCli,
    bool BlockNewServices);
