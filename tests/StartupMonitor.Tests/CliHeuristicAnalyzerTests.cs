using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public class CliHeuristicAnalyzerTests
{
    [Fact]
    public void Encoded_hidden_powershell_is_high_threat()
    {
        // A hidden window plus -enc with Base64 is rated High.
        var info = CliHeuristicAnalyzer.Analyze(
            "powershell.exe -NoProfile -WindowStyle Hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=",
            @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe");

        Assert.True(info.HasThreat);
        Assert.Equal(CliThreatLevel.High, info.ThreatLevel);
        Assert.Equal("Base64 скрипт", info.BadgeText);
        Assert.Contains(info.Indicators, i => i.Contains("Base64"));
    }

    [Theory]
    [InlineData(@"""C:\Program Files\Vendor\App\app.exe"" --minimized", @"C:\Program Files\Vendor\App\app.exe")]
    [InlineData(null, null)]
    public void Plain_command_line_has_no_threat(string? commandLine, string? path)
    {
        var info = CliHeuristicAnalyzer.Analyze(commandLine, path);

        Assert.False(info.HasThreat);
        Assert.Empty(info.Indicators);
    }
}
