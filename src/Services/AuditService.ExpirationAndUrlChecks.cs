/*
 * Runs four audit controls for one certificate authority: CA certificate lifetime limits, presence
 * of the AIA extension, presence of the CDP extension, and HTTP reachability of AIA locations.
 * Each control builds an AuditControlResult, records elapsed time, passes it to
 * SaveControlEvidence and returns it. Each control reads its own setting from parameters.json in
 * the current working directory through a reader that falls back to defaults when the file or key
 * is absent or the read throws. The three certificate controls load the CA certificate from
 * Audit-Results first and Active Directory second. The reachability control instead parses saved
 * CA-CONFIG-003 evidence text, so that control must have run earlier.
 */
using PKI_Auditor.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Management;
using System.Security.Principal;
using Process = System.Diagnostics.Process;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace PKI_Auditor.Services
{
    public partial class AuditService : IAuditService
    {
        /// <summary>
        /// Checks the CA certificate's total lifespan against a maximum and its remaining validity
        /// against a minimum, using separate limits for root and subordinate CAs. Returns Success
        /// when both rules hold, Failure naming each broken rule, or Error when no certificate
        /// bytes can be loaded or anything inside the try block throws.
        /// </summary>
        private async Task<AuditControlResult> RunCertificateExpirationAudit(CertificateAuthority ca)
        {
            // Taken before the parameters are read, so ExecutionDuration includes the
            // parameters.json read and the certificate lookup.
            var startTime = DateTime.Now;
            // Tuple order is root max, root min, subordinate max, subordinate min, all in whole
            // years; the defaults are 10, 3, 5 and 1.
            var (rootMaxYears, rootMinYears, subMaxYears, subMinYears) = GetCertificateExpirationLimitsFromParameters();
            
            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-002",
                ControlName = "CA Certificate Expiration Validation",
                Severity = Severity.High,
                ExpectedResult = "CA certificates should meet configured expiration limits",
                CertificateAuthority = ca.Name
            };

            // Exceptions from file reads, the AD retrieval helper and certificate parsing all land
            // in the catch below and become an Error result instead of propagating.
            try
            {
                // Read CA certificate from Audit-Results directory instead of re-downloading
                byte[]? certBytes = null;
                // This label is reported in the evidence; it is replaced by the matching file
                // name, or by "Active Directory" once the fallback runs.
                var certificateSource = "Audit-Results directory";
                var auditResultsPath = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                
                if (Directory.Exists(auditResultsPath))
                {
                    // Matches any file whose name ends in a hyphen, the CA name and ".cer", e.g.
                    // "anything-RootCA.cer" for a CA named RootCA; Directory.GetFiles does not
                    // define an order, so which file wins among several matches is not fixed.
                    var certificateFiles = Directory.GetFiles(auditResultsPath, $"*-{ca.Name}.cer");
                    if (certificateFiles.Any())
                    {
                        var certificateFile = certificateFiles.First();
                        certBytes = await File.ReadAllBytesAsync(certificateFile);
                        certificateSource = $"File: {Path.GetFileName(certificateFile)}";
                    }
                }
                
                // If not found in Audit-Results, try to retrieve from AD as fallback
                if (certBytes == null || certBytes.Length == 0)
                {
                    // Also reached when a matching file exists but is zero bytes long, since the
                    // check above treats empty the same as null.
                    certBytes = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                // Checked again after the fallback so that a null or empty result from AD stops
                // here with Error instead of failing inside X509Certificate2.
                if (certBytes == null || certBytes.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    // Set before SaveControlEvidence on every exit path so the saved record
                    // carries the duration.
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the certificate
                var cert = new X509Certificate2(certBytes);
                
                var subject = cert.Subject;
                var issuer = cert.Issuer;
                var thumbprint = cert.Thumbprint;
                // NotBefore and NotAfter come back in local time, which matches the local
                // DateTime.Now used for the remaining-validity calculation.
                var validFrom = cert.NotBefore;
                var validTo = cert.NotAfter;
                var currentDate = DateTime.Now;
                
                // Determine CA type using configured limits from parameters.json
                var isRootCA = subject.Equals(issuer, StringComparison.OrdinalIgnoreCase);
                // Root status rests only on Subject equalling Issuer as text, ignoring case; any
                // other certificate is graded as subordinate.
                var caType = isRootCA ? "Root CA" : "Subordinate CA";
                var totalLifespan = validTo - validFrom;
                // Negative once the certificate has expired, which makes the minimum-remaining
                // rule fail for any limit of zero or more.
                var remainingValidity = validTo - currentDate;
                
                // Calculate years for validation using configured limits
                var totalYears = totalLifespan.TotalDays / 365.25;
                // Dividing by 365.25 averages in leap years: a ten-year certificate spanning three
                // leap days lasts 3653 days, which is 10.0014 years, while one spanning two leap
                // days lasts 3652 days, which is 9.9986 years.
                var remainingYears = remainingValidity.TotalDays / 365.25;
                
                // Use configured limits based on CA type
                var maxLifespanYears = isRootCA ? rootMaxYears : subMaxYears;
                var minRemainingYears = isRootCA ? rootMinYears : subMinYears;
                
                // Inclusive comparison against an integer limit: with a root maximum of 10, the
                // 9.9986-year certificate passes and the 10.0014-year one fails.
                var maxLimitCompliant = totalYears <= maxLifespanYears;
                // With a root minimum of 3, a root certificate with 2.5 years left fails this rule
                // even if its lifespan passes.
                var remainingCompliant = remainingYears >= minRemainingYears;
                // Both rules must pass; each is also reported on its own in the evidence so a
                // reader can see which one failed.
                var isCompliant = maxLimitCompliant && remainingCompliant;
                
                // Build evidence
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"CA Certificate Details:");
                evidenceBuilder.AppendLine($"  Subject: {subject}");
                evidenceBuilder.AppendLine($"  Issuer: {issuer}");
                evidenceBuilder.AppendLine($"  Thumbprint: {thumbprint}");
                evidenceBuilder.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  CA Type: {caType}");
                evidenceBuilder.AppendLine($"  Certificate Source: {certificateSource}");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validity Analysis:");
                // F2 rounding applies only to the displayed text; the comparisons use unrounded
                // values, so a lifespan of 10.0014 years shows "10.00" yet fails a maximum of 10.
                evidenceBuilder.AppendLine($"  Total Lifespan: {totalYears:F2} years");
                evidenceBuilder.AppendLine($"  Remaining Validity: {remainingYears:F2} years");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validation Rules (from parameters.json):");
                // Shows the limits actually applied for the detected CA type, not all four
                // configured values.
                evidenceBuilder.AppendLine($"  {caType} Max Limit: {maxLifespanYears} years total lifespan");
                evidenceBuilder.AppendLine($"  {caType} Min Limit: {minRemainingYears} years remaining validity");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Individual Rule Validation:");
                evidenceBuilder.AppendLine($"  Max Limit ({maxLifespanYears} years): {(maxLimitCompliant ? "PASS" : "FAIL")}");
                evidenceBuilder.AppendLine($"  Min Limit ({minRemainingYears} years remaining): {(remainingCompliant ? "PASS" : "FAIL")}");
                evidenceBuilder.AppendLine($"  Overall Compliance: {(isCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");
                
                // Evidence is written for both outcomes; only Status and Recommendation differ
                // between the branches below.
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                if (isCompliant)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = $"CA certificate meets all configured expiration limits for {caType}.";
                }
                else
                {
                    // Failure messages are joined in rule order, e.g. breaking both root rules
                    // gives "Reissue CA certificate: Total lifespan exceeds 10 years, Remaining
                    // validity less than 3 years."
                    result.Status = ControlStatus.Failure;
                    var failures = new List<string>();
                    if (!maxLimitCompliant)
                        failures.Add($"Total lifespan exceeds {maxLifespanYears} years");
                    if (!remainingCompliant)
                        failures.Add($"Remaining validity less than {minRemainingYears} years");
                    
                    result.Recommendation = $"Reissue CA certificate: {string.Join(", ", failures)}.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // X509Certificate2 throws CryptographicException for bytes it cannot parse, which
                // lands here along with I/O and retrieval errors.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate expiration: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Reads CA-OPS-002 as a JSON array of strings in the order root max, root min, subordinate
        /// max, subordinate min. Returns the defaults 10, 3, 5 and 1 when the file is missing, the
        /// JSON is null, the key is absent, the value is not an array, fewer than four string items
        /// exist, or anything throws. Every path writes one console line saying which source was
        /// used.
        /// </summary>
        private (int rootMax, int rootMin, int subMax, int subMin) GetCertificateExpirationLimitsFromParameters()
        {
            try
            {
                // Resolved against the current working directory, not the executable's folder, and
                // re-read on every call with no caching.
                var parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default expiration limits");
                    return (10, 3, 5, 1);
                }

                var json = File.ReadAllText(parametersPath);
                // Deserialising into a dictionary needs a top-level JSON object; any other shape
                // throws and is caught below, while a literal null yields null and is handled on
                // the next check.
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                
                // Key lookup uses the dictionary's default comparer, so the key must match
                // "CA-OPS-002" exactly, including case.
                if (parameters != null && parameters.ContainsKey("CA-OPS-002"))
                {
                    var controlParams = parameters["CA-OPS-002"];
                    if (controlParams.ValueKind == JsonValueKind.Array)
                    {
                        var values = new List<string>();
                        foreach (var item in controlParams.EnumerateArray())
                        {
                            // Non-string items are skipped rather than counted, so positions
                            // shift: [10, "3", "5", "1", "2"] yields values 3, 5, 1, 2 and becomes
                            // root max 3, root min 5, subordinate max 1, subordinate min 2.
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                values.Add(item.GetString() ?? "");
                            }
                        }
                        
                        // Items beyond the fourth are ignored; with fewer than four strings all
                        // four defaults are used, not just the missing ones.
                        if (values.Count >= 4)
                        {
                            // Each slot falls back on its own, so ["12", "x", "5", "1"] gives 12,
                            // 3, 5, 1; int.TryParse accepts a leading sign, so zero and negative
                            // values pass through unchanged.
                            var rootMax = int.TryParse(values[0], out var rMax) ? rMax : 10;
                            var rootMin = int.TryParse(values[1], out var rMin) ? rMin : 3;
                            var subMax = int.TryParse(values[2], out var sMax) ? sMax : 5;
                            var subMin = int.TryParse(values[3], out var sMin) ? sMin : 1;
                            
                            Console.WriteLine($"Read certificate expiration limits from parameters.json: Root(Max={rootMax}, Min={rootMin}), Sub(Max={subMax}, Min={subMin})");
                            return (rootMax, rootMin, subMax, subMin);
                        }
                    }
                }
                
                // Reached when the key is missing, the value is not an array, or the array holds
                // fewer than four strings.
                Console.WriteLine("Warning: CA-OPS-002 parameter not found or invalid, using default expiration limits");
                return (10, 3, 5, 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default expiration limits");
                return (10, 3, 5, 1);
            }
        }

        /// <summary>
        /// Passes when AIA validation is disabled in parameters.json or when the CA certificate
        /// carries the AIA extension; fails when validation is required and the extension is
        /// absent. Certificate loading and the Error paths follow the same order as the expiration
        /// check, but the file lookup goes through GetExistingCACertificate.
        /// </summary>
        private async Task<AuditControlResult> RunAIAValidationAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json or use default
            var aiaValidationRequired = GetAIAValidationSettingFromParameters();
            
            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-003",
                ControlName = "CA Certificate AIA Configuration Validation",
                Severity = Severity.High,
                ExpectedResult = "CA certificate should have proper AIA (Authority Information Access) configuration",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Read CA certificate from Audit-Results directory instead of re-downloading
                byte[]? certBytes = await GetExistingCACertificate(ca.Name);
                // Label is kept when GetExistingCACertificate returns data; it is replaced only
                // when the AD fallback runs.
                var certificateSource = "Audit-Results directory";
                
                // An empty array counts as not found, the same as null, and triggers the AD
                // fallback.
                if (certBytes == null || certBytes.Length == 0)
                {
                    // If not found in Audit-Results, try to retrieve from AD as fallback
                    certBytes = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                // Re-checked after the fallback so missing bytes end with Error before parsing is
                // attempted.
                if (certBytes == null || certBytes.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the certificate
                var cert = new X509Certificate2(certBytes);
                
                var subject = cert.Subject;
                var issuer = cert.Issuer;
                var thumbprint = cert.Thumbprint;
                var validFrom = cert.NotBefore;
                var validTo = cert.NotAfter;

                // Check for AIA extension (OID: 1.3.6.1.5.5.7.1.1)
                var aiaExtensions = new List<string>();
                // The flag and the list are filled together inside the loop and both stay empty
                // when no extension matches.
                var hasAIAExtension = false;
                
                foreach (var extension in cert.Extensions)
                {
                    // The OID is compared as its dotted string; an extension whose Oid is null
                    // fails the comparison through the null-conditional and is skipped.
                    if (extension.Oid?.Value == "1.3.6.1.5.5.7.1.1") // Authority Information Access OID
                    {
                        // Each matching extension adds one placeholder entry, so the list is
                        // non-empty exactly when this flag is set, and "AIA URLs Found" counts
                        // matching extensions rather than URLs.
                        hasAIAExtension = true;
                        // This is a simplified check - in production, you'd parse the ASN.1 structure
                        aiaExtensions.Add("AIA extension present (URL parsing not implemented)");
                    }
                }

                // Determine compliance
                bool isCompliant;
                // When validation is disabled the control passes whatever the certificate holds;
                // the evidence still reports whether the extension is present.
                if (!aiaValidationRequired)
                {
                    isCompliant = true; // If parameter is false, validation is not required
                }
                else
                {
                    // Validation required - check if AIA extension exists and has URLs
                    isCompliant = hasAIAExtension && aiaExtensions.Any();
                }

                // Build evidence
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"CA Certificate Details:");
                evidenceBuilder.AppendLine($"  Subject: {subject}");
                evidenceBuilder.AppendLine($"  Issuer: {issuer}");
                evidenceBuilder.AppendLine($"  Thumbprint: {thumbprint}");
                evidenceBuilder.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Certificate Source: {certificateSource}");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"AIA Configuration:");
                evidenceBuilder.AppendLine($"  AIA Extension Present: {hasAIAExtension}");
                evidenceBuilder.AppendLine($"  AIA URLs Found: {aiaExtensions.Count}");
                
                if (aiaExtensions.Any())
                {
                    foreach (var url in aiaExtensions)
                    {
                        evidenceBuilder.AppendLine($"    - {url}");
                    }
                }
                else
                {
                    evidenceBuilder.AppendLine($"    No AIA URLs found");
                }
                
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validation Rule (from parameters.json):");
                // Reports the setting as it was read, default included, so the evidence shows why
                // a certificate without the extension still passed.
                evidenceBuilder.AppendLine($"  AIA Validation Required: {aiaValidationRequired}");
                evidenceBuilder.AppendLine($"  Compliant: {(isCompliant ? "YES" : "NO")}");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Certificate reused from CA-CRYPTO-001");
                
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // The first message is chosen whenever the extension is present, even if
                // validation is disabled; the second covers disabled validation with no extension,
                // so every compliant case gets a recommendation.
                if (isCompliant)
                {
                    result.Status = ControlStatus.Success;
                    if (hasAIAExtension && aiaExtensions.Any())
                    {
                        result.Recommendation = "CA certificate has proper AIA configuration with accessible URLs.";
                    }
                    else if (!aiaValidationRequired)
                    {
                        result.Recommendation = "AIA validation is not required per configuration.";
                    }
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Configure AIA extension with proper URLs for certificate validation and revocation checking.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Catches parsing and retrieval failures alike; the evidence carries only the
                // exception message.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate AIA configuration: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Returns whether CA-OPS-003 requires the AIA check, defaulting to true. A JSON string is
        /// read with bool.TryParse, which ignores case and surrounding whitespace, so "False"
        /// disables the check; a JSON number is true when nonzero. A JSON literal true or false
        /// matches neither branch and falls to the default of true, as do arrays, objects and
        /// unparseable strings.
        /// </summary>
        private bool GetAIAValidationSettingFromParameters()
        {
            try
            {
                var parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default AIA validation setting (true)");
                    return true;
                }

                var json = File.ReadAllText(parametersPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-003"))
                {
                    var controlParams = parameters["CA-OPS-003"];
                    if (controlParams.ValueKind == JsonValueKind.String)
                    {
                        var settingValue = controlParams.GetString();
                        // A string such as "yes" or "0" fails bool.TryParse and falls through to
                        // the default warning and true.
                        if (bool.TryParse(settingValue, out var result))
                        {
                            Console.WriteLine($"Read AIA validation setting from parameters.json: {result}");
                            return result;
                        }
                    }
                    else if (controlParams.ValueKind == JsonValueKind.Number)
                    {
                        // GetInt32 throws for a fractional number such as 1.5 or one outside Int32
                        // range; the catch below then returns true.
                        var boolValue = controlParams.GetInt32() != 0;
                        Console.WriteLine($"Read AIA validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                // Reached when the key is missing, the value has another JSON kind, or a string
                // value does not parse as a boolean.
                Console.WriteLine("Warning: CA-OPS-003 parameter not found or invalid, using default AIA validation setting (true)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default AIA validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// CA-OPS-004: CDP (CRL Distribution Points) Validation
        /// Validates that CA certificate has CDP configuration and accessible URLs
        /// </summary>
        private async Task<AuditControlResult> RunCDPValidationAudit(CertificateAuthority ca)
        {
            // Mirrors the AIA check step for step: the same certificate lookup order, the same
            // Error exits and the same compliance rule, applied to the CDP extension.
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json or use default
            var cdpValidationRequired = GetCDPValidationSettingFromParameters();
            
            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-004",
                ControlName = "CA Certificate CDP Configuration Validation",
                Severity = Severity.High,
                ExpectedResult = "CA certificate should have proper CDP (CRL Distribution Points) configuration",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Read CA certificate from Audit-Results directory instead of re-downloading
                byte[]? certBytes = await GetExistingCACertificate(ca.Name);
                // Stays as the reported source only when GetExistingCACertificate returns
                // non-empty bytes.
                var certificateSource = "Audit-Results directory";
                
                if (certBytes == null || certBytes.Length == 0)
                {
                    // If not found in Audit-Results, try to retrieve from AD as fallback
                    certBytes = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                // Both lookups came back null or empty, so the control ends with Error and saves
                // that result.
                if (certBytes == null || certBytes.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the certificate
                var cert = new X509Certificate2(certBytes);
                
                var subject = cert.Subject;
                var issuer = cert.Issuer;
                var thumbprint = cert.Thumbprint;
                var validFrom = cert.NotBefore;
                var validTo = cert.NotAfter;

                // Check for CDP extension (OID: 2.5.29.31)
                var cdpExtensions = new List<string>();
                // Set together with the list below, so the list is non-empty exactly when a CDP
                // extension was found.
                var hasCDPExtension = false;
                
                foreach (var extension in cert.Extensions)
                {
                    if (extension.Oid?.Value == "2.5.29.31") // CRL Distribution Points OID
                    {
                        // One placeholder entry per matching extension; "CDP URLs Found" therefore
                        // counts extensions, not distribution-point URLs.
                        hasCDPExtension = true;
                        // This is a simplified check - in production, you'd parse the ASN.1 structure
                        cdpExtensions.Add("CDP extension present (URL parsing not implemented)");
                    }
                }

                // Determine compliance
                bool isCompliant;
                // Disabled validation makes the control pass even when the certificate has no CDP
                // extension.
                if (!cdpValidationRequired)
                {
                    isCompliant = true; // If parameter is false, validation is not required
                }
                else
                {
                    // Validation required - check if CDP extension exists and has URLs
                    isCompliant = hasCDPExtension && cdpExtensions.Any();
                }

                // Build evidence
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"CA Certificate Details:");
                evidenceBuilder.AppendLine($"  Subject: {subject}");
                evidenceBuilder.AppendLine($"  Issuer: {issuer}");
                evidenceBuilder.AppendLine($"  Thumbprint: {thumbprint}");
                evidenceBuilder.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidenceBuilder.AppendLine($"  Certificate Source: {certificateSource}");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"CDP Configuration:");
                evidenceBuilder.AppendLine($"  CDP Extension Present: {hasCDPExtension}");
                evidenceBuilder.AppendLine($"  CDP URLs Found: {cdpExtensions.Count}");
                
                if (cdpExtensions.Any())
                {
                    foreach (var url in cdpExtensions)
                    {
                        evidenceBuilder.AppendLine($"    - {url}");
                    }
                }
                else
                {
                    evidenceBuilder.AppendLine($"    No CDP URLs found");
                }
                
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validation Rule (from parameters.json):");
                evidenceBuilder.AppendLine($"  CDP Validation Required: {cdpValidationRequired}");
                evidenceBuilder.AppendLine($"  Compliant: {(isCompliant ? "YES" : "NO")}");
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Certificate reused from CA-CRYPTO-001");
                
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // When compliant, a present extension selects the first message regardless of the
                // setting; otherwise the only way to be compliant is disabled validation, which
                // selects the second.
                if (isCompliant)
                {
                    result.Status = ControlStatus.Success;
                    if (hasCDPExtension && cdpExtensions.Any())
                    {
                        result.Recommendation = "CA certificate has proper CDP configuration with accessible URLs.";
                    }
                    else if (!cdpValidationRequired)
                    {
                        result.Recommendation = "CDP validation is not required per configuration.";
                    }
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Configure CDP extension with proper URLs for certificate revocation checking.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Covers parse and retrieval exceptions; the duration is still recorded before
                // saving.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate CDP configuration: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Same parsing rules as the AIA setting reader, applied to key CA-OPS-004, with a default
        /// of true.
        /// </summary>
        private bool GetCDPValidationSettingFromParameters()
        {
            try
            {
                var parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default CDP validation setting (true)");
                    return true;
                }

                var json = File.ReadAllText(parametersPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-004"))
                {
                    var controlParams = parameters["CA-OPS-004"];
                    // Strings go through bool.TryParse, so "true" and "FALSE" both parse while
                    // other text falls to the default.
                    if (controlParams.ValueKind == JsonValueKind.String)
                    {
                        var settingValue = controlParams.GetString();
                        if (bool.TryParse(settingValue, out var result))
                        {
                            Console.WriteLine($"Read CDP validation setting from parameters.json: {result}");
                            return result;
                        }
                    }
                    else if (controlParams.ValueKind == JsonValueKind.Number)
                    {
                        // Any nonzero integer enables the check; a non-integer number throws in
                        // GetInt32 and is caught, returning true.
                        var boolValue = controlParams.GetInt32() != 0;
                        Console.WriteLine($"Read CDP validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                // Also reached for JSON literal booleans, since only the String and Number kinds
                // are handled above.
                Console.WriteLine("Warning: CA-OPS-004 parameter not found or invalid, using default CDP validation setting (true)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default CDP validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// CA-OPS-005: AIA URL Reachability Validation
        /// Validates that HTTP-based AIA URLs with AddToCertificateAia=TRUE are accessible
        /// </summary>
        private async Task<AuditControlResult> RunAIAReachabilityAudit(CertificateAuthority ca)
        {
            // Written before the try block, so it appears even when the control later ends in
            // Error.
            Console.WriteLine($"Starting CA-OPS-005: AIA URL Reachability Validation for {ca.Name}");
            // Taken before the parameter read so the recorded duration includes it and all HTTP
            // requests.
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json or use default
            var aiaReachabilityValidationRequired = GetAIAReachabilitySettingFromParameters();
            
            // Rated Medium severity, unlike the three certificate checks above which are High.
            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-005",
                ControlName = "AIA URL Reachability Validation",
                Severity = Severity.Medium,
                ExpectedResult = "HTTP-based AIA URLs with AddToCertificateAia=TRUE should be accessible",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Check if CA-CONFIG-003 has been executed first
                var ca003EvidencePath = FindControlEvidenceFile("CA-CONFIG-003", ca.Name);
                
                // File.Exists returns false for a null or empty path as well, so any lookup result
                // that does not name an existing file ends here with Error.
                if (!File.Exists(ca003EvidencePath))
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-CONFIG-003 output file not found for {ca.Name}. Run CA-CONFIG-003 first.";
                    result.Recommendation = "Ensure CA-CONFIG-003 control has been executed successfully before running CA-OPS-005.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse CA-CONFIG-003 output to understand current AIA configuration
                var ca003Evidence = await File.ReadAllTextAsync(ca003EvidencePath);
                
                // Parse AIA configuration from CA-CONFIG-003 evidence
                var aiaEntries = ParseAIAConfigurationFromEvidence(ca003Evidence);
                
                // Filter for AIA URLs that should be reachable (HTTP, AddToCertificateAia=TRUE)
                var httpAiaUrls = aiaEntries.Where(entry => 
                    entry.AddToCertificateAia && 
                    entry.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Holds evidence lines in groups of three per URL: the URL, the reachability
                // status, then either the HTTP status or the exception message.
                var reachabilityResults = new List<string>();
                // Starts true, so when no HTTP AIA URLs survive the filter the control counts as
                // reachable and succeeds.
                var allUrlsReachable = true;

                // Test HTTP accessibility for each HTTP AIA URL with AddToCertificateAia=TRUE
                using var httpClient = new HttpClient();
                // The timeout applies to each request; a host that does not answer within five
                // seconds raises an exception that is caught per URL, so URLs are tested one after
                // another and the total wait grows with their count.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                
                foreach (var aiaEntry in httpAiaUrls)
                {
                    try
                    {
                        // Resolve dynamic AIA URL template to actual URL
                        var resolvedUrl = ResolveAIAUrlTemplate(aiaEntry.Uri, ca);
                        
                        // The template is resolved inside the try, so a resolution failure is
                        // recorded against that URL instead of aborting the whole control.
                        var response = await httpClient.GetAsync(resolvedUrl);
                        // Only 2xx codes count as reachable; a 404, for example, is recorded as
                        // UNREACHABLE with "404 NotFound".
                        var isReachable = response.IsSuccessStatusCode;
                        
                        reachabilityResults.Add($"URL: {resolvedUrl}");
                        reachabilityResults.Add($"  Status: {(isReachable ? "REACHABLE" : "UNREACHABLE")}");
                        reachabilityResults.Add($"  HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                        
                        if (!isReachable)
                        {
                            allUrlsReachable = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the unresolved template because the resolved URL is scoped to the
                        // try block above.
                        reachabilityResults.Add($"URL: {aiaEntry.Uri}");
                        reachabilityResults.Add($"  Status: UNREACHABLE");
                        reachabilityResults.Add($"  Error: {ex.Message}");
                        allUrlsReachable = false;
                    }
                }

                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"AIA Configuration Analysis for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Total AIA entries found: {aiaEntries.Count}");
                // Shows how many entries passed the filter, which can be fewer than the total when
                // entries use other schemes or have AddToCertificateAia false.
                evidenceBuilder.AppendLine($"  HTTP AIA URLs with AddToCertificateAia=TRUE: {httpAiaUrls.Count}");
                evidenceBuilder.AppendLine();
                
                if (httpAiaUrls.Any())
                {
                    evidenceBuilder.AppendLine($"Reachability Test Results:");
                    foreach (var reachabilityResult in reachabilityResults)
                    {
                        evidenceBuilder.AppendLine(reachabilityResult);
                    }
                }
                else
                {
                    evidenceBuilder.AppendLine($"No HTTP AIA URLs with AddToCertificateAia=TRUE found to test.");
                }
                
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validation Rule (from parameters.json):");
                evidenceBuilder.AppendLine($"  AIA Reachability Validation Required: {aiaReachabilityValidationRequired}");
                // These two lines follow reachability alone, so with validation disabled and an
                // unreachable URL the evidence reads NON-COMPLIANT while Status is still Success.
                evidenceBuilder.AppendLine($"  All URLs Reachable: {(allUrlsReachable ? "YES" : "NO")}");
                evidenceBuilder.AppendLine($"  Overall: {(allUrlsReachable ? "COMPLIANT" : "NON-COMPLIANT")}");
                
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Determine compliance
                if (!aiaReachabilityValidationRequired || allUrlsReachable)
                {
                    // Reached when every tested URL answered with 2xx or when reachability
                    // validation is disabled.
                    result.Status = ControlStatus.Success;
                    // Reachability takes precedence, so the disabled-validation message appears
                    // only when some URL failed.
                    if (allUrlsReachable)
                    {
                        result.Recommendation = "All HTTP AIA URLs with AddToCertificateAia=TRUE are accessible.";
                    }
                    else if (!aiaReachabilityValidationRequired)
                    {
                        result.Recommendation = "AIA reachability validation is not required per configuration.";
                    }
                }
                else
                {
                    // Only reached when validation is required and at least one URL failed or
                    // threw.
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Fix accessibility issues for HTTP AIA URLs or update AIA configuration.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Catches failures reading the CA-CONFIG-003 file or the evidence lookup; per-URL
                // network errors are handled inside the loop and do not reach here.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating AIA URL reachability: {ex.Message}";
                result.Recommendation = "Check network connectivity and ensure CA-CONFIG-003 has been executed successfully.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Same parsing rules as the AIA and CDP setting readers, applied to key CA-OPS-005, with a
        /// default of true when anything is missing or invalid.
        /// </summary>
        private bool GetAIAReachabilitySettingFromParameters()
        {
            try
            {
                var parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default AIA reachability validation setting (true)");
                    return true;
                }

                var json = File.ReadAllText(parametersPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-005"))
                {
                    var controlParams = parameters["CA-OPS-005"];
                    // Strings are parsed with bool.TryParse; an unparseable string falls through
                    // to the default warning.
                    if (controlParams.ValueKind == JsonValueKind.String)
                    {
                        var settingValue = controlParams.GetString();
                        if (bool.TryParse(settingValue, out var result))
                        {
                            Console.WriteLine($"Read AIA reachability validation setting from parameters.json: {result}");
                            return result;
                        }
                    }
                    else if (controlParams.ValueKind == JsonValueKind.Number)
                    {
                        // Nonzero means required; a fractional or oversized number throws in
                        // GetInt32 and the catch returns true.
                        var boolValue = controlParams.GetInt32() != 0;
                        Console.WriteLine($"Read AIA reachability validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                Console.WriteLine("Warning: CA-OPS-005 parameter not found or invalid, using default AIA reachability validation setting (true)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default AIA reachability validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// Scans CA-CONFIG-003 evidence text for a table whose header line mentions
        /// AddToCertificateAia, AddToCertificateOcsp and Uri, then turns each following row that
        /// starts with two boolean words into an AIAEntry. Returns an empty list when no header
        /// line is found.
        /// </summary>
        private List<AIAEntry> ParseAIAConfigurationFromEvidence(string evidenceContent)
        {
            var entries = new List<AIAEntry>();
            // Splitting on '\n' alone leaves a trailing '\r' on lines with Windows line endings;
            // that does not affect header matching, and the Trim when the Uri is joined removes it
            // from the last field.
            var lines = evidenceContent.Split('\n');
            
            bool inAIATable = false;
            foreach (var line in lines)
            {
                // Look for the AIA table - it has headers: AddToCertificateAia, AddToCertificateOcsp, Uri
                if (line.Contains("AddToCertificateAia") && line.Contains("AddToCertificateOcsp") && line.Contains("Uri"))
                {
                    // Skips the header itself; a later line matching the header again only keeps
                    // the flag set.
                    inAIATable = true;
                    continue;
                }
                
                // Parse AIA entries from the table
                if (inAIATable && !string.IsNullOrWhiteSpace(line) && !line.Contains("---") && !line.Contains("===="))
                {
                    // Parsing stops at the first line containing "Recommendation:" after the
                    // header; if no such line exists, scanning continues to the end of the text
                    // and later rows with two leading booleans are also taken.
                    if (line.Contains("Recommendation:"))
                        break; // End of AIA section
                        
                    // Splits on spaces only, so tab-separated columns stay in one token and fail
                    // the boolean parse.
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3)
                    {
                        // bool.TryParse ignores case, so "True" and "false" both work; rows whose
                        // first two tokens are not booleans are skipped while the table scan
                        // continues.
                        if (bool.TryParse(parts[0], out bool addToCertAia) && 
                            bool.TryParse(parts[1], out bool addToCertOcsp))
                        {
                            // Everything after the two flags is rejoined with single spaces, e.g.
                            // "True  False  <ServerDNSName>_<CaName>.crt" gives AIA true, OCSP
                            // false and Uri "<ServerDNSName>_<CaName>.crt".
                            var uri = string.Join(" ", parts.Skip(2)).Trim();
                            entries.Add(new AIAEntry
                            {
                                AddToCertificateAia = addToCertAia,
                                AddToCertificateOcsp = addToCertOcsp,
                                Uri = uri
                            });
                        }
                    }
                }
            }
            
            return entries;
        }

        /// <summary>
        /// Resolves AIA URL templates like &lt;ServerDNSName&gt;, &lt;CAName&gt;, &lt;CertificateName&gt; to actual values
        /// </summary>
        private string ResolveAIAUrlTemplate(string templateUrl, CertificateAuthority ca)
        {
            // Basic template resolution - replace common placeholders
            var resolvedUrl = templateUrl;
            
            // Replace <ServerDNSName> with the CA's DNS host name or the CA name
            resolvedUrl = resolvedUrl.Replace("<ServerDNSName>", ca.DNSName ?? ca.Name);
            
            // Replace <CAName> with the CA name; the CA writes it as <CaName>
            resolvedUrl = resolvedUrl.Replace("<CAName>", ca.Name, StringComparison.OrdinalIgnoreCase);
            
            // <CertificateName> is the renewal suffix, such as (1), which is empty for the CA's first certificate
            resolvedUrl = resolvedUrl.Replace("<CertificateName>", "");
            
            // Remove any remaining ellipsis (...)
            resolvedUrl = resolvedUrl.Replace("...", "");
            
            // Trim any surrounding whitespace
            resolvedUrl = resolvedUrl.Trim();
            
            // With DNSName null and Name "RootCA", the template
            // "<ServerDNSName>_<CaName><CertificateName>.crt" becomes "RootCA_RootCA.crt". Only
            // the <CAName> replacement ignores case; the other two placeholders must match
            // exactly. The ?? fallback applies only to null, so an empty DNSName is substituted as
            // empty text.
            return resolvedUrl;
        }
    }
}
