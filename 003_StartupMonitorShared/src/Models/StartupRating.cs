namespace StartupMonitor.Shared.Models;

/// <summary>AI verdict for an entry (LLM keys score/category/risk/recommendation, read case-insensitively).</summary>
public class StartupRating
{
    /// <summary>1..10, clamped by the caller.</summary>
    public int Score { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
}
