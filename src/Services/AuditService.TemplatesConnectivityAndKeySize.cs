/*
 * Runs several CA audit controls and returns each outcome as an AuditControlResult. Two template
 * controls read the template data that CA-CONFIG-006 saved as JSON, check one attribute per
 * template against lists from parameters.json, write an evidence report and save it with
 * SaveControlEvidence. Two connectivity tests probe the CA through the connectivity service. The
 * key-size control fetches the CA certificate from Active Directory, compares its key size with a
 * configured minimum and keeps a copy in Audit-Results. IsRootCertificateAuthority reads that
 * saved copy first, so it gets its answer without an LDAP lookup when CA-CRYPTO-001 ran earlier.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    public partial class AuditService : IAuditService
    {
        /// <summary>
        /// CA-TEMPLATE-005: Template Enrollee Supplies Subject Validation
        /// </summary>
        private async Task<AuditControlResult> RunTemplateEnrolleeSuppliesSubjectValidationAudit(CertificateAuthority ca)
        {
            // The start time is taken before the settings are read, so every ExecutionDuration
            // below includes the time spent reading parameters.json.
            var startTime = DateTime.Now;
            
            // Read CA-TEMPLATE-005 configuration from parameters.json
            var (isEnabled, exclusionList) = GetTemplateEnrolleeSuppliesSubjectSettingsFromParameters();

            // Identity fields are filled in once here, so every exit path only needs to set
            // Status, Evidence, Recommendation and ExecutionDuration.
            var result = new AuditControlResult
            {
                ControlId = "CA-TEMPLATE-005",
                ControlName = "Template Enrollee Supplies Subject Validation",
                Severity = Severity.High,
                ExpectedResult = "Templates with CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = 1 must be in the exclusion list",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Check if control is enabled
                if (!isEnabled)
                {
                    // A disabled control reports Success rather than NotRun. Its evidence is still
                    // saved, so the output records that the check was switched off and not skipped
                    // silently.
                    result.Status = ControlStatus.Success;
                    result.Evidence = "CA-TEMPLATE-005 control is disabled in parameters.json.";
                    result.Recommendation = "Enable CA-TEMPLATE-005 in parameters.json to perform template enrollee supplies subject validation.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Find and read CA-CONFIG-006 JSON file
                var configFilePath = FindControlEvidenceFile("CA-CONFIG-006", ca.Name);
                
                if (!File.Exists(configFilePath))
                {
                    // A missing input file gives Error, not Failure, because no template was
                    // checked and nothing is known about compliance.
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-CONFIG-006 JSON file not found for {ca.Name}. Run CA-CONFIG-006 first.";
                    result.Recommendation = "Ensure CA-CONFIG-006 control has been executed successfully before running CA-TEMPLATE-005.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Reading or parsing problems from here on are handled by the catch below, which
                // replaces any evidence built so far with the exception message.
                var jsonContent = await File.ReadAllTextAsync(configFilePath);
                
                // Parse Template Enrollee Supplies Subject Flags from JSON
                var enrolleeSuppliesSubjectTemplates = ParseTemplateEnrolleeSuppliesSubjectFromJson(jsonContent);

                // Check for templates with enrollee supplies subject flag weaknesses using exact matching
                var enrolleeSuppliesSubjectTemplatesNotInExclusionList = enrolleeSuppliesSubjectTemplates
                    .Where(t => t.HasEnrolleeSuppliesSubject && !exclusionList.Contains(t.TemplateName, StringComparer.OrdinalIgnoreCase))
                    .ToList();

                // An empty violation list means compliant, and so does a CA with no templates at
                // all.
                var overallCompliant = !enrolleeSuppliesSubjectTemplatesNotInExclusionList.Any();

                // Build detailed evidence
                var evidenceBuilder = new StringBuilder();
                // The header counts come from the same two lists used for the status, so the
                // report and the Success or Failure outcome cannot disagree.
                evidenceBuilder.AppendLine($"Template Enrollee Supplies Subject Analysis for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Templates Found: {enrolleeSuppliesSubjectTemplates.Count}");
                evidenceBuilder.AppendLine($"  Control Enabled: Yes");
                evidenceBuilder.AppendLine($"  Exclusion List: [{string.Join(", ", exclusionList)}] (from parameters.json)");
                evidenceBuilder.AppendLine($"  Non-Compliant Templates: {enrolleeSuppliesSubjectTemplatesNotInExclusionList.Count}");
                evidenceBuilder.AppendLine();

                if (enrolleeSuppliesSubjectTemplates.Any())
                {
                    evidenceBuilder.AppendLine("Template Enrollee Supplies Subject Usage:");
                    foreach (var template in enrolleeSuppliesSubjectTemplates)
                    {
                        // The loop applies the filter's test again for each template. A template
                        // with the flag clear is marked compliant whether or not it is listed, and
                        // the "(IN EXCLUSION LIST)" note is shown only for flagged templates that
                        // were excused.
                        var isInExclusionList = exclusionList.Contains(template.TemplateName, StringComparer.OrdinalIgnoreCase);
                        var isCompliant = !template.HasEnrolleeSuppliesSubject || isInExclusionList;
                        var status = isCompliant ? "✓" : "✗";
                        var flagValue = template.HasEnrolleeSuppliesSubject ? "1" : "0";
                        var compliantText = isCompliant ? "COMPLIANT" : "NON-COMPLIANT";
                        var exclusionText = template.HasEnrolleeSuppliesSubject && isInExclusionList ? " (IN EXCLUSION LIST)" : "";
                        evidenceBuilder.AppendLine($"  {status} {template.TemplateName}: CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = {flagValue} ({compliantText}{exclusionText})");
                    }
                }
                else
                {
                    // Reached when the parsed list is empty. The summary counts below are then 0
                    // and 0, and the overall result is COMPLIANT.
                    evidenceBuilder.AppendLine("  No templates configured");
                }

                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine("Validation Results:");
                // The compliant count is found by subtraction. For example, 10 templates with 3
                // violations gives 7, and those 7 include templates whose flag is clear.
                evidenceBuilder.AppendLine($"  Compliant Templates: {enrolleeSuppliesSubjectTemplates.Count - enrolleeSuppliesSubjectTemplatesNotInExclusionList.Count}");
                evidenceBuilder.AppendLine($"  Non-Compliant Templates: {enrolleeSuppliesSubjectTemplatesNotInExclusionList.Count}");
                evidenceBuilder.AppendLine($"  Overall: {(overallCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");

                // Evidence and duration are set before the branch, so both the Success and Failure
                // outcomes share them.
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Set result status and recommendation
                if (overallCompliant)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "All certificate templates with CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = 1 are in the exclusion list.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    // The names of the violating templates are listed in the same order as they
                    // were parsed, separated by commas.
                    var violatingTemplates = string.Join(", ", enrolleeSuppliesSubjectTemplatesNotInExclusionList.Select(t => t.TemplateName));
                    result.Recommendation = $"Update the following templates to remove CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT or add them to the exclusion list: {violatingTemplates}";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from finding the file, reading it or parsing it ends up here. The
                // control is reported as Error, not as Failure.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating template enrollee supplies subject: {ex.Message}";
                result.Recommendation = "Check CA-CONFIG-006 execution and ensure template configuration is properly parsed.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// CA-TEMPLATE-004: Template CSP (Cryptographic Service Provider) Validation
        /// </summary>
        private async Task<AuditControlResult> RunTemplateCSPValidationAudit(CertificateAuthority ca)
        {
            // The start time is taken before the CSP settings are read, so ExecutionDuration
            // includes that read.
            var startTime = DateTime.Now;
            
            // Read CSP configuration from parameters.json
            var (prohibitedCSPs, approvedCSPs) = GetCSPValidationSettingsFromParameters();

            var result = new AuditControlResult
            {
                ControlId = "CA-TEMPLATE-004",
                ControlName = "Template CSP (Cryptographic Service Provider) Validation",
                Severity = Severity.Critical,
                ExpectedResult = "Certificate templates should use approved CSPs and avoid weak prohibited CSPs",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Find and read CA-CONFIG-006 JSON file
                var configFilePath = FindControlEvidenceFile("CA-CONFIG-006", ca.Name);
                
                if (!File.Exists(configFilePath))
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-CONFIG-006 JSON file not found for {ca.Name}. Run CA-CONFIG-006 first.";
                    result.Recommendation = "Ensure CA-CONFIG-006 control has been executed successfully before running CA-TEMPLATE-004.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Each parsed entry pairs a template name with its pKIDefaultCSPs text. Templates
                // without that attribute have an empty CSP.
                var jsonContent = await File.ReadAllTextAsync(configFilePath);
                
                // Parse template CSP information from JSON
                var templateCSPs = ParseTemplateCSPsFromJson(jsonContent);

                // Validate CSP restrictions using case-insensitive substring matching
                var nonCompliantCSPTemplates = templateCSPs.Where(t => 
                    !string.IsNullOrEmpty(t.CSP) && 
                    (prohibitedCSPs.Any(p => t.CSP.Contains(p, StringComparison.OrdinalIgnoreCase)) ||
                     (approvedCSPs.Any() && !approvedCSPs.Any(a => t.CSP.Contains(a, StringComparison.OrdinalIgnoreCase))))
                ).ToList();

                // The filter above marks a template non-compliant when its CSP text is not empty
                // and either contains any prohibited entry, or an approved list exists and the
                // text contains none of its entries. Matching is a case-insensitive substring
                // test, so a prohibited entry "Base Cryptographic Provider v1.0" catches
                // "Microsoft Base Cryptographic Provider v1.0". A CSP that matches both lists is
                // still non-compliant.
                var overallCompliant = !nonCompliantCSPTemplates.Any();

                // Build detailed evidence
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"Template CSP Analysis for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Templates Found: {templateCSPs.Count}");
                // An empty approved list prints as nothing after the colon. In that case only the
                // prohibited list decides compliance.
                evidenceBuilder.AppendLine($"  Approved CSPs: {string.Join(", ", approvedCSPs)} (from parameters.json)");
                evidenceBuilder.AppendLine($"  Prohibited CSPs: {string.Join(", ", prohibitedCSPs)} (from parameters.json)");
                evidenceBuilder.AppendLine($"  Non-Compliant Templates: {nonCompliantCSPTemplates.Count}");
                evidenceBuilder.AppendLine();

                if (templateCSPs.Any())
                {
                    evidenceBuilder.AppendLine("Template CSP Usage:");
                    foreach (var template in templateCSPs)
                    {
                        // A template with no CSP is shown with the ○ mark and counted as
                        // compliant, because the filter above skips empty CSP values.
                        if (string.IsNullOrEmpty(template.CSP))
                        {
                            evidenceBuilder.AppendLine($"  ○ {template.TemplateName}: {template.CSP} (NO RESTRICTION)");
                        }
                        else
                        {
                            // This is the filter's condition turned around by De Morgan's law, so
                            // each per-template mark agrees with the non-compliant count. If the
                            // rule changes, both places must change together.
                            var isCompliant = !prohibitedCSPs.Any(p => template.CSP.Contains(p, StringComparison.OrdinalIgnoreCase)) &&
                                             (!approvedCSPs.Any() || approvedCSPs.Any(a => template.CSP.Contains(a, StringComparison.OrdinalIgnoreCase)));
                            var status = isCompliant ? "✓" : "✗";
                            var compliantText = isCompliant ? "COMPLIANT" : "NON-COMPLIANT";
                            evidenceBuilder.AppendLine($"  {status} {template.TemplateName}: {template.CSP} ({compliantText})");
                        }
                    }
                }
                else
                {
                    evidenceBuilder.AppendLine("  No templates configured");
                }

                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine("Validation Results:");
                // The compliant count includes the templates with no CSP restriction, because they
                // are never in the non-compliant list.
                evidenceBuilder.AppendLine($"  Compliant Templates: {templateCSPs.Count - nonCompliantCSPTemplates.Count}");
                evidenceBuilder.AppendLine($"  Non-Compliant Templates: {nonCompliantCSPTemplates.Count}");
                evidenceBuilder.AppendLine($"  Overall: {(overallCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");

                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Set result status and recommendation
                if (overallCompliant)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "All certificate templates use compliant CSP configurations.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    var nonCompliantTemplateNames = string.Join(", ", nonCompliantCSPTemplates.Select(t => t.TemplateName));
                    // The recommendation names only the failing templates. Templates with an empty
                    // CSP never appear in it.
                    result.Recommendation = $"Update the following templates to use approved CSPs and avoid prohibited CSPs: {nonCompliantTemplateNames}";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a malformed evidence file, gives Error with
                // the message as evidence, and the evidence is still saved.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating template CSP usage: {ex.Message}";
                result.Recommendation = "Check CA-CONFIG-006 execution and ensure template configuration is properly parsed.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// CA-TEMPLATE-004 settings: {"ProhibitedCSPs": [...], "ApprovedCSPs": [...]}. A missing
        /// list keeps its default: Microsoft Base Cryptographic Provider v1.0 prohibited, and no
        /// approved list, so any CSP that is not prohibited passes.
        /// </summary>
        private (List<string> prohibitedCSPs, List<string> approvedCSPs) GetCSPValidationSettingsFromParameters()
        {
            // These defaults are returned unchanged when the parameter is missing or is not a JSON
            // object.
            var prohibitedCSPs = new List<string> { "Microsoft Base Cryptographic Provider v1.0" };
            var approvedCSPs = new List<string>();

            // The helper receives the control key, a description of the defaults and a check that
            // the value is a JSON object. A null result means none of that held, so the defaults
            // stay in place.
            var value = ReadParameterFromFile("CA-TEMPLATE-004", "CSP settings (prohibited: Microsoft Base Cryptographic Provider v1.0, approved: any)",
                v => v.ValueKind == JsonValueKind.Object);
            if (value == null)
            {
                return (prohibitedCSPs, approvedCSPs);
            }

            // Each list is replaced only when its property exists and is an array. An explicit
            // empty ProhibitedCSPs array removes the default prohibition, and an empty
            // ApprovedCSPs array leaves every CSP that is not prohibited passing.
            if (value.Value.TryGetProperty("ProhibitedCSPs", out var prohibited) && prohibited.ValueKind == JsonValueKind.Array)
            {
                prohibitedCSPs = ReadParameterStrings(prohibited);
            }
            if (value.Value.TryGetProperty("ApprovedCSPs", out var approved) && approved.ValueKind == JsonValueKind.Array)
            {
                approvedCSPs = ReadParameterStrings(approved);
            }

            // The effective lists are logged, whether they came from the file or from the
            // defaults.
            Console.WriteLine($"Read CSP settings from parameters.json: prohibited [{string.Join(", ", prohibitedCSPs)}], approved [{string.Join(", ", approvedCSPs)}]");
            return (prohibitedCSPs, approvedCSPs);
        }

        // Helper method to read pKIDefaultCSPs of each template from the CA-CONFIG-006 JSON
        private List<TemplateCSP> ParseTemplateCSPsFromJson(string jsonContent)
        {
            // This maps each template's raw pKIDefaultCSPs value to a TemplateCSP. A template
            // keeps its place in the list even when the value is empty.
            return ReadTemplateAttributeFromJson(jsonContent, "pKIDefaultCSPs")
                .Select(t => new TemplateCSP { TemplateName = t.TemplateName, CSP = t.Value })
                .ToList();
        }

        /// <summary>
        /// CA-TEMPLATE-005 settings: {"Enabled": true|false, "ExclusionList": [...]}. Enabled with an
        /// empty exclusion list when they cannot be read.
        /// </summary>
        private (bool isEnabled, List<string> exclusionList) GetTemplateEnrolleeSuppliesSubjectSettingsFromParameters()
        {
            // The control runs with no exclusions unless parameters.json says otherwise.
            var isEnabled = true;
            var exclusionList = new List<string>();

            var value = ReadParameterFromFile("CA-TEMPLATE-005", "enrollee supplies subject settings (enabled, no exclusions)",
                v => v.ValueKind == JsonValueKind.Object);
            if (value == null)
            {
                return (isEnabled, exclusionList);
            }

            // Enabled is honoured only when it is a JSON boolean. A string such as "false" is
            // ignored and the control stays enabled.
            if (value.Value.TryGetProperty("Enabled", out var enabled) &&
                (enabled.ValueKind == JsonValueKind.True || enabled.ValueKind == JsonValueKind.False))
            {
                isEnabled = enabled.GetBoolean();
            }
            if (value.Value.TryGetProperty("ExclusionList", out var exclusions) && exclusions.ValueKind == JsonValueKind.Array)
            {
                // A present ExclusionList array replaces the empty default. The names in it are
                // later compared ignoring case.
                exclusionList = ReadParameterStrings(exclusions);
            }

            Console.WriteLine($"Read enrollee supplies subject settings from parameters.json: Enabled={isEnabled}, ExclusionList=[{string.Join(", ", exclusionList)}]");
            return (isEnabled, exclusionList);
        }

        // Helper method to read CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT (0x1 of msPKI-Certificate-Name-Flag)
        // of each template from the CA-CONFIG-006 JSON
        private List<TemplateEnrolleeSuppliesSubject> ParseTemplateEnrolleeSuppliesSubjectFromJson(string jsonContent)
        {
            // This is a bit test on the flag value read as a number. A value of 3 has bit 0x1 set
            // and gives true, while 2 gives false.
            return ReadTemplateDwordAttributeFromJson(jsonContent, "msPKI-Certificate-Name-Flag")
                .Select(t => new TemplateEnrolleeSuppliesSubject { TemplateName = t.TemplateName, HasEnrolleeSuppliesSubject = (t.Value & 1) != 0 })
                .ToList();
        }

        /// <summary>
        /// Parse template configuration from CA-CONFIG-006 evidence file
        /// </summary>
        private List<string> ParseTemplateConfigurationFromEvidence(string evidenceContent)
        {
            // Template names are pulled from the plain-text evidence layout, not from JSON. A name
            // is any line inside the "Certificate Templates:" section that is not a known field
            // label or a divider.
            var templates = new List<string>();
            
            // Splitting on '\n' and then trimming each line also removes a trailing '\r', so files
            // with either line ending parse the same way.
            var lines = evidenceContent.Split('\n');
            bool inTemplateSection = false;
            
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                // Check if we're starting the Certificate Templates section
                if (trimmedLine.Contains("Certificate Templates:"))
                {
                    // The header line itself is skipped, so collecting starts with the line after
                    // it.
                    inTemplateSection = true;
                    continue;
                }
                
                // A blank line or the Recommendation section ends the templates section
                if (inTemplateSection && (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.Contains("Recommendation:")))
                {
                    // The section ends at the first blank line or Recommendation line. A blank
                    // line right after the header therefore gives an empty list, and any template
                    // lines after a blank line are not read.
                    break;
                }
                
                // Parse template lines (they start with spaces and contain actual template names)
                if (inTemplateSection && 
                    !string.IsNullOrWhiteSpace(trimmedLine) &&
                    !trimmedLine.StartsWith("Control ID:") && 
                    !trimmedLine.StartsWith("Control Name:") &&
                    !trimmedLine.StartsWith("Severity:") &&
                    !trimmedLine.StartsWith("Status:") &&
                    !trimmedLine.StartsWith("Certificate Authority:") &&
                    !trimmedLine.StartsWith("Execution Time:") &&
                    !trimmedLine.StartsWith("Duration:") &&
                    !trimmedLine.StartsWith("Expected Result:") &&
                    !trimmedLine.StartsWith("Evidence:") &&
                    !trimmedLine.StartsWith("Recommendation:") &&
                    !trimmedLine.Contains("---"))
                {
                    // This should be a template name
                    templates.Add(trimmedLine);
                }
            }
            
            // When no "Certificate Templates:" header appears, the list comes back empty.
            return templates;
        }

        /// <summary>
        /// Parse template configuration from CA-CONFIG-006 JSON file
        /// </summary>
        private List<string> ParseTemplateConfigurationFromJson(string jsonContent)
        {
            // Only the TemplateName of each object in the CA-CONFIG-006 JSON array is collected.
            // Objects without that key, and names that are empty, are skipped.
            var templates = new List<string>();
            
            try
            {
                // The top level must be a JSON array of objects. A single object or any other
                // shape makes Deserialize throw, which the catch below turns into an empty list.
                var templateData = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonContent);
                
                if (templateData != null)
                {
                    foreach (var template in templateData)
                    {
                        // Key lookup uses the default comparer, so it is case-sensitive and a
                        // property spelled "templateName" is not found.
                        if (template.ContainsKey("TemplateName"))
                        {
                            var templateName = template["TemplateName"];
                            string templateNameString = "";
                            
                            // With System.Text.Json, values declared as object arrive as
                            // JsonElement. The string branch covers any other source of the
                            // dictionary.
                            if (templateName is JsonElement jsonElement)
                            {
                                // GetString throws when TemplateName is a number or an object. The
                                // catch is outside the loop, so the names collected before that
                                // entry are still returned.
                                templateNameString = jsonElement.GetString() ?? "";
                            }
                            else if (templateName is string str)
                            {
                                templateNameString = str;
                            }
                            
                            if (!string.IsNullOrEmpty(templateNameString))
                            {
                                templates.Add(templateNameString);
                            }
                        }
                    }
                }
                
                Console.WriteLine($"Parsed {templates.Count} templates from CA-CONFIG-006 JSON file");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers cannot tell a parse failure from
                // a file with no templates.
                Console.WriteLine($"Error parsing template configuration from JSON: {ex.Message}");
            }
            
            return templates;
        }

        /// <summary>
        /// Check if the CA is a root certificate authority by comparing subject and issuer
        /// </summary>
        private async Task<bool> IsRootCertificateAuthority(CertificateAuthority ca)
        {
            try
            {
                // Try to get existing certificate first, then from AD
                var certificateBytes = await GetExistingCACertificate(ca.Name);
                // The copy saved in Audit-Results is read first, so no LDAP lookup is needed when
                // CA-CRYPTO-001 already ran. Active Directory is asked only when no usable copy
                // exists.
                if (certificateBytes == null || certificateBytes.Length == 0)
                {
                    certificateBytes = await RetrieveCACertificateFromAD(ca.Name);
                }
                
                if (certificateBytes == null || certificateBytes.Length == 0)
                {
                    Console.WriteLine($"Warning: Could not retrieve CA certificate for {ca.Name} to determine CA type");
                    // When no certificate can be found, the CA is treated as subordinate, just as
                    // it is in the error case below.
                    return false; // Default to subordinate CA if we can't determine
                }
                
                // If the bytes cannot be parsed, the constructor throws and the catch below
                // returns false.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateBytes);
                
                // Root CA: Subject == Issuer
                var isRootCA = certificate.Subject.Equals(certificate.Issuer, StringComparison.OrdinalIgnoreCase);
                
                // The test is on self-issue. Subject "CN=Root" with Issuer "CN=Root" counts as
                // root, while Subject "CN=Issuing" with Issuer "CN=Root" counts as subordinate.
                // The strings are compared ignoring case.
                Console.WriteLine($"CA {ca.Name} is {(isRootCA ? "Root CA" : "Subordinate CA")}");
                return isRootCA;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Error determining CA type for {ca.Name}: {ex.Message}");
                return false; // Default to subordinate CA if there's an error
            }
        }

        /// <summary>
        /// Run cryptographic security audits (downloads certificate once and runs all crypto checks)
        /// </summary>
        public async Task<List<AuditControlResult>> RunCryptographicAudits(List<CertificateAuthority> certificateAuthorities)
        {
            // The CAs are processed one after another, and each CA's audits are awaited in turn,
            // so results are in CA order and then audit order.
            var results = new List<AuditControlResult>();

            foreach (var ca in certificateAuthorities)
            {
                // An unreachable CA gets a single SKIPPED entry instead of four results. With two
                // CAs, one of them unreachable, the list has 5 entries.
                if (!ca.IsReachable)
                {
                    results.Add(new AuditControlResult
                    {
                        ControlId = "SKIPPED",
                        ControlName = "Cryptographic Audits Skipped",
                        Severity = Severity.Low,
                        Status = ControlStatus.NotRun,
                        ExpectedResult = "Cryptographic audits executed",
                        Evidence = $"CA {ca.Name} is not reachable",
                        Recommendation = "Resolve connectivity issues before running cryptographic audits",
                        CertificateAuthority = ca.Name,
                        ExecutionTime = DateTime.Now
                    });
                    // Jumps to the next CA, so none of the four audits below is attempted for an
                    // unreachable one.
                    continue;
                }

                // Run Crypto validation
                var cryptoResult = await RunCryptoAudit(ca);
                // The key-size audit runs first for each CA. It saves the CA certificate to
                // Audit-Results, where GetExistingCACertificate can later find it.
                results.Add(cryptoResult);

                // Run Weak Algorithms Audit
                var weakAlgResult = await RunWeakAlgorithmsAudit(ca);
                results.Add(weakAlgResult);

                // Run Extended Key Usage Audit
                var extKeyUsageResult = await RunExtendedKeyUsageAudit(ca);
                results.Add(extKeyUsageResult);

                // Run Basic Constraint Audit
                var basicConstraintResult = await RunBasicConstraintAudit(ca);
                // After each reachable CA, the list has gained exactly four results, in the order
                // key size, weak algorithms, extended key usage, basic constraints.
                results.Add(basicConstraintResult);
            }

            return results;
        }

        /// <summary>
        /// Passes only when the connectivity service leaves the CA reachable with
        /// ConnectivityMethod exactly "WMI". Unlike the audit controls above, it does not call
        /// SaveControlEvidence.
        /// </summary>
        private async Task<AuditControlResult> RunWmiConnectivityTest(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            var result = new AuditControlResult
            {
                ControlId = "PKI-TEST-001",
                ControlName = "WMI/SMB Connectivity Test",
                Severity = Severity.Critical,
                ExpectedResult = "Successful WMI/SMB connection to Certificate Authority",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Test WMI connectivity by trying to connect via WMI
                _connectivityService.TestCertificateAuthorityConnectivity(ca);
                // The probe reports its outcome through the CA object's IsReachable and
                // ConnectivityMethod, which are read below.
                result.ExecutionDuration = DateTime.Now - startTime;

                // The CA object now contains the actual connectivity test results
                result.Evidence = $"Connectivity Method: {ca.ConnectivityMethod}, Reachable: {ca.IsReachable}";

                // The method name is compared exactly and with case, so a CA reachable only
                // through another method counts as Failure here even though it is reachable.
                if (ca.IsReachable && ca.ConnectivityMethod == "WMI")
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "WMI/SMB connectivity is working correctly.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Check network connectivity, firewall rules, and WMI service status on the CA server.";
                }
            }
            catch (Exception ex)
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"Exception: {ex.Message}";
                result.Recommendation = "Verify WMI service is running and firewall rules allow WMI connections.";
                // Only the exception path records the message as evidence. The normal path records
                // the method and the reachability.
                result.ExecutionDuration = DateTime.Now - startTime;
            }

            return result;
        }

        /// <summary>
        /// Makes the same connectivity call as the WMI test and differs only in the method name it
        /// accepts, so for any single probe result at most one of the two tests can pass.
        /// </summary>
        private async Task<AuditControlResult> RunPowerShellConnectivityTest(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            var result = new AuditControlResult
            {
                ControlId = "PKI-TEST-002",
                ControlName = "PowerShell Connectivity Test",
                Severity = Severity.Critical,
                ExpectedResult = "Successful PowerShell remoting to Certificate Authority",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Test PowerShell connectivity
                _connectivityService.TestCertificateAuthorityConnectivity(ca);
                result.ExecutionDuration = DateTime.Now - startTime;

                // The CA object now contains the actual connectivity test results
                result.Evidence = $"Connectivity Method: {ca.ConnectivityMethod}, Reachable: {ca.IsReachable}";

                // The exact value "PowerShell" is required. A CA reached through WMI fails this
                // test.
                if (ca.IsReachable && ca.ConnectivityMethod == "PowerShell")
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "PowerShell connectivity is working correctly.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Enable PowerShell remoting and check WinRM configuration on the CA server.";
                }
            }
            catch (Exception ex)
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"Exception: {ex.Message}";
                result.Recommendation = "Verify PowerShell remoting is enabled and WinRM service is running.";
                result.ExecutionDuration = DateTime.Now - startTime;
            }

            return result;
        }

        /// <summary>
        /// Read minimum key size from parameters.json
        /// </summary>
        private int GetMinimumKeySizeFromParameters()
        {
            try
            {
                // parameters.json is looked up in the current working directory, so the result
                // depends on where the program was started from.
                var parametersFilePath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(parametersFilePath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default minimum key size of 2048 bits");
                    return 2048; // Default fallback
                }

                var jsonContent = File.ReadAllText(parametersFilePath);
                // The file must be a JSON object at the top level. Other shapes throw and fall
                // back to 2048 through the catch.
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonContent);

                if (parameters != null && parameters.ContainsKey("CA-CRYPTO-001"))
                {
                    var value = parameters["CA-CRYPTO-001"];
                    // Only a JSON number is used. A quoted value such as "4096" falls through to
                    // the 2048 default.
                    if (value.ValueKind == JsonValueKind.Number)
                    {
                        // GetInt32 throws for values such as 2048.5 or values beyond the int
                        // range. The catch then returns 2048. A value of 0 is accepted as it is
                        // and makes every key size compliant.
                        var minKeySize = value.GetInt32();
                        Console.WriteLine($"Read minimum key size from parameters.json: {minKeySize} bits");
                        return minKeySize;
                    }
                }

                Console.WriteLine("Warning: CA-CRYPTO-001 parameter not found or invalid, using default minimum key size of 2048 bits");
                return 2048; // Default fallback
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default minimum key size of 2048 bits");
                return 2048; // Default fallback
            }
        }

        private async Task<AuditControlResult> RunCryptoAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            
            // Read minimum key size from parameters.json
            var minKeySize = GetMinimumKeySizeFromParameters();
            
            // The expected result includes the configured minimum, so the report shows the
            // threshold that was actually applied.
            var result = new AuditControlResult
            {
                ControlId = "CA-CRYPTO-001",
                ControlName = "CA Certificate Key Size Validation",
                Severity = Severity.High,
                ExpectedResult = $"CA certificate key size should be at least {minKeySize} bits",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Retrieve the actual CA certificate from Active Directory
                var certificateBytes = await RetrieveCACertificateFromAD(ca.Name);
                
                // This control always fetches the certificate from Active Directory and never uses
                // the saved copy. Finding no certificate gives Error.
                if (certificateBytes == null || certificateBytes.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from Active Directory.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the certificate
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateBytes);
                
                // For an RSA key this is the modulus length in bits, for an elliptic-curve key the
                // curve size. For example, 4096 >= 2048 is compliant and 1024 is not.
                using var publicKey = (System.Security.Cryptography.AsymmetricAlgorithm?)certificate.PublicKey.GetRSAPublicKey()
                    ?? (System.Security.Cryptography.AsymmetricAlgorithm?)certificate.PublicKey.GetDSAPublicKey() ?? certificate.PublicKey.GetECDsaPublicKey()
                    ?? throw new NotSupportedException($"Unsupported public key algorithm {certificate.PublicKey.Oid.FriendlyName}");
                // A DSA key reports the length of its p parameter. Any other algorithm throws
                // NotSupportedException, which the catch turns into an Error result. The key
                // object is disposed when the method ends.
                var keySize = publicKey.KeySize;
                var subject = certificate.Subject;
                var issuer = certificate.Issuer;
                var thumbprint = certificate.Thumbprint;
                var validFrom = certificate.NotBefore;
                var validTo = certificate.NotAfter;
                
                // The comparison includes the minimum itself. A 2048-bit key passes a 2048
                // minimum, while 1024 fails it.
                var isCompliant = keySize >= minKeySize;

                // Save the certificate to Audit-Results folder for future reference
                await SaveCACertificateToAuditResults(ca.Name, certificateBytes);

                // Build detailed evidence
                var evidenceBuilder = new StringBuilder();
                // The certificate is written to disk before the evidence is built. If that save
                // throws, the whole control reports Error even though the key size was already
                // measured.
                evidenceBuilder.AppendLine($"CA Certificate Details:");
                evidenceBuilder.AppendLine($"  Subject: {subject}");
                evidenceBuilder.AppendLine($"  Issuer: {issuer}");
                evidenceBuilder.AppendLine($"  Thumbprint: {thumbprint}");
                // NotBefore and NotAfter are in local time, and only the date part is printed.
                evidenceBuilder.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Key Size: {keySize} bits");
                evidenceBuilder.AppendLine($"  Minimum Required: {minKeySize} bits (from parameters.json)");
                evidenceBuilder.AppendLine($"  Compliant: {(isCompliant ? "YES" : "NO")}");
                evidenceBuilder.AppendLine();
                // This path is written out here and not returned by the save call, so it has to
                // match the file name SaveCACertificateToAuditResults uses and the "CA-CRYPTO-001"
                // test in GetExistingCACertificate.
                evidenceBuilder.AppendLine($"Certificate saved to: Audit-Results/CA-CRYPTO-001-{ca.Name}.cer");

                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Only the key size decides the status. Validity dates and issuer appear in the
                // evidence but are not checked.
                if (isCompliant)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = $"CA certificate key size meets the minimum {minKeySize}-bit requirement for cryptographic security.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = $"Reissue CA certificate with minimum {minKeySize}-bit key size for cryptographic security.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // This catches parsing failures, unsupported key algorithms and save errors alike,
                // and reports them all as Error with the exception message.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate key size: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Looks for the CA's cACertificate attribute under the Configuration partition of the
        /// domain given by the domain service.
        /// </summary>
        private async Task<byte[]> RetrieveCACertificateFromAD(string caName)
        {
            // Use centralized domain service
            var domainComponents = _domainService.GetDomainComponents();

            // Common LDAP paths for CA certificates - try both common CA naming patterns
            var possiblePaths = new[]
            {
                $"LDAP://CN={caName},CN=Certification Authorities,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}",
                $"LDAP://CN={caName},CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}",
                $"LDAP://CN={caName.ToUpper()},CN=Certification Authorities,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}",
                $"LDAP://CN={caName.ToUpper()},CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}",
                $"LDAP://CN={caName.ToLower()},CN=Certification Authorities,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}",
                $"LDAP://CN={caName.ToLower()},CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,{domainComponents}"
            };

            // Six paths are tried in order: the name as given, then in upper case, then in lower
            // case, each first under Certification Authorities and then under Enrollment Services.
            // The first path that yields bytes wins.
            foreach (var path in possiblePaths)
            {
                try
                {
                    Console.WriteLine($"Trying LDAP path: {path}");
                    // DirectoryEntry binds on first property access, so a missing object or an
                    // LDAP error surfaces at the next line and is handled by the catch, which
                    // moves on to the next path.
                    using var entry = new DirectoryEntry(path);
                    
                    // Check if the object exists first
                    if (entry.Properties["cACertificate"]?.Value == null)
                    {
                        Console.WriteLine($"CA object '{caName}' not found or missing cACertificate attribute at this location");
                        continue;
                    }
                    
                    // A renewed CA holds several certificates in the attribute, and Value is then
                    // an object[]; the certificate valid longest is the CA's current one.
                    var value = entry.Properties["cACertificate"].Value;
                    // A single-valued attribute arrives as byte[]. A multi-valued one is reduced
                    // to the certificate with the latest NotAfter, so when one certificate expires
                    // later than another, the later one is returned. An empty list makes MaxBy
                    // return null.
                    var certificateData = value as byte[] ?? (value as object[])?.OfType<byte[]>().MaxBy(bytes =>
                    {
                        // Each candidate is loaded only to read its end date and is disposed right
                        // after. A candidate that fails to load throws, and that path is abandoned
                        // through the catch.
                        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(bytes);
                        return certificate.NotAfter;
                    });
                    
                    if (certificateData != null && certificateData.Length > 0)
                    {
                        Console.WriteLine($"Successfully retrieved certificate for CA '{caName}' from: {path}");
                        return certificateData;
                    }
                    else
                    {
                        // Reached when the attribute held no byte data. The loop then goes on to
                        // the next path.
                        Console.WriteLine($"No certificate data found for CA '{caName}' at this location");
                    }
                }
                catch (Exception ex)
                {
                    // Errors on one path are logged and do not stop the search.
                    Console.WriteLine($"Failed to retrieve certificate from '{path}': {ex.Message}");
                    continue;
                }
            }

            Console.WriteLine($"Failed to retrieve certificate for CA '{caName}' from any location");
            // Null is returned after all six paths fail. Callers treat null and empty arrays the
            // same way, as "not found".
            return null;
        }

        /// <summary>
        /// Get existing CA certificate from Audit-Results folder if available
        /// </summary>
        private async Task<byte[]?> GetExistingCACertificate(string caName)
        {
            try
            {
                // The Audit-Results folder is resolved against the current working directory, just
                // like parameters.json.
                var auditResultsPath = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                
                if (!Directory.Exists(auditResultsPath))
                {
                    return null;
                }
                
                // The pattern matches any control's saved certificate whose file name ends with a
                // hyphen, the CA name and ".cer".
                var existingFiles = Directory.GetFiles(auditResultsPath, $"*-{caName}.cer");
                
                if (!existingFiles.Any())
                {
                    return null;
                }
                
                // Prefer the CA-CRYPTO-001 certificate file
                var certFile = existingFiles.FirstOrDefault(f => f.Contains("CA-CRYPTO-001"));
                if (certFile != null)
                {
                    return await File.ReadAllBytesAsync(certFile);
                }
                
                // If no CA-CRYPTO-001 file, use any available certificate file
                return await File.ReadAllBytesAsync(existingFiles.First());
            }
            catch (Exception ex)
            {
                // Errors are logged and give null, so IsRootCertificateAuthority falls back to
                // fetching the certificate from Active Directory.
                Console.WriteLine($"Warning: Failed to read existing certificate for {caName}: {ex.Message}");
                return null;
            }
        }
    }
}
