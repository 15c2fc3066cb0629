/*
 * Defines the root configuration that is serialized to JSON, holding the language and theme
 * strings, the lists of startup entries, blacklist rules, removed entries and history, and a
 * settings object. Every member starts non-null, so a property missing from the JSON keeps its
 * default.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

public class AppConfig
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = "ru";

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "dark";

    [JsonPropertyName("entries")]
    public List<StartupEntry> Entries { get; set; } = new();

    [JsonPropertyName("blacklist")]
    public List<BlacklistRule> Blacklist { get; set; } = new();

    /// <summary>
    /// The JSON name "removed" differs from the property name.
    /// </summary>
    [JsonPropertyName("removed")]
    public List<RemovedEntry> RemovedEntries { get; set; } = new();

    [JsonPropertyName("history")]
    public List<HistoryEntry> History { get; set; } = new();

    [JsonPropertyName("settings")]
    public AppSettings Settings { get; set; } = new();
}
