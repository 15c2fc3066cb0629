using System;
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Audit.Models;

/// <summary>
/// Контекст и метаданные среды, в которой был собран аудиторский снимок системы.
/// </summary>
public class AuditMetadata
{
    /// <summary>Имя компьютера (хоста).</summary>
    public string MachineName { get; set; } = string.Empty;

    /// <summary>Логин пользователя, запустившего сбор.</summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>Детальное описание ОС (Windows Edition, Build).</summary>
    public string OsDescription { get; set; } = string.Empty;

    /// <summary>Архитектура процессора (AMD64, X86, Arm64 и т.д.).</summary>
    public string Architecture { get; set; } = string.Empty;

    /// <summary>Версия приложения Startup Monitor.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Дата и время генерации отчета (локальное время машины).</summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;

    /// <summary>Дата и время генерации отчета (UTC).</summary>
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Был ли подключен фоновый Windows-сервис на момент генерации отчета.</summary>
    public bool IsServiceConnected { get; set; }

    /// <summary>Активен ли строгий режим чтения системы.</summary>
    public bool StrictMode { get; set; }

    /// <summary>Включен ли принудительный тихий режим анализа.</summary>
    public bool SilentMode { get; set; }

    /// <summary>Создать метаданные для текущего запущенного окружения.</summary>
    public static AuditMetadata CreateCurrent(
        string appVersion = "1.0.15",
        bool isServiceConnected = true,
        bool strictMode = false,
        bool silentMode = false)
    {
        // Captures the calling process's environment at this moment. GeneratedAt and
        // GeneratedAtUtc come from two separate clock reads, so they can differ slightly.
        // ProcessArchitecture describes the process, not the OS, so a 32-bit process on 64-bit
        // Windows reports X86.
        return new AuditMetadata
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            Architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            AppVersion = appVersion,
            GeneratedAt = DateTime.Now,
            GeneratedAtUtc = DateTime.UtcNow,
            IsServiceConnected = isServiceConnected,
            StrictMode = strictMode,
            SilentMode = silentMode
        };
    }
}
