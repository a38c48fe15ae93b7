/*
 * Runs a certificate-authority audit and collects the checks as AuditControlResult entries in one
 * AuditReport. RunFullAudit drives a fixed order: privilege validation, CA discovery, connectivity
 * tests per CA, then configuration, template and cryptographic audits on only the CAs marked
 * reachable. Per CA, configuration controls pull data through the certutil service and save each
 * result as evidence, and the template controls later reopen the CA-CONFIG-006 evidence file by
 * control id, so they depend on that evidence already being on disk. Thresholds and switches for
 * single controls come from parameters.json in the current directory, with built-in defaults when
 * they cannot be read. The template, audit-filter and permission controls catch their own
 * exceptions and return an Error result, while an exception that escapes to RunFullAudit ends the
 * run with an AUDIT-ERROR entry.
 */
using PKI_Auditor.Models;

namespace PKI_Auditor.Services;

public partial class AuditService : IAuditService
{
    /// <summary>
    /// _privilegeService and _caService are each called once at the start of RunFullAudit;
    /// _certUtilService is called many times per reachable CA, always given the CA's name or
    /// computer name together with its ConnectivityMethod.
    /// </summary>
    private readonly ICertificateAuthorityService _caService;
    private readonly IConnectivityService _connectivityService;
    private readonly ICertUtilService _certUtilService;
    private readonly IPrivilegeService _privilegeService;
    private readonly IDomainService _domainService;

    /// <summary>
    /// Only stores the five dependencies; no audit work happens until RunFullAudit or one of the
    /// public Run methods is called.
    /// </summary>
    public AuditService(
        ICertificateAuthorityService caService,
        IConnectivityService connectivityService,
        ICertUtilService certUtilService,
        IPrivilegeService privilegeService,
        IDomainService domainService)
    {
        _caService = caService;
        _connectivityService = connectivityService;
        _certUtilService = certUtilService;
        _privilegeService = privilegeService;
        _domainService = domainService;
    }

    /// <summary>
    /// Returns a report even when a step throws: the catch appends an AUDIT-ERROR control and keeps
    /// every result already added, so a failure during, say, the template phase still leaves the
    /// privilege, connectivity and configuration results in the report.
    /// </summary>
    public async Task<AuditReport> RunFullAudit()
    {
        var report = new AuditReport();

        try
        {
            // 1. Validate privileges
            Console.WriteLine("Validating user privileges...");
            // The privilege result is recorded but its status is not checked; the later steps run
            // whatever it says.
            var privilegeResult = _privilegeService.ValidateUserPrivileges();
            report.ControlResults.Add(privilegeResult);

            // 2. Discover CAs
            Console.WriteLine("Discovering Certificate Authorities...");
            var certificateAuthorities = _caService.DiscoverCertificateAuthorities();
            // The report holds the same list object that is passed to the later steps, so it lists
            // every discovered CA, reachable or not.
            report.CertificateAuthorities = certificateAuthorities;
            Console.WriteLine($"Discovered {certificateAuthorities.Count} Certificate Authorities");

            // 3. Run connectivity tests
            Console.WriteLine("Running connectivity tests...");
            // Connectivity must run before the reachability filter below, because that filter
            // reads each CA's IsReachable after these tests; per CA this yields one or two
            // results.
            var connectivityResults = await RunConnectivityTests(certificateAuthorities);
            report.ControlResults.AddRange(connectivityResults);

            // 4. Run configuration audits (only on reachable CAs)
            var reachableCAs = certificateAuthorities.Where(ca => ca.IsReachable).ToList();
            // With zero reachable CAs, including the case of zero discovered CAs, the three per-CA
            // phases are skipped and the report then holds only the privilege and connectivity
            // results.
            if (reachableCAs.Any())
            {
                Console.WriteLine($"Running configuration audits on {reachableCAs.Count} reachable CAs...");
                // Configuration audits must precede template audits: they save each control's
                // evidence, and the template controls read back the CA-CONFIG-006 evidence file
                // and return Error when it is missing.
                var configurationResults = await RunConfigurationAudits(reachableCAs);
                report.ControlResults.AddRange(configurationResults);

                // 5. Run template audits (only on reachable CAs)
                Console.WriteLine($"Running template audits on {reachableCAs.Count} reachable CAs...");
                // Each phase walks all reachable CAs before the next phase starts, so
                // ControlResults is grouped by phase first and by CA second.
                var templateResults = await RunTemplateAudits(reachableCAs);
                report.ControlResults.AddRange(templateResults);

                // 6. Run cryptographic audits (only on reachable CAs)
                Console.WriteLine($"Running cryptographic audits on {reachableCAs.Count} reachable CAs...");
                // Cryptographic audits get the same reachable list, and their results are appended
                // after every template result.
                var cryptographicResults = await RunCryptographicAudits(reachableCAs);
                report.ControlResults.AddRange(cryptographicResults);
            }
            else
            {
                Console.WriteLine("No reachable CAs found. Skipping configuration, template, and cryptographic audits.");
            }

        }
        catch (Exception ex)
        {
            // Steps after the failing one never run; this single entry carries only the exception
            // message, not a stack trace.
            report.ControlResults.Add(new AuditControlResult
            {
                ControlId = "AUDIT-ERROR",
                ControlName = "Audit Execution Error",
                Severity = Severity.Critical,
                Status = ControlStatus.Error,
                ExpectedResult = "Successful completion of full audit",
                Evidence = $"Audit failed with exception: {ex.Message}",
                Recommendation = "Check AD connectivity and permissions. Verify the tool is running with appropriate privileges.",
                ExecutionTime = DateTime.Now
            });
        }

        return report;
    }

