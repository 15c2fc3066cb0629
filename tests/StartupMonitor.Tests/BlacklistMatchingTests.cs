using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public class BlacklistMatchingTests
{
    /// <summary>
    /// Lower-case on purpose: the HashSha256 case below gives it in upper case, so the hash compare
    /// must ignore case.
    /// </summary>
    private const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    /// <summary>
    /// ExactPath ignores case but needs the whole path, so the folder alone misses. In the first
    /// Wildcard case, '*' stands for "Bob\AppData\Local", so it crosses separators. "Evil*" missing
    /// "Evil Corp" shows '*' is no wildcard for PublisherMask. An 8-digit hash prefix is not a
    /// match.
    /// </summary>
    [Theory]
    [InlineData(BlacklistMatchType.ExactPath, @"c:\users\bob\appdata\local\temp\EVIL.exe", true)]
    [InlineData(BlacklistMatchType.ExactPath, @"C:\Users\Bob\AppData\Local\Temp", false)]
    [InlineData(BlacklistMatchType.Wildcard, @"C:\Users\*\Temp\*.exe", true)]
    [InlineData(BlacklistMatchType.Wildcard, @"C:\Users\*\Temp\*.dll", false)]
    [InlineData(BlacklistMatchType.PublisherMask, "evil corp", true)]
    [InlineData(BlacklistMatchType.PublisherMask, "Evil*", false)]
    [InlineData(BlacklistMatchType.HashSha256, "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08", true)]
    [InlineData(BlacklistMatchType.HashSha256, "9f86d081", false)]
    // Name rules are for running processes (KillProcessesByRules); they never match an entry.
    [InlineData(BlacklistMatchType.Name, "evil.exe", false)]
    public void Rule_matches_an_entry_by_its_match_type(BlacklistMatchType type, string value, bool expected)
    {
        var entry = new StartupEntry
        {
            Name = "evil", FilePath = @"C:\Users\Bob\AppData\Local\Temp\evil.exe", Publisher = "Evil Corp", SHA256 = Hash,
            Location = EntryLocation.Registry_Run, LocationDetail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\evil"
        };

        Assert.Equal(expected, BlacklistManager.IsMatchStatic(new BlacklistRule { MatchType = type, Value = value }, entry));
    }
}
