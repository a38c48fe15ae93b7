/*
 * Exercises connectivity detection, the configuration and operations controls, and retrieval
 * errors against a CA that TestPki serves. The checks cover control IDs, statuses, evidence text
 * and the files written under Audit-Results. Each test creates its own WorkingDirectory and
 * TestPki with using, so they are disposed when the test ends.
 */
using PKI_Auditor.Models;
using PKI_Auditor.Services;
using Xunit;

namespace PKI_Auditor.Tests;

public class CAServerTests
{
    /// <summary>
    /// The CA is already marked reachable over PowerShell, the same state the connectivity test
    /// expects for the served host.
    /// </summary>
    private static CertificateAuthority ServedCA() =>
        new() { Name = TestPki.CAName, DNSName = TestPki.DnsName, ComputerName = TestPki.Computer, IsReachable = true, ConnectivityMethod = "PowerShell" };

    [Fact]
    public async Task ConnectivityTestsReachTheServedHostByPowerShellOnly()
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory);
        var served = new CertificateAuthority { Name = TestPki.CAName, ComputerName = TestPki.Computer };
        var unknown = new CertificateAuthority { Name = TestPki.UnreachableCAName, ComputerName = "nohost" };

        // One CA is served and the other uses an unknown host, so both outcomes come from a single
        // call.
        var results = await TestPki.CreateAuditService().RunConnectivityTests(new List<CertificateAuthority> { served, unknown });

        // The served CA must produce exactly these two results in this order: PKI-TEST-001 fails
        // and PKI-TEST-002 succeeds. This matches ConnectivityService trying WMI before
        // PowerShell.
        Assert.Equal(new[] { ("PKI-TEST-001", ControlStatus.Failure), ("PKI-TEST-002", ControlStatus.Success) },
            results.Where(r => r.CertificateAuthority == TestPki.CAName).Select(r => (r.ControlId, r.Status)));
        Assert.Equal((true, "PowerShell"), (served.IsReachable, served.ConnectivityMethod));
        Assert.All(results.Where(r => r.CertificateAuthority == TestPki.UnreachableCAName), r => Assert.Equal(ControlStatus.Failure, r.Status));
        // When both probes fail, ConnectivityService sets the method to "None", and IsReachable
        // follows from that.
        Assert.Equal((false, "None"), (unknown.IsReachable, unknown.ConnectivityMethod));
    }

    [Fact]
    public async Task ConfigurationAuditsRetrieveTheConfigurationAndCheckTheServedUrls()
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory);

        var results = await TestPki.CreateAuditService().RunConfigurationAudits(new List<CertificateAuthority> { ServedCA() });

        // Assert.Equal compares the sequences in order. The "00{n}" pattern only works for single
        // digits, while {n:000} pads to three digits, so 10 gives "CA-OPS-010".
        var expectedIds = Enumerable.Range(1, 6).Select(n => $"CA-CONFIG-00{n}").Concat(Enumerable.Range(1, 10).Select(n => $"CA-OPS-{n:000}"));
        Assert.Equal(expectedIds, results.Select(r => r.ControlId));
        Assert.All(results, r => Assert.True(r.Status == ControlStatus.Success, $"{r.ControlId}: {r.Status} {r.Evidence}"));
        // Take(6) selects the six CA-CONFIG IDs, each of which must leave a text evidence file
        // named "<ID>-<CA name>.txt".
        foreach (var id in expectedIds.Take(6))
        {
            Assert.True(File.Exists(Path.Combine(directory.AuditResults, $"{id}-{TestPki.CAName}.txt")), id);
        }
        // The template JSON saved by CA-CONFIG-006 must include the WebServer template that the
        // served CA publishes.
        Assert.Contains("WebServer", File.ReadAllText(Path.Combine(directory.AuditResults, $"CA-CONFIG-006-{TestPki.CAName}.json")));
        // The AIA URL's placeholders and the CDP URI written on its own line resolve to the served files.
        Assert.Contains($"URL: {pki.BaseUrl}/CertEnroll/{TestPki.DnsName}_{TestPki.CAName}.crt\n  Status: REACHABLE", results.Single(r => r.ControlId == "CA-OPS-005").Evidence.ReplaceLineEndings("\n"));
        Assert.Contains("HTTP CDP/CRL URLs with qualifying flags: 2", results.Single(r => r.ControlId == "CA-OPS-006").Evidence);
        Assert.Contains($"URL: {pki.BaseUrl}/CertEnroll/{TestPki.CAName}.crl\n  Status: REACHABLE", results.Single(r => r.ControlId == "CA-OPS-006").Evidence.ReplaceLineEndings("\n"));
        // The certificate and CRL saved by CA-OPS-007 and CA-OPS-008 must match the served bytes
        // exactly.
        Assert.Equal(pki.Certificate.RawData, File.ReadAllBytes(Path.Combine(directory.AuditResults, $"CA-OPS-007-{TestPki.CAName}.cer")));
        Assert.Equal(pki.Crl, File.ReadAllBytes(Path.Combine(directory.AuditResults, $"CA-OPS-008-{TestPki.CAName}-2.crl")));
    }

    /// <summary>
    /// Each row supplies the AuditFilter registry line, the security output, the expected
    /// CA-OPS-009 and CA-OPS-010 statuses, and text that CA-OPS-010 evidence must contain. For
    /// example, 3f is 63 and ff is 255.
    /// </summary>
    public static TheoryData<string, string, ControlStatus, ControlStatus, string> AuditFilterAndPermissionCases => new()
    {
        // Bits missing from the filter, and an account outside the allowed list holding Certificate Manager.
        { "  AuditFilter REG_DWORD = 3f (63)", TestPki.AllowedAccounts + "\n    Allow\tCertificate Manager\tTEST\\PKI Operators",
            ControlStatus.Failure, ControlStatus.Failure, "TEST\\PKI Operators" },
        // Every expected bit and more; other accounts without management rights; names in another case.
        { "  AuditFilter REG_DWORD = ff (255)", "    Allow\tCA Administrator\tTEST\\domain admins\n    Allow\tRead, Enroll\tTEST\\PKI Operators",
            ControlStatus.Success, ControlStatus.Success, "Overall: COMPLIANT" },
        // No AuditFilter value and no Allow line in the output.
        { "  (value not set)", "    (no entries)", ControlStatus.Error, ControlStatus.Error, "No Allow entries" },
    };

    [Theory]
    [MemberData(nameof(AuditFilterAndPermissionCases))]
    public async Task AuditFilterAndPermissionsAreJudgedOnTheCAsAnswer(string auditFilter, string security,
        ControlStatus expectedFilter, ControlStatus expectedPermissions, string permissionEvidence)
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory, auditFilter, security);

        // Only the CA's answers change between rows, so any difference in the two statuses comes
        // from those inputs.
        var results = await TestPki.CreateAuditService().RunConfigurationAudits(new List<CertificateAuthority> { ServedCA() });

        var filter = results.Single(r => r.ControlId == "CA-OPS-009");
        var permissions = results.Single(r => r.ControlId == "CA-OPS-010");
        Assert.Equal((expectedFilter, expectedPermissions), (filter.Status, permissions.Status));
        Assert.Contains(permissionEvidence, permissions.Evidence);
    }

    /// <summary>
    /// Covers two ways of being unreachable: an unknown host over PowerShell, where Invoke-Command
    /// exits non-zero, and the served host with "None", where RunRemoteCommand throws before
    /// running anything.
    /// </summary>
    [Theory]
    [InlineData("nohost", "PowerShell")]
    [InlineData(TestPki.Computer, "None")]
    public async Task RetrievalFromAHostThatCannotBeReachedIsAnError(string computer, string method)
    {
        using var directory = new WorkingDirectory();
        using var pki = new TestPki(directory);

        // Calls CertUtilService directly, without AuditService, so the Error comes from
        // RunRetrievalControl's catch and its evidence names the computer.
        var result = await new CertUtilService().GetCARegistryConfiguration(TestPki.CAName, computer, method);

        Assert.Equal(("CA-CONFIG-001", ControlStatus.Error), (result.ControlId, result.Status));
        Assert.Contains(computer, result.Evidence);
    }
}
