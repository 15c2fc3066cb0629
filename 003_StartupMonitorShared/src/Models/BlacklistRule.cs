/*
 * Describes one blacklist rule with its match type, value, action and comment; a 32-hex-digit id
 * and the UTC creation time are set at construction, and Clone is a shallow copy.
 */
namespace StartupMonitor.Shared.Models;

public class BlacklistRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public BlacklistMatchType MatchType { get; set; }
    public string Value { get; set; } = string.Empty;
    public BlacklistAction Action { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Comment { get; set; } = string.Empty;

    public BlacklistRule Clone() => (BlacklistRule)MemberwiseClone();
}