    /// <summary>
    /// For each CA in list order the WMI test runs first; only a status of exactly Failure triggers
    /// the PowerShell test, so an Error or any other WMI status adds no PowerShell result. Example:
    /// three CAs where only the second fails WMI give four results.
    /// </summary>
    public async Task<List<AuditControlResult>> RunConnectivityTests(List<CertificateAuthority> certificateAuthorities)
    {
        var results = new List<AuditControlResult>();

        foreach (var ca in certificateAuthorities)
        {
            // Test WMI connectivity
            var wmiResult = await RunWmiConnectivityTest(ca);
            results.Add(wmiResult);

            // If WMI fails, test PowerShell connectivity
            if (wmiResult.Status == ControlStatus.Failure)
            {
                var psResult = await RunPowerShellConnectivityTest(ca);
                results.Add(psResult);
            }
        }

        return results;
    }

    /// <summary>
    /// Per CA, configuration controls run before operational controls, so any evidence saved by the
    /// configuration controls for that CA exists when its operational controls run. RunFullAudit
    /// passes only reachable CAs, so the SKIPPED branch is reached only when this method is given
    /// an unfiltered list.
    /// </summary>
    public async Task<List<AuditControlResult>> RunConfigurationAudits(List<CertificateAuthority> certificateAuthorities)
    {
        var results = new List<AuditControlResult>();

        foreach (var ca in certificateAuthorities)
        {
            if (!ca.IsReachable)
            {
                // Several skipped CAs share the ControlId SKIPPED and differ only by the CA name
                // in Evidence and CertificateAuthority.
                results.Add(new AuditControlResult
                {
                    ControlId = "SKIPPED",
                    ControlName = "Configuration Audits Skipped",
                    Severity = Severity.Low,
                    Status = ControlStatus.NotRun,
                    ExpectedResult = "Configuration audits executed",
                    Evidence = $"CA {ca.Name} is not reachable",
                    Recommendation = "Resolve connectivity issues before running configuration audits",
                    CertificateAuthority = ca.Name,
                    ExecutionTime = DateTime.Now
                });
                continue;
            }

            // CONFIG CONTROLS - Run first
            var configControls = await RunConfigurationControls(ca);
            // Results are appended per CA, so for two CAs the list reads config A, operational A,
            // config B, operational B.
            results.AddRange(configControls);

            // OPERATIONAL CONTROLS - Run after config controls
            var operationalControls = await RunOperationalControls(ca);
            results.AddRange(operationalControls);
        }

        return results;
    }

