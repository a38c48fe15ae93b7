/*
 * Tests the five CA-TEMPLATE controls on template data alone: each test writes a
 * CA-CONFIG-006-{CA}.json array into Audit-Results and calls RunTemplateAudits for one fixed CA,
 * with null for every service of AuditService. Template builds one template that is compliant by
 * default, so each argument breaks one rule. The parameters helper writes CSP lists and a
 * WebServer exclusion into the working directory's parameters.json before the run.
 */
using PKI_Auditor.Models;
using PKI_Auditor.Services;
using Xunit;

namespace PKI_Auditor.Tests;

public class TemplateAuditTests
{
    /// <summary>
    /// Shared by every test; its Name is part of the JSON file name the audit reads.
    /// </summary>
    private static readonly CertificateAuthority IssuingCA = new() { Name = "Corp-Issuing-CA", ComputerName = "ca01", IsReachable = true, ConnectivityMethod = "PowerShell" };

    // One template of the CA-CONFIG-006 JSON, compliant unless an argument says otherwise.
    private static string Template(string name, int flags = 0, int keySize = 2048, int schema = 2,
        string csp = "1,Microsoft Software Key Storage Provider", int nameFlag = 0) =>
        $$"""
        {"TemplateName": "{{name}}", "Attributes": {
          "flags": {"Value": "0x{{flags:x}} ({{flags}})"},
          "msPKI-Minimal-Key-Size": {"Value": "0x{{keySize:x}} ({{keySize}})"},
          "msPKI-Template-Schema-Version": {"Value": "0x{{schema:x}} ({{schema}})"},
          "pKIDefaultCSPs": {"Value": "{{csp}}"},
          "msPKI-Certificate-Name-Flag": {"Value": "0x{{nameFlag:x}} ({{nameFlag}})"} } }
        """;

    private static async Task<Dictionary<string, ControlStatus>> RunTemplateAudits(WorkingDirectory directory, params string[] templates)
    {
        // The file must exist before RunTemplateAudits runs; the templates are joined into one
        // JSON array.
        directory.WriteAuditResult($"CA-CONFIG-006-{IssuingCA.Name}.json", $"[{string.Join(",", templates)}]");
        var auditService = new AuditService(null!, null!, null!, null!, null!);
        var results = await auditService.RunTemplateAudits(new List<CertificateAuthority> { IssuingCA });
        // Results are mapped from control id to status, so the assertions can look up each control
        // by id.
        return results.ToDictionary(r => r.ControlId, r => r.Status);
    }

    private static WorkingDirectory DirectoryWithExclusionsAndApprovedCSPs()
    {
        var directory = new WorkingDirectory();
        // The rule-breaking cases expect the Base provider, which holds the prohibited text, and
        // the Enhanced provider, which holds neither text, to fail CA-TEMPLATE-004, while the Key
        // Storage provider passes.
        directory.SetParameter("CA-TEMPLATE-004", """{"ProhibitedCSPs": ["Base Cryptographic Provider"], "ApprovedCSPs": ["Key Storage Provider"]}""");
        // Without this exclusion, nameFlag 1 fails CA-TEMPLATE-005, as the defaults test shows.
        directory.SetParameter("CA-TEMPLATE-005", """{"Enabled": true, "ExclusionList": ["WebServer"]}""");
        return directory;
    }

    [Fact]
    public async Task CompliantTemplatesPassEveryTemplateControl()
    {
        using var directory = DirectoryWithExclusionsAndApprovedCSPs();

        // WebServer carries nameFlag 1 and is expected to pass only because it is on the exclusion
        // list.
        var statuses = await RunTemplateAudits(directory, Template("WebServer", nameFlag: 1), Template("User"));

        Assert.Equal(new[] { "CA-TEMPLATE-001", "CA-TEMPLATE-002", "CA-TEMPLATE-003", "CA-TEMPLATE-004", "CA-TEMPLATE-005" }, statuses.Keys);
        Assert.All(statuses.Values, status => Assert.Equal(ControlStatus.Success, status));
        Assert.True(File.Exists(Path.Combine(directory.AuditResults, $"CA-TEMPLATE-005-{IssuingCA.Name}.txt")));
    }

    /// <summary>
    /// Each row pairs a control with a template that breaks only that rule; CA-TEMPLATE-004 appears
    /// twice, once for a prohibited CSP and once for a CSP that is not approved.
    /// </summary>
    public static TheoryData<string, string> RuleBreakingTemplates => new()
    {
        { "CA-TEMPLATE-001", Template("SubCA", flags: 128) },
        { "CA-TEMPLATE-002", Template("Legacy", keySize: 1024) },
        { "CA-TEMPLATE-003", Template("Legacy", schema: 1) },
        { "CA-TEMPLATE-004", Template("Legacy", csp: "1,Microsoft Base Cryptographic Provider v1.0") },
        { "CA-TEMPLATE-004", Template("Legacy", csp: "1,Microsoft Enhanced Cryptographic Provider v1.0") },
        { "CA-TEMPLATE-005", Template("User", nameFlag: 3) },
    };

    [Theory]
    [MemberData(nameof(RuleBreakingTemplates))]
    public async Task TemplateBreakingOneRuleFailsThatControlOnly(string failingControl, string template)
    {
        using var directory = DirectoryWithExclusionsAndApprovedCSPs();

        var statuses = await RunTemplateAudits(directory, Template("WebServer", nameFlag: 1), template);

        // Every control except the named one must still be Success.
        Assert.All(statuses, s => Assert.Equal(s.Key == failingControl ? ControlStatus.Failure : ControlStatus.Success, s.Value));
    }

    [Fact]
    public async Task WithoutParametersTheDefaultsApply()
    {
        // No parameters.json is copied, so the audit runs on its defaults.
        using var directory = new WorkingDirectory(withParameters: false);

        var statuses = await RunTemplateAudits(directory, Template("User", schema: 1, nameFlag: 1));

        // With no exclusion list, nameFlag 1 fails CA-TEMPLATE-005; schema 1 fails
        // CA-TEMPLATE-003; the Key Storage provider still passes CA-TEMPLATE-004.
        Assert.Equal(ControlStatus.Failure, statuses["CA-TEMPLATE-003"]);
        Assert.Equal(ControlStatus.Failure, statuses["CA-TEMPLATE-005"]);
        Assert.Equal(ControlStatus.Success, statuses["CA-TEMPLATE-004"]);
    }

    [Fact]
    public async Task MissingTemplateJsonIsAnError()
    {
        using var directory = new WorkingDirectory();
        var auditService = new AuditService(null!, null!, null!, null!, null!);

        // No JSON file is written, so each of the five controls is expected to report Error rather
        // than be skipped.
        var results = await auditService.RunTemplateAudits(new List<CertificateAuthority> { IssuingCA });

        Assert.Equal(5, results.Count);
        Assert.All(results, r => Assert.Equal(ControlStatus.Error, r.Status));
    }
}
