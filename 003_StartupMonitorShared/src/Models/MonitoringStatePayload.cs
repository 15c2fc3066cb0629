/*
 * Carries whether monitoring is paused, accepting the flag from JSON as either "IsPaused" or
 * "is_paused"; the snake-case alias only writes through to IsPaused.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>
/// Odpověď/požadavek s aktuálním stavem monitorování.
/// </summary>
public record MonitoringStatePayload
{
    [JsonPropertyName("IsPaused")]
    public bool IsPaused { get; init; }

    [JsonPropertyName("is_paused")]
    [JsonInclude]
    public bool? IsPausedSnake
    {
        // Always reads null, so the value lives only in IsPaused.
        get => null;
        init
        {
            // A null is_paused leaves IsPaused unchanged.
            if (value.HasValue)
            {
                IsPaused = value.Value;
            }
        }
    }

    public MonitoringStatePayload() { }
    
    public MonitoringStatePayload(bool isPaused)
    {
        IsPaused = isPaused;
    }

    public void Deconstruct(out bool isPaused)
    {
        isPaused = IsPaused;
    }
}
