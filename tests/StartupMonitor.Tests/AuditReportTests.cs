using System.Text;
using System.Text.Json;
using StartupMonitor.Shared.Audit;
using StartupMonitor.Shared.Audit.Models;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public class AuditReportTests
{
    private static AuditReport BuildReport()
    {
        var entries = new List<StartupEntry>
        {
            new()
            {
                // '=' at the start of Name tests formula defusing, and the comma in Publisher
                // forces CSV quoting. Only e1 carries a CLI threat.
                Id = "e1", Name = "=HYPERLINK(\"http://x\")", Publisher = "Evil, Inc.",
                FilePath = @"C:\Users\Public\run.exe", Status = EntryStatus.Enabled,
                Location = EntryLocation.Registry_Run, AiRating = 8, KasperskyZone = "Red",
                ThreatInfo = new CliThreatInfo
                {
                    HasThreat = true, ThreatLevel = CliThreatLevel.High, BadgeText = "Base64 скрипт",
                    Indicators = { "a", "b" }
                }
            },
            new()
            {
                Id = "e2", Name = "<script>Обновление</script>", Publisher = "Контора",
                FilePath = @"C:\Program Files\App\app.exe", Status = EntryStatus.Disabled,
                Location = EntryLocation.Service, AiRating = 6
            }
        };
        // 1,572,864 bytes is 1.5 × 1,048,576, which gives the "1.5" column in the process row.
        var processes = new List<ProcessInfo>
        {
            new() { ProcessId = 42, ProcessName = "run.exe", WorkingSetBytes = 1_572_864, StartupEntryId = "e1", StartupLocation = EntryLocation.Registry_Run }
        };
        return AuditReport.Create(entries, processes, appVersion: "9.9.9");
    }

    [Fact]
    public void Csv_export_has_bom_sections_and_escapes_formula_injection()
    {
        var bytes = AuditReportGenerator.ExportBytes(BuildReport(), ".csv");

        // The export starts with the UTF-8 BOM, so decoding skips those 3 bytes.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3).ToArray());
        var csv = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        // Splitting on '\n' and trimming '\r' passes with either line ending.
        var lines = csv.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        // Averages (8 + 6) / 2 = 7.0. CLI_Threats=1 comes from e1 alone.
        Assert.Contains("# Summary: TotalEntries=2; Enabled=1; Disabled=1; Blocked=0; CLI_Threats=1; CIRCL_Alerts=1; AvgAiRating=7.0/10; ActiveProcesses=1", lines);
        var row = lines.Single(l => l.Contains("run.exe") && l.Contains("Evil"));
        // A leading '=' is quoted and defused with an apostrophe; inner quotes are doubled.
        Assert.StartsWith($"\"'=HYPERLINK(\"\"http://x\"\")\",\"Evil, Inc.\",Enabled,{EntryLocation.Registry_Run},", row);
        // Indicators are joined with "; " into one quoted field.
        Assert.Contains(",True,High,Base64 скрипт,\"a; b\",", row);

        Assert.Contains("--- ACTIVE PROCESSES ---", lines);
        Assert.StartsWith($"42,0,run.exe,,0.0,1.5,0.0,0.0,True,{EntryLocation.Registry_Run},", lines.Single(l => l.StartsWith("42,")));
    }

    [Fact]
    public void Html_export_encodes_entry_text()
    {
        // Here the format is a name in capitals; the CSV test passes an extension.
        var html = AuditReportGenerator.Export(BuildReport(), "HTML");

        Assert.StartsWith("<!DOCTYPE html>", html.TrimStart());
        Assert.Contains("&lt;script&gt;Обновление&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>Обновление", html);
        Assert.Contains("Evil, Inc.", html);
    }

    [Fact]
    public void Json_export_round_trips_report_and_keeps_cyrillic_readable()
    {
        var json = AuditReportGenerator.GenerateJson(BuildReport());

        Assert.Contains("Контора", json);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal(2, root.GetProperty("Summary").GetProperty("TotalStartupEntries").GetInt32());
        Assert.Equal("e2", root.GetProperty("StartupEntries")[1].GetProperty("Id").GetString());
        // Status is written as its number, not its name.
        Assert.Equal((int)EntryStatus.Disabled, root.GetProperty("StartupEntries")[1].GetProperty("Status").GetInt32());
        Assert.Equal(42, root.GetProperty("ActiveProcesses")[0].GetProperty("ProcessId").GetInt32());
    }

    [Fact]
    public void Unsupported_format_throws()
    {
        // A file name is not an extension: it falls to the same refusal as any unknown format.
        Assert.Throws<NotSupportedException>(() => AuditReportGenerator.ExportBytes(BuildReport(), "report.csv"));
    }
}
