/*
 * Runs the whole audit on TestPki, a domain with two CAs of which only cahost answers, and checks
 * both the report in memory and the files and console output of Program.Main. The first test
 * counts results per CA and per control family, the second reads the JSON, CSV, per-control and
 * summary files in Audit-Results, and the third calls ReportService directly to check CSV quoting.
 * WorkingDirectory is created before TestPki, because TestPki writes into it and sets its
 * variables through it.
 */
using System.Text.Json;
using PKI_Auditor.Models;
using PKI_Auditor.Services;
using Xunit;

namespace PKI_Auditor.Tests;

public class FullAuditTests
{
    [Fact]
    public async Task FullAuditRunsEveryStepOnTheReachableCAOnly()
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory);

        // Builds the real services, wired as Program wires them.
        var report = await TestPki.CreateAuditService().RunFullAudit();

        // The privilege result comes first and belongs to no CA, so the grouping below skips it.
        Assert.Equal(("PKI-PRIV-001", ControlStatus.Success), (report.ControlResults[0].ControlId, report.ControlResults[0].Status));
        Assert.Equal(new[] { TestPki.CAName, TestPki.UnreachableCAName }, report.CertificateAuthorities.Select(ca => ca.Name));
        // The family is the ControlId up to its last hyphen: "CA-OPS-010" gives "CA-OPS"; results
        // are grouped by CA, then counted per family.
        var families = report.ControlResults.Skip(1)
            .GroupBy(r => r.CertificateAuthority)
            .ToDictionary(g => g.Key, g => g.GroupBy(r => r.ControlId[..r.ControlId.LastIndexOf('-')]).ToDictionary(f => f.Key, f => f.Count()));
        Assert.Equal(new Dictionary<string, int> { ["PKI-TEST"] = 2, ["CA-CONFIG"] = 6, ["CA-OPS"] = 10, ["CA-TEMPLATE"] = 5, ["CA-CRYPTO"] = 4 },
            families[TestPki.CAName]);
        // The unreachable CA gets only its two PKI-TEST results.
        Assert.Equal(new Dictionary<string, int> { ["PKI-TEST"] = 2 }, families[TestPki.UnreachableCAName]);
        Assert.DoesNotContain(report.ControlResults, r => r.ControlId == "AUDIT-ERROR");
    }

    [Fact]
    public async Task TheStartWritesTheReportsAndPrintsTheSummary()
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory);
        var console = new StringWriter();
        // Console output is captured and restored in finally, so that a throw from Main does not
        // leave later tests writing into this StringWriter.
        var previousOut = Console.Out;
        Console.SetOut(console);
        try
        {
            await Program.Main();
        }
        finally
        {
            Console.SetOut(previousOut);
        }

        // JSON: camelCase names, the raw results only.
        using var json = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(directory.AuditResults, "PKI-Audit-Report-*.json").Single()));
        var results = json.RootElement.GetProperty("controlResults").EnumerateArray().ToList();
        // 30 = 1 privilege result + 27 for the reachable CA (2 + 6 + 10 + 5 + 4) + 2 for the
        // unreachable one.
        Assert.Equal(30, results.Count);
        Assert.False(json.RootElement.TryGetProperty("totalControls", out _));
        Assert.False(json.RootElement.TryGetProperty("successRate", out _));
        Assert.Equal("PKI-PRIV-001", results[0].GetProperty("controlId").GetString());
        Assert.False(results[0].TryGetProperty("isCritical", out _));

        // CSV: a header and one line per result, evidence with commas quoted and its line breaks gone.
        var csv = File.ReadAllLines(Directory.GetFiles(directory.AuditResults, "PKI-Audit-Report-*.csv").Single());
        Assert.Equal(results.Count + 1, csv.Length);
        // The CA-OPS-010 evidence holds commas, so it is expected in quotes, with its line breaks
        // turned into spaces.
        var permissionLine = csv.Single(line => line.StartsWith("CA-OPS-010,"));
        Assert.Contains($",\"CA Permission Analysis for {TestPki.CAName}: ", permissionLine);
        Assert.Contains("Allowed Accounts: Administrators, Domain Admins, Enterprise Admins (from parameters.json) ", permissionLine);

        // Per-control files: PKI-TEST results are filed for both CAs; the privilege result is not.
        Assert.True(File.Exists(Path.Combine(directory.AuditResults, $"PKI-TEST-002-{TestPki.UnreachableCAName}.txt")));
        Assert.True(File.Exists(Path.Combine(directory.AuditResults, $"PKI-TEST-001-{TestPki.CAName}.txt")));
        Assert.False(File.Exists(Path.Combine(directory.AuditResults, "PKI-PRIV-001-GLOBAL.txt")));
        // Exactly two per-control files exist for the unreachable CA, both of them PKI-TEST.
        Assert.Equal(2, Directory.GetFiles(directory.AuditResults, $"*-{TestPki.UnreachableCAName}.txt").Length);

        // Summary: counts from the results, and every critical result that did not pass.
        var summary = File.ReadAllText(Directory.GetFiles(directory.AuditResults, "PKI-Audit-Report-*-Summary.txt").Single());
        // Status is serialized as a number, so it is compared with the enum's integer value.
        int Count(ControlStatus status) => results.Count(r => r.GetProperty("status").GetInt32() == (int)status);
        // ReplaceLineEndings lets the \n in the expected text match the file on any platform.
        Assert.Contains($"Total Controls: {results.Count}\n", summary.ReplaceLineEndings("\n"));
        Assert.Contains($"Passed: {Count(ControlStatus.Success)}\nFailed: {Count(ControlStatus.Failure)}\nErrors: {Count(ControlStatus.Error)}\n",
            summary.ReplaceLineEndings("\n"));
        var findings = summary[summary.IndexOf("=== CRITICAL FINDINGS ===")..];
        // Splitting counts the occurrences (pieces minus one): three critical PKI-TEST findings,
        // two of them for the unreachable CA.
        Assert.Equal(3, findings.Split("PKI-TEST-00").Length - 1);
        Assert.Equal(2, findings.Split($"CA: {TestPki.UnreachableCAName}").Length - 1);

        Assert.Contains("=== PKI TRUST AUDITOR SUMMARY REPORT ===", console.ToString());
        // The console is expected to name the unreachable CA together with its computer name.
        Assert.Contains($"{TestPki.UnreachableCAName} (nohost)", console.ToString());
    }

    [Fact]
    public async Task CsvQuotesNamesThatHoldACommaOrAQuote()
    {
        using var directory = new WorkingDirectory();
        var report = new AuditReport { ControlResults = { new AuditControlResult
        {
            ControlId = "CA-OPS-001", ControlName = "CertSvc Service Status, CA01", Severity = Severity.Medium, Status = ControlStatus.Success,
            CertificateAuthority = "Corp \"East\" CA", Evidence = "Running"
        } } };
        var file = Path.Combine(directory.Path, "report.csv");

        await new ReportService().SaveReportAsCsv(report, file);

        // Line [1] skips the header; the name with a comma is quoted, and the inner quotes are
        // doubled, so Corp "East" CA becomes "Corp ""East"" CA".
        Assert.StartsWith("CA-OPS-001,\"CertSvc Service Status, CA01\",Medium,Success,\"Corp \"\"East\"\" CA\",", File.ReadAllLines(file)[1]);
    }
}