    /// <summary>
    /// Runs six certutil-service queries one after another, awaiting each, and saves every result
    /// as evidence right after adding it. There is no try/catch here, so an exception from any
    /// query skips the remaining queries for this CA and rises to RunFullAudit's catch.
    /// </summary>
    private async Task<List<AuditControlResult>> RunConfigurationControls(CertificateAuthority ca)
    {
        var results = new List<AuditControlResult>();

        // Registry configuration audit
        var registryResult = await _certUtilService.GetCARegistryConfiguration(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(registryResult);
        // Saving right away means this result's evidence exists even if a later query in this
        // method throws.
        SaveControlEvidence(registryResult);

        // Templates retrieval
        var templatesResult = await _certUtilService.GetCATemplates(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(templatesResult);
        SaveControlEvidence(templatesResult);

        // AIA retrieval
        var aiaResult = await _certUtilService.GetCAAuthorityInformationAccess(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(aiaResult);
        SaveControlEvidence(aiaResult);

        // CDP retrieval
        var cdpResult = await _certUtilService.GetCACRLDistributionPoint(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(cdpResult);
        SaveControlEvidence(cdpResult);

        // Policy INF retrieval
        var policyResult = await _certUtilService.GetCAPolicyInf(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(policyResult);
        SaveControlEvidence(policyResult);

        // PowerShell script execution
        var powershellResult = await _certUtilService.ExecutePowerShellScript(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(powershellResult);
        SaveControlEvidence(powershellResult);

        return results;
    }

    /// <summary>
    /// Nine operational checks in fixed order. Only the CertSvc service result is saved here;
    /// RunAuditFilterValidationAudit and RunCAPermissionValidationAudit below save their own
    /// evidence on every return path.
    /// </summary>
    private async Task<List<AuditControlResult>> RunOperationalControls(CertificateAuthority ca)
    {
        var results = new List<AuditControlResult>();

        // CertSvc Service Status
        var serviceResult = await _certUtilService.GetCertSvcServiceStatus(ca.Name, ca.ComputerName, ca.ConnectivityMethod);
        results.Add(serviceResult);
        SaveControlEvidence(serviceResult);

        // Certificate expiration audit
        var expirationResult = await RunCertificateExpirationAudit(ca);
        // The remaining eight audits take only the CA and are awaited one at a time, so their
        // results appear in this order for each CA.
        results.Add(expirationResult);

        // AIA parameter validation audit
        var aiaValidationResult = await RunAIAValidationAudit(ca);
        results.Add(aiaValidationResult);

        // CDP parameter validation audit
        var cdpValidationResult = await RunCDPValidationAudit(ca);
        results.Add(cdpValidationResult);

        // AIA endpoint reachability validation audit
        var aiaReachabilityResult = await RunAIAReachabilityAudit(ca);
        results.Add(aiaReachabilityResult);

        // CDP endpoint reachability validation audit
        var cdpReachabilityResult = await RunCDPReachabilityAudit(ca);
        results.Add(cdpReachabilityResult);

        // AIA certificate expiration audit
        var aiaExpirationResult = await RunAIACertificateExpirationAudit(ca);
        results.Add(aiaExpirationResult);

        // CRL download validation audit
        var crlDownloadResult = await RunCRLDownloadValidationAudit(ca);
        results.Add(crlDownloadResult);

        // CA Audit Filter Validation audit
        var auditFilterResult = await RunAuditFilterValidationAudit(ca);
        results.Add(auditFilterResult);

        // CA Permission Validation audit
        var permissionResult = await RunCAPermissionValidationAudit(ca);
        results.Add(permissionResult);

        return results;
    }

    /// <summary>
    /// Same skip rule as RunConfigurationAudits. RunFullAudit calls this only after the
    /// configuration pass over all reachable CAs, which the template controls below need because
    /// they open the CA-CONFIG-006 evidence file.
    /// </summary>
    public async Task<List<AuditControlResult>> RunTemplateAudits(List<CertificateAuthority> certificateAuthorities)
    {
        var results = new List<AuditControlResult>();

        foreach (var ca in certificateAuthorities)
        {
            if (!ca.IsReachable)
            {
                results.Add(new AuditControlResult
                {
                    ControlId = "SKIPPED",
                    ControlName = "Template Audits Skipped",
                    Severity = Severity.Low,
                    Status = ControlStatus.NotRun,
                    ExpectedResult = "Template audits executed",
                    Evidence = $"CA {ca.Name} is not reachable",
                    Recommendation = "Resolve connectivity issues before running template audits",
                    CertificateAuthority = ca.Name,
                    ExecutionTime = DateTime.Now
                });
                continue;
            }

            // TEMPLATE CONTROLS - Run after operational controls
            var templateControls = await RunTemplateControls(ca);
            results.AddRange(templateControls);
        }

        return results;
    }

    /// <summary>
    /// Five template checks in fixed order; the three with bodies below each read the CA-CONFIG-006
    /// evidence on their own and each re-reads parameters.json for its own setting.
    /// </summary>
    private async Task<List<AuditControlResult>> RunTemplateControls(CertificateAuthority ca)
    {
        var results = new List<AuditControlResult>();

        // CA-TEMPLATE-001: CA Template Restriction Validation audit
        var templateValidationResult = await RunTemplateValidationAudit(ca);
        results.Add(templateValidationResult);

        // CA-TEMPLATE-002: Template Key Size Validation audit
        var keySizeValidationResult = await RunTemplateKeySizeValidationAudit(ca);
        results.Add(keySizeValidationResult);

        // CA-TEMPLATE-003: Template Schema Version Validation audit
        var schemaValidationResult = await RunTemplateSchemaVersionValidationAudit(ca);
        results.Add(schemaValidationResult);

        // Template CSP Validation audit
        var cspValidationResult = await RunTemplateCSPValidationAudit(ca);
        results.Add(cspValidationResult);

        // Template Enrollee Supplies Subject Validation audit
        var enrolleeSuppliesSubjectValidationResult = await RunTemplateEnrolleeSuppliesSubjectValidationAudit(ca);
        results.Add(enrolleeSuppliesSubjectValidationResult);

        return results;
    }

    private async Task<AuditControlResult> RunTemplateKeySizeValidationAudit(CertificateAuthority ca)
    {
        // startTime feeds ExecutionDuration, which is set on every return path of this control,
        // errors included.
        var startTime = DateTime.Now;
        // Read before the result is built so ExpectedResult can name the threshold being enforced.
        var minKeySize = GetTemplateKeySizeThresholdFromParameters();

        var result = new AuditControlResult
        {
            ControlId = "CA-TEMPLATE-002",
            ControlName = "Template Key Size Validation",
            Severity = Severity.High,
            ExpectedResult = $"Certificate templates should have minimum key size of {minKeySize} bits",
            CertificateAuthority = ca.Name
        };

        try
        {
            // Find the CA-CONFIG-006 JSON file
            var jsonFile = FindControlEvidenceFile("CA-CONFIG-006", ca.Name);
            
            // A missing evidence file yields Error rather than Failure, and that Error result is
            // itself saved as evidence. File.Exists also returns false for a null or empty path,
            // so a lookup that yields no path lands here too.
            if (!File.Exists(jsonFile))
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"CA-CONFIG-006 JSON file not found for {ca.Name}. Run CA-CONFIG-006 first.";
                result.Recommendation = "Ensure CA-CONFIG-006 control has been executed successfully before running CA-TEMPLATE-002.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            // Read and parse the JSON file
            var jsonContent = await File.ReadAllTextAsync(jsonFile);
            // Each entry pairs a template name with its msPKI-Minimal-Key-Size value from the
            // evidence JSON.
            var templateKeySizes = ParseTemplateKeySizesFromJson(jsonContent);

            // Identify non-compliant templates (templates with key size below threshold)
            var nonCompliantTemplates = templateKeySizes
                .Where(t => t.KeySize < minKeySize)
                .ToList();

            // The test is strict less-than: with a minimum of 2048, a template at 1024 is
            // non-compliant and one at exactly 2048 passes. An empty template list yields no
            // non-compliant entries, so the control then reports Success.
            var hasNonCompliantTemplates = nonCompliantTemplates.Any();

            // Build evidence string
            var evidenceBuilder = new System.Text.StringBuilder();
            evidenceBuilder.AppendLine($"Template Key Size Analysis for {ca.Name}:");
            evidenceBuilder.AppendLine($"  Templates Found: {templateKeySizes.Count}");
            evidenceBuilder.AppendLine($"  Minimum Required Key Size: {minKeySize} bits (from parameters.json)");
            evidenceBuilder.AppendLine();

            if (templateKeySizes.Any())
            {
                evidenceBuilder.AppendLine("Template Key Sizes:");
                foreach (var template in templateKeySizes)
                {
                    // The mark uses the complementary test (>=), so every template counted as
                    // non-compliant above gets ✗ and the rest get ✓.
                    var status = template.KeySize >= minKeySize ? "✓" : "✗";
                    evidenceBuilder.AppendLine($"  {status} {template.TemplateName}: {template.KeySize} bits");
                }
            }
            else
            {
                evidenceBuilder.AppendLine("  No templates configured");
            }

            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine("Validation Results:");
            // The compliant count is derived as total minus non-compliant: 5 templates with 2
            // below the threshold print 3.
            evidenceBuilder.AppendLine($"  Compliant Templates: {templateKeySizes.Count - nonCompliantTemplates.Count}");
            evidenceBuilder.AppendLine($"  Non-Compliant Templates: {nonCompliantTemplates.Count}");
            evidenceBuilder.AppendLine($"  Overall: {(hasNonCompliantTemplates ? "NON-COMPLIANT" : "COMPLIANT")}");

            result.Evidence = evidenceBuilder.ToString();
            result.ExecutionDuration = DateTime.Now - startTime;

            if (!hasNonCompliantTemplates)
            {
                result.Status = ControlStatus.Success;
                result.Recommendation = $"All certificate templates meet the minimum {minKeySize}-bit key size requirement.";
            }
            else
            {
                result.Status = ControlStatus.Failure;
                // Failed template names are joined with commas in the order they came from the
                // JSON.
                var failedTemplateNames = string.Join(", ", nonCompliantTemplates.Select(t => t.TemplateName));
                result.Recommendation = $"Update the following templates to use at least {minKeySize}-bit key size: {failedTemplateNames}";
            }

            SaveControlEvidence(result);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing the evidence becomes an Error result whose
            // evidence holds only the exception message.
            result.Status = ControlStatus.Error;
            result.Evidence = $"Error validating template key sizes: {ex.Message}";
            result.Recommendation = "Check CA-CONFIG-006 execution and ensure template configuration is properly parsed.";
            result.ExecutionDuration = DateTime.Now - startTime;
            SaveControlEvidence(result);
            return result;
        }
    }

    private async Task<AuditControlResult> RunTemplateSchemaVersionValidationAudit(CertificateAuthority ca)
    {
        var startTime = DateTime.Now;
        // Read first so ExpectedResult can list the versions; with an empty list that message ends
        // right after the colon.
        var prohibitedVersions = GetTemplateSchemaVersionsFromParameters();

        var result = new AuditControlResult
        {
            ControlId = "CA-TEMPLATE-003",
            ControlName = "Template Schema Version Validation",
            Severity = Severity.High,
            ExpectedResult = $"Certificate templates should not use prohibited schema versions: {string.Join(", ", prohibitedVersions)}",
            CertificateAuthority = ca.Name
        };

        try
        {
            // Find the CA-CONFIG-006 JSON file
            var jsonFile = FindControlEvidenceFile("CA-CONFIG-006", ca.Name);
            
            // Same missing-file handling as CA-TEMPLATE-002, with this control's id in the
            // recommendation.
            if (!File.Exists(jsonFile))
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"CA-CONFIG-006 JSON file not found for {ca.Name}. Run CA-CONFIG-006 first.";
                result.Recommendation = "Ensure CA-CONFIG-006 control has been executed successfully before running CA-TEMPLATE-003.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            // Read and parse the JSON file
            var jsonContent = await File.ReadAllTextAsync(jsonFile);
            // Each entry pairs a template name with its msPKI-Template-Schema-Version value.
            var templateSchemaVersions = ParseTemplateSchemaVersionsFromJson(jsonContent);

            // Identify non-compliant templates (templates with prohibited schema versions)
            var nonCompliantTemplates = templateSchemaVersions
                .Where(t => prohibitedVersions.Contains(t.SchemaVersion))
                .ToList();

            // The test is set membership, not a range: with prohibited [1], a version-1 template
            // fails while versions 2, 3 and 4 pass; with prohibited [1, 2] a version-2 template
            // fails too.
            var hasNonCompliantTemplates = nonCompliantTemplates.Any();

            // Build evidence string
            var evidenceBuilder = new System.Text.StringBuilder();
            evidenceBuilder.AppendLine($"Template Schema Version Analysis for {ca.Name}:");
            evidenceBuilder.AppendLine($"  Templates Found: {templateSchemaVersions.Count}");
            evidenceBuilder.AppendLine($"  Prohibited Versions: {string.Join(", ", prohibitedVersions)} (from parameters.json)");
            // The non-compliant count appears both in this header and again under Validation
            // Results.
            evidenceBuilder.AppendLine($"  Non-Compliant Templates: {nonCompliantTemplates.Count}");
            evidenceBuilder.AppendLine();

            if (templateSchemaVersions.Any())
            {
                evidenceBuilder.AppendLine("Template Schema Versions:");
                foreach (var template in templateSchemaVersions)
                {
                    // The same Contains test is evaluated three times per template to build the
                    // mark, the COMPLIANT or NON-COMPLIANT label and the suffix naming the matched
                    // version, so all three agree for any one template.
                    var status = prohibitedVersions.Contains(template.SchemaVersion) ? "✗" : "✓";
                    var complianceStatus = prohibitedVersions.Contains(template.SchemaVersion) ? "NON-COMPLIANT" : "COMPLIANT";
                    var additionalInfo = prohibitedVersions.Contains(template.SchemaVersion) ? $" (matches prohibited version {template.SchemaVersion})" : "";
                    evidenceBuilder.AppendLine($"  {status} {template.TemplateName}: Version {template.SchemaVersion} ({complianceStatus}{additionalInfo})");
                }
            }
            else
            {
                evidenceBuilder.AppendLine("  No templates configured");
            }

            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine("Validation Results:");
            evidenceBuilder.AppendLine($"  Compliant Templates: {templateSchemaVersions.Count - nonCompliantTemplates.Count}");
            evidenceBuilder.AppendLine($"  Non-Compliant Templates: {nonCompliantTemplates.Count}");
            evidenceBuilder.AppendLine($"  Overall: {(hasNonCompliantTemplates ? "NON-COMPLIANT" : "COMPLIANT")}");

            result.Evidence = evidenceBuilder.ToString();
            result.ExecutionDuration = DateTime.Now - startTime;

            if (!hasNonCompliantTemplates)
            {
                result.Status = ControlStatus.Success;
                result.Recommendation = $"All certificate templates use compliant schema versions (not in prohibited list: {string.Join(", ", prohibitedVersions)}).";
            }
            else
            {
                result.Status = ControlStatus.Failure;
                var failedTemplateNames = string.Join(", ", nonCompliantTemplates.Select(t => t.TemplateName));
                result.Recommendation = $"Update the following templates to use compliant schema versions: {failedTemplateNames}";
            }

            SaveControlEvidence(result);
            return result;
        }
        catch (Exception ex)
        {
            result.Status = ControlStatus.Error;
            result.Evidence = $"Error validating template schema versions: {ex.Message}";
            result.Recommendation = "Check CA-CONFIG-006 execution and ensure template configuration is properly parsed.";
            result.ExecutionDuration = DateTime.Now - startTime;
            SaveControlEvidence(result);
            return result;
        }
    }

    private async Task<AuditControlResult> RunTemplateValidationAudit(CertificateAuthority ca)
    {
        var startTime = DateTime.Now;
        // Read first because a disabled setting ends the control before any evidence file is
        // looked up.
        var templateValidationEnabled = GetTemplateValidationSettingFromParameters();

        var result = new AuditControlResult
        {
            ControlId = "CA-TEMPLATE-001",
            ControlName = "CA Template Restriction Validation",
            Severity = Severity.Critical,
            ExpectedResult = "Non-CA Templates should not be on the ROOT or Intermediate CA",
            CertificateAuthority = ca.Name
        };

        try
        {
            // When disabled, the control returns Success with evidence saying so, without checking
            // for the CA-CONFIG-006 file; that result is still saved.
            if (!templateValidationEnabled)
            {
                result.Status = ControlStatus.Success;
                result.Evidence = "CA-TEMPLATE-001 control is disabled in parameters.json.";
                result.Recommendation = "Enable CA-TEMPLATE-001 in parameters.json to perform CA template restriction validation.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            // Find the CA-CONFIG-006 JSON file
            var jsonFile = FindControlEvidenceFile("CA-CONFIG-006", ca.Name);
            
            if (!File.Exists(jsonFile))
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"CA-CONFIG-006 JSON file not found for {ca.Name}. Run CA-CONFIG-006 first.";
                result.Recommendation = "Ensure CA-CONFIG-006 control has been executed successfully before running CA-TEMPLATE-001.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            // Read and parse the JSON file
            var jsonContent = await File.ReadAllTextAsync(jsonFile);
            // The analysis carries the template list with a per-template HasCTFlagISCA flag and
            // the count TemplatesWithCTFlagISCA; the evidence prints the count of templates
            // without the flag as total minus flagged, so 6 templates with 2 flagged print 4.
            var templateAnalysis = ParseTemplateConfigurationWithCTFlagISCA(jsonContent);

            // Validate template restrictions based on requirements
            var validationResult = ValidateCATemplateRestrictions(templateAnalysis);

            // Build evidence string
            var evidenceBuilder = new System.Text.StringBuilder();
            evidenceBuilder.AppendLine($"CA Template Restriction Analysis for {ca.Name}:");
            evidenceBuilder.AppendLine($"  Total Templates Found: {templateAnalysis.Templates.Count}");
            evidenceBuilder.AppendLine($"  Templates with CT_FLAG_IS_CA (128): {templateAnalysis.TemplatesWithCTFlagISCA}");
            evidenceBuilder.AppendLine($"  Templates without CT_FLAG_IS_CA: {templateAnalysis.Templates.Count - templateAnalysis.TemplatesWithCTFlagISCA}");
            evidenceBuilder.AppendLine();

            // With no templates the evidence shows only zero counts, and compliance then rests
            // entirely on ValidateCATemplateRestrictions.
            if (templateAnalysis.Templates.Any())
            {
                // Show CA templates (with CT_FLAG_IS_CA)
                var caTemplatesWithFlag = templateAnalysis.Templates.Where(t => t.HasCTFlagISCA).ToList();
                // Flagged templates are listed with ✓ and unflagged with ✗; each group header
                // prints only when that group is non-empty, and together the two groups cover
                // every template once.
                if (caTemplatesWithFlag.Any())
                {
                    evidenceBuilder.AppendLine("Templates WITH CT_FLAG_IS_CA (CA Templates - should remain):");
                    foreach (var template in caTemplatesWithFlag)
                    {
                        evidenceBuilder.AppendLine($"  ✓ {template.TemplateName}");
                    }
                    evidenceBuilder.AppendLine();
                }

                // Show non-CA templates (without CT_FLAG_IS_CA) - these need to be removed
                var nonCATemplates = templateAnalysis.Templates.Where(t => !t.HasCTFlagISCA).ToList();
                if (nonCATemplates.Any())
                {
                    evidenceBuilder.AppendLine("Templates WITHOUT CT_FLAG_IS_CA (Non-CA Templates - should be removed):");
                    foreach (var template in nonCATemplates)
                    {
                        evidenceBuilder.AppendLine($"  ✗ {template.TemplateName}");
                    }
                    evidenceBuilder.AppendLine();
                }
            }
            else
            {
                evidenceBuilder.AppendLine("  No templates configured");
            }

            evidenceBuilder.AppendLine("Validation Results:");
            evidenceBuilder.AppendLine($"  CT_FLAG_IS_CA Templates Found: {templateAnalysis.TemplatesWithCTFlagISCA}");
            evidenceBuilder.AppendLine($"  Total Templates: {templateAnalysis.Templates.Count}");
            evidenceBuilder.AppendLine($"  Validation Status: {validationResult.Status}");
            evidenceBuilder.AppendLine($"  Compliant: {(validationResult.IsCompliant ? "YES" : "NO")}");
            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine("Rule: If CT_FLAG_IS_CA (128) is found, the CA should only have CA templates published.");

            result.Evidence = evidenceBuilder.ToString();
            result.ExecutionDuration = DateTime.Now - startTime;

            // Compliance and the recommendation both come from ValidateCATemplateRestrictions;
            // this method maps IsCompliant to Success or Failure and copies the recommendation
            // unchanged in either case.
            if (validationResult.IsCompliant)
            {
                result.Status = ControlStatus.Success;
                result.Recommendation = validationResult.Recommendation;
            }
            else
            {
                result.Status = ControlStatus.Failure;
                result.Recommendation = validationResult.Recommendation;
            }

            SaveControlEvidence(result);
            return result;
        }
        catch (Exception ex)
        {
            result.Status = ControlStatus.Error;
            result.Evidence = $"Error validating CA template restrictions: {ex.Message}";
            result.Recommendation = "Check CA-CONFIG-006 execution and ensure template configuration is properly parsed.";
            result.ExecutionDuration = DateTime.Now - startTime;
            SaveControlEvidence(result);
            return result;
        }
    }

    /// <summary>
    /// Reads parameters.json from the current working directory on every call, so the result
    /// depends on where the process was started. Accepted forms for CA-TEMPLATE-001 are a JSON
    /// boolean, an integer (0 is false, any other is true) or a string bool.TryParse accepts, such
    /// as "false" in any letter case; every other case returns true.
    /// </summary>
    private bool GetTemplateValidationSettingFromParameters()
    {
        try
        {
            var parametersFile = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
            
            if (!File.Exists(parametersFile))
            {
                Console.WriteLine("Warning: parameters.json not found, using default template validation setting (true)");
                return true;
            }

            var json = File.ReadAllText(parametersFile);
            // The whole file is read as a flat object of keys to JsonElement; a file whose top
            // level is not an object throws and takes the catch path, returning true, and a file
            // holding just null leaves parameters null and reaches the default.
            var parameters = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json);

            // Key lookup is case-sensitive, so "ca-template-001" is not found and the default
            // applies.
            if (parameters != null && parameters.ContainsKey("CA-TEMPLATE-001"))
            {
                var templateValidationElement = parameters["CA-TEMPLATE-001"];
                
                // A string that does not parse, such as "no", leaves this branch without returning
                // and falls through to the default below.
                if (templateValidationElement.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    if (bool.TryParse(templateValidationElement.GetString(), out bool isEnabled))
                    {
                        Console.WriteLine($"Read template validation setting from parameters.json: {isEnabled}");
                        return isEnabled;
                    }
                }
                else if (templateValidationElement.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // Handle boolean values that are represented as numbers in JSON (0 = false, 1 = true)
                    var numericValue = templateValidationElement.GetInt32();
                    // GetInt32 throws for a number that is not a whole Int32, such as 1.5, which
                    // ends in the catch and returns true; 0 gives false, while 1 or -3 give true.
                    var isEnabled = numericValue != 0;
                    
                    Console.WriteLine($"Read template validation setting from parameters.json: {isEnabled}");
                    return isEnabled;
                }
                else if (templateValidationElement.ValueKind == System.Text.Json.JsonValueKind.True ||
                         templateValidationElement.ValueKind == System.Text.Json.JsonValueKind.False)
                {
                    var isEnabled = templateValidationElement.GetBoolean();

                    Console.WriteLine($"Read template validation setting from parameters.json: {isEnabled}");
                    return isEnabled;
                }
            }

            // Reached when the key is absent or the value is an unparsable string, an array, an
            // object or null.
            Console.WriteLine("Warning: CA-TEMPLATE-001 parameter not found or invalid, using default template validation setting (true)");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default template validation setting (true)");
            return true;
        }
    }

    /// <summary>
    /// CA-TEMPLATE-002 threshold: a number, 2048 when it cannot be read.
    /// </summary>
    private int GetTemplateKeySizeThresholdFromParameters()
    {
        // The predicate admits only JSON numbers that fit an Int32, so a value that passed it can
        // be read with GetInt32 below without throwing; 4096 yields a threshold of 4096, while
        // 2048.5 fails TryGetInt32 and is rejected.
        var value = ReadParameterFromFile("CA-TEMPLATE-002", "template key size threshold of 2048 bits",
            v => v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out _));
        if (value == null)
        {
            return 2048;
        }

        var threshold = value.Value.GetInt32();
        Console.WriteLine($"Read template key size threshold from parameters.json: {threshold} bits");
        return threshold;
    }

    // Helper method to read msPKI-Minimal-Key-Size of each template from the CA-CONFIG-006 JSON
    private List<TemplateKeySize> ParseTemplateKeySizesFromJson(string jsonContent)
    {
        // Maps each (TemplateName, Value) pair from the shared DWORD reader to a TemplateKeySize,
        // keeping the JSON order.
        return ReadTemplateDwordAttributeFromJson(jsonContent, "msPKI-Minimal-Key-Size")
            .Select(t => new TemplateKeySize { TemplateName = t.TemplateName, KeySize = t.Value })
            .ToList();
    }

    /// <summary>
    /// CA-TEMPLATE-003 prohibited schema versions: an array of numbers, [1] when it cannot be read.
    /// An empty array prohibits none.
    /// </summary>
    private List<int> GetTemplateSchemaVersionsFromParameters()
    {
        // The predicate checks only that the value is an array; its items are filtered below.
        var value = ReadParameterFromFile("CA-TEMPLATE-003", "prohibited template schema versions (1)",
            v => v.ValueKind == System.Text.Json.JsonValueKind.Array);
        if (value == null)
        {
            return new List<int> { 1 };
        }

        // Items that are not whole Int32 numbers are dropped without a warning: [1, "2", 3.5]
        // yields [1], and an array of only strings ends up empty.
        var versions = value.Value.EnumerateArray()
            .Where(item => item.ValueKind == System.Text.Json.JsonValueKind.Number && item.TryGetInt32(out _))
            .Select(item => item.GetInt32())
            .ToList();
        Console.WriteLine($"Read prohibited template schema versions from parameters.json: {string.Join(", ", versions)}");
        return versions;
    }

    // Helper method to read msPKI-Template-Schema-Version of each template from the CA-CONFIG-006 JSON
    private List<TemplateSchemaVersion> ParseTemplateSchemaVersionsFromJson(string jsonContent)
    {
        // Same mapping as for key sizes, with Value stored as SchemaVersion.
        return ReadTemplateDwordAttributeFromJson(jsonContent, "msPKI-Template-Schema-Version")
            .Select(t => new TemplateSchemaVersion { TemplateName = t.TemplateName, SchemaVersion = t.Value })
            .ToList();
    }

    /// <summary>
    /// CA-OPS-009: the CA's AuditFilter must have every bit of the expected value set.
    /// </summary>
    private async Task<AuditControlResult> RunAuditFilterValidationAudit(CertificateAuthority ca)
    {
        var startTime = DateTime.Now;
        // Read before building the result so ExpectedResult shows the number being enforced.
        var expectedFilter = GetAuditFilterFromParameters();

        var result = new AuditControlResult
        {
            ControlId = "CA-OPS-009",
            ControlName = "CA Audit Filter Validation",
            Severity = Severity.High,
            ExpectedResult = $"CA audit filter should enable every audit category of {expectedFilter}",
            CertificateAuthority = ca.Name
        };

        try
        {
            // Runs certutil on the CA's computer through its ConnectivityMethod; the raw text is
            // both parsed below and embedded in the evidence.
            var output = await _certUtilService.ExecuteCertUtilCommand(ca.ComputerName, "-getreg CA\\AuditFilter", ca.ConnectivityMethod);

            // certutil prints the DWORD as "AuditFilter REG_DWORD = 7f (127)"; the decimal is read.
            var match = System.Text.RegularExpressions.Regex.Match(output, @"AuditFilter\s+REG_DWORD\s*=.*\((\d+)\)");
            // The greedy .* before the parenthesis takes the last parenthesized number on the
            // AuditFilter line, and since . stops at a line break the match stays on that one
            // line. Output with no such line yields Error with the raw output as evidence.
            if (!match.Success)
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"No AuditFilter value found in certutil output for {ca.Name}:{Environment.NewLine}{output}";
                result.Recommendation = "Check that certutil -getreg CA\\AuditFilter runs on the CA server.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            // The captured group holds only digits, so int.Parse sees a plain decimal string.
            var actualFilter = int.Parse(match.Groups[1].Value);
            // Bitwise superset test: every expected bit must be set and extra bits are allowed.
            // With expected 127, an actual 127 or 255 passes, while 126 fails because its 1 bit is
            // clear (126 & 127 = 126). An expected value of 0 passes any actual value.
            var isCompliant = (actualFilter & expectedFilter) == expectedFilter;

            var evidenceBuilder = new System.Text.StringBuilder();
            evidenceBuilder.AppendLine($"CA Audit Filter Analysis for {ca.Name}:");
            evidenceBuilder.AppendLine($"  AuditFilter: {actualFilter}");
            evidenceBuilder.AppendLine($"  Expected: {expectedFilter} (from parameters.json)");
            evidenceBuilder.AppendLine($"  Overall: {(isCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");
            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine("certutil output:");
            evidenceBuilder.AppendLine(output);

            result.Evidence = evidenceBuilder.ToString();
            result.ExecutionDuration = DateTime.Now - startTime;

            if (isCompliant)
            {
                result.Status = ControlStatus.Success;
                result.Recommendation = $"CA audit filter {actualFilter} enables every expected audit category.";
            }
            else
            {
                result.Status = ControlStatus.Failure;
                // The suggested certutil -setreg command writes the expected value itself,
                // replacing whatever bits are set now.
                result.Recommendation = $"Set the CA audit filter to {expectedFilter} (found {actualFilter}): certutil -setreg CA\\AuditFilter {expectedFilter}";
            }

            SaveControlEvidence(result);
            return result;
        }
        catch (Exception ex)
        {
            // Failures from running certutil land here as an Error result carrying only the
            // exception message.
            result.Status = ControlStatus.Error;
            result.Evidence = $"Error reading CA audit filter: {ex.Message}";
            result.Recommendation = "Check connectivity to the CA server and that certutil can read its registry.";
            result.ExecutionDuration = DateTime.Now - startTime;
            SaveControlEvidence(result);
            return result;
        }
    }

    /// <summary>
    /// CA-OPS-009 expected audit filter: a number, 127 (every category) when it cannot be read.
    /// </summary>
    private int GetAuditFilterFromParameters()
    {
        var value = ReadParameterFromFile("CA-OPS-009", "audit filter (127)",
            v => v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out _));
        if (value == null)
        {
            return 127;
        }

        // The predicate admits only Int32 numbers, so GetInt32 does not throw here; any such
        // number, including 0, is used as given.
        var auditFilter = value.Value.GetInt32();
        Console.WriteLine($"Read audit filter from parameters.json: {auditFilter}");
        return auditFilter;
    }

    /// <summary>
    /// CA-OPS-010: only the allowed accounts may hold CA Administrator or Certificate Manager.
    /// </summary>
    private async Task<AuditControlResult> RunCAPermissionValidationAudit(CertificateAuthority ca)
    {
        var startTime = DateTime.Now;
        // Read first so ExpectedResult lists the allowed names.
        var allowedAccounts = GetCAPermissionAccountsFromParameters();

        var result = new AuditControlResult
        {
            ControlId = "CA-OPS-010",
            ControlName = "CA Permission Validation",
            Severity = Severity.Critical,
            ExpectedResult = $"Only {string.Join(", ", allowedAccounts)} should hold CA Administrator or Certificate Manager",
            CertificateAuthority = ca.Name
        };

        try
        {
            // Reads the CA's Security registry value through certutil; the text is scanned line by
            // line below.
            var output = await _certUtilService.ExecuteCertUtilCommand(ca.ComputerName, "-getreg CA\\Security", ca.ConnectivityMethod);

            // Each permission line reads "Allow<TAB>rights<TAB>DOMAIN\account".
            var allowLines = output.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.StartsWith("Allow"))
                .ToList();

            // Lines are split on \n and trimmed, which also strips a trailing \r from CRLF output;
            // only lines starting with Allow in that exact case count, so Deny lines are ignored.
            // No Allow line at all yields Error rather than a verdict.
            if (!allowLines.Any())
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"No Allow entries found in certutil output for {ca.Name}:{Environment.NewLine}{output}";
                result.Recommendation = "Check that certutil -getreg CA\\Security runs on the CA server.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }

            var unauthorizedAccounts = new List<string>();
            foreach (var line in allowLines)
            {
                var parts = line.Split('\t');
                // Lines with fewer than three tab-separated fields are skipped without note here,
                // though they still appear in the evidence listing below.
                if (parts.Length < 3)
                {
                    continue;
                }

                var rights = parts[1];
                var account = parts[2].Trim();
                // Only the part after the last backslash is compared, so "DOMAIN\Domain Admins"
                // becomes "Domain Admins" and an allowed name matches that account in any domain;
                // a name with no backslash is used whole.
                var accountName = account.Split('\\').Last();
                // Rights are matched by case-insensitive substring, so a field listing several
                // rights counts if either name appears; entries with only other rights, such as
                // Read or Enroll, are never flagged whatever the account.
                var isPrivileged = rights.Contains("CA Administrator", StringComparison.OrdinalIgnoreCase) ||
                                   rights.Contains("Certificate Manager", StringComparison.OrdinalIgnoreCase);
                // Example: with allowed [Administrators, Domain Admins], an Allow line giving CA
                // Administrator to DOMAIN\PkiOperators adds "DOMAIN\PkiOperators (CA
                // Administrator)", while the same right for DOMAIN\domain admins passes because
                // the comparison ignores case.
                if (isPrivileged && !allowedAccounts.Contains(accountName, StringComparer.OrdinalIgnoreCase))
                {
                    unauthorizedAccounts.Add($"{account} ({rights})");
                }
            }

            // An account is listed once per offending Allow line, so one account can appear more
            // than once in the count.
            var isCompliant = !unauthorizedAccounts.Any();

            var evidenceBuilder = new System.Text.StringBuilder();
            evidenceBuilder.AppendLine($"CA Permission Analysis for {ca.Name}:");
            evidenceBuilder.AppendLine($"  Allowed Accounts: {string.Join(", ", allowedAccounts)} (from parameters.json)");
            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine("CA Permissions:");
            foreach (var line in allowLines)
            {
                // Tabs become spaces only for display; the check above used the raw tab-separated
                // fields.
                evidenceBuilder.AppendLine($"  {line.Replace('\t', ' ')}");
            }
            evidenceBuilder.AppendLine();
            evidenceBuilder.AppendLine($"Unauthorized Accounts: {unauthorizedAccounts.Count}");
            foreach (var account in unauthorizedAccounts)
            {
                evidenceBuilder.AppendLine($"  ✗ {account}");
            }
            evidenceBuilder.AppendLine($"  Overall: {(isCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");

            result.Evidence = evidenceBuilder.ToString();
            result.ExecutionDuration = DateTime.Now - startTime;

            if (isCompliant)
            {
                result.Status = ControlStatus.Success;
                result.Recommendation = "Only allowed accounts hold CA Administrator or Certificate Manager permissions.";
            }
            else
            {
                result.Status = ControlStatus.Failure;
                result.Recommendation = $"Remove CA Administrator and Certificate Manager permissions from: {string.Join(", ", unauthorizedAccounts)}";
            }

            SaveControlEvidence(result);
            return result;
        }
        catch (Exception ex)
        {
            // Failures from running certutil or splitting its output become an Error result
            // carrying only the exception message.
            result.Status = ControlStatus.Error;
            result.Evidence = $"Error reading CA permissions: {ex.Message}";
            result.Recommendation = "Check connectivity to the CA server and that certutil can read its registry.";
            result.ExecutionDuration = DateTime.Now - startTime;
            SaveControlEvidence(result);
            return result;
        }
    }

    /// <summary>
    /// CA-OPS-010 accounts allowed to manage the CA: the names after the backslash, Administrators,
    /// Domain Admins and Enterprise Admins when they cannot be read.
    /// </summary>
    private List<string> GetCAPermissionAccountsFromParameters()
    {
        // The predicate checks only that the value is an array; ReadParameterStrings turns it into
        // the names compared against the part after the backslash.
        var value = ReadParameterFromFile("CA-OPS-010", "CA permission accounts (Administrators, Domain Admins, Enterprise Admins)",
            v => v.ValueKind == System.Text.Json.JsonValueKind.Array);
        if (value == null)
        {
            return new List<string> { "Administrators", "Domain Admins", "Enterprise Admins" };
        }

        var accounts = ReadParameterStrings(value.Value);
        Console.WriteLine($"Read CA permission accounts from parameters.json: {string.Join(", ", accounts)}");
        return accounts;
    }
}
