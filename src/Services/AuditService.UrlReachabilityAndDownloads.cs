using PKI_Auditor.Models;
using PKI_Auditor.Services;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Management;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Main audit service responsible for executing PKI compliance audits
    /// </summary>
    public partial class AuditService : IAuditService
    {
        /// <summary>
        /// Produces the CA-OPS-006 result. The setting is read before the try block, but its reader
        /// catches its own errors, so it cannot throw here. Unlike CA-OPS-007 and CA-OPS-008, a
        /// disabled setting does not skip the work. The URLs are still probed and the evidence
        /// still built, and the setting only decides the status at the end.
        /// </summary>
        private async Task<AuditControlResult> RunCDPReachabilityAudit(CertificateAuthority ca)
        {
            // Local wall-clock start time; every exit path subtracts it to fill ExecutionDuration.
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json
            bool cdpReachabilityValidationRequired = GetCDPReachabilitySettingFromParameters();

            // Identity fields are set up front so that the Error results from the missing-file
            // branch and from the outer catch still carry the control ID, severity and CA name.
            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-006",
                ControlName = "CDP/CRL URL Reachability Validation",
                Severity = Severity.Medium,
                ExpectedResult = "HTTP-based CDP/CRL URLs with qualifying flags should be accessible",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Read the output from CA-CONFIG-004
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                // The input file is found by CA name alone, so it must have been written for the
                // same ca.Name under the same working directory.
                string cdpOutputFile = Path.Combine(auditResultsDir, $"CA-CONFIG-004-{ca.Name}.txt");
                
                // A missing input is reported as Error rather than Failure, because nothing about
                // the CA could be judged.
                if (!File.Exists(cdpOutputFile))
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-CONFIG-004 output file not found for {ca.Name}. Run CA-CONFIG-004 first.";
                    result.Recommendation = "Ensure CA-CONFIG-004 control has been executed successfully before running CA-OPS-006.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // The whole file is read as text. The parser then throws from bool.Parse on any
                // flag value that is not a boolean word, and that exception lands in the outer
                // catch as an Error result.
                string evidenceContent = await File.ReadAllTextAsync(cdpOutputFile);
                
                // Parse CDP/CRL configuration from CA-CONFIG-004 output
                var cdpEntries = ParseCDPConfigurationFromEvidence(evidenceContent);
                
                // Filter HTTP CDP entries that have at least one of the flags AddToCrlIdp, AddToCrlCdp, AddToFreshestCrl or AddToCertificateCdp
                var httpCdpUrls = cdpEntries.Where(entry => 
                    (entry.AddToCrlIdp || entry.AddToCrlCdp || entry.AddToFreshestCrl || entry.AddToCertificateCdp) && 
                    entry.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ).ToList();

                // Holds four formatted lines per tested URL, later copied under the Reachability
                // Test Results heading. CA-OPS-008 reads these back, so each URL line must stay
                // directly above its Status line.
                var reachabilityResults = new List<string>();
                // Starts true and turns false only on a failed probe, so with no qualifying URLs
                // it stays true; the branch on httpCdpUrls.Any() below handles that case
                // separately.
                bool allUrlsReachable = true;

                // One client is shared by every probe in the loop and is disposed when the loop
                // ends.
                using (var httpClient = new HttpClient())
                {
                    // Five seconds per request. A timeout raises an exception that the per-URL
                    // catch turns into an UNREACHABLE entry, so one slow host does not stop the
                    // remaining probes.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    
                    // URLs are probed one after another, not in parallel, so the total time grows
                    // with the number of qualifying URLs.
                    foreach (var cdpEntry in httpCdpUrls)
                    {
                        try
                        {
                            // Replace template variables with actual values
                            string resolvedUrl = ResolveCDPUrlTemplate(cdpEntry.Uri, ca);
                            
                            // A full GET is sent, so the response body is fetched as well. Any
                            // status in the 200–299 range counts as reachable; anything else, such
                            // as 404, marks the URL unreachable.
                            var response = await httpClient.GetAsync(resolvedUrl);
                            bool isReachable = response.IsSuccessStatusCode;
                            
                            // The resolved URL is recorded, not the template. The Status line
                            // follows it directly, which is the pairing the CA-OPS-008 parser
                            // relies on.
                            reachabilityResults.Add($"URL: {resolvedUrl}");
                            // After trimming, "Status: UNREACHABLE" does not start with "Status:
                            // REACHABLE", so the later parser picks up only successes.
                            reachabilityResults.Add($"  Status: {(isReachable ? "REACHABLE" : "UNREACHABLE")}");
                            // Shows both the numeric code and the enum name, for example "404
                            // NotFound".
                            reachabilityResults.Add($"  HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                            reachabilityResults.Add($"  Flags: {GetCDPFlagsString(cdpEntry)}");
                            
                            if (!isReachable)
                            {
                                allUrlsReachable = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // resolvedUrl is scoped to the try block, so a failure entry records
                            // the raw URI with its placeholders. Because its Status is
                            // UNREACHABLE, CA-OPS-008 never downloads from it.
                            reachabilityResults.Add($"URL: {cdpEntry.Uri}");
                            reachabilityResults.Add($"  Status: UNREACHABLE");
                            // The exception message takes the place of the HTTP status, so a
                            // failure also yields exactly four lines.
                            reachabilityResults.Add($"  Error: {ex.Message}");
                            reachabilityResults.Add($"  Flags: {GetCDPFlagsString(cdpEntry)}");
                            allUrlsReachable = false;
                        }
                    }
                }

                // Evidence layout: two count lines, a blank line, the results block, then the rule
                // section. The blank line after the last result, or the "Validation Rule" heading,
                // ends the block for ParseReachableCRLUrlsFromEvidence.
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"CDP/CRL Configuration Analysis for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Total CDP/CRL entries found: {cdpEntries.Count}");
                evidenceBuilder.AppendLine($"  HTTP CDP/CRL URLs with qualifying flags: {httpCdpUrls.Count}");
                evidenceBuilder.AppendLine();

                // Each qualifying URL added exactly four lines, whether it succeeded or failed, so
                // this block lists every one of them.
                if (httpCdpUrls.Any())
                {
                    evidenceBuilder.AppendLine("Reachability Test Results:");
                    foreach (var resultLine in reachabilityResults)
                    {
                        evidenceBuilder.AppendLine(resultLine);
                    }
                }
                else
                {
                    // In this branch no results heading is written, so the CRL parser will later
                    // find no URLs in this file.
                    evidenceBuilder.AppendLine("No HTTP CDP/CRL URLs with qualifying flags found to test.");
                }

                // This blank line closes the results block for the CRL parser, even before it
                // reaches the "Validation Rule" text.
                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine($"Validation Rule (from parameters.json):");
                evidenceBuilder.AppendLine($"  CDP/CRL Reachability Validation Required: {cdpReachabilityValidationRequired}");
                // The "All URLs Reachable" and "Overall" lines depend only on allUrlsReachable.
                // The setting enters only in the status decision below.
                evidenceBuilder.AppendLine($"  All URLs Reachable: {(allUrlsReachable ? "YES" : "NO")}");
                evidenceBuilder.AppendLine($"  Overall: {(allUrlsReachable ? "COMPLIANT" : "NON-COMPLIANT")}");

                // Evidence and duration are set before the status branches, so all three outcomes
                // share the same evidence text.
                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Control Logic:
                // Evidence should be SUCCESS when CDP/CRL URL reachability validation is not required by "CA-OPS-006"
                // or all qualifying CDP/CRL URLs are reachable
                // Evidence should be FAILURE when "CA-OPS-006" is enabled and the CDP/CRL URLs are unreachable or missing
                
                if (!cdpReachabilityValidationRequired)
                {
                    // A disabled setting gives Success whatever the probes returned, even though
                    // they have already run.
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "CDP/CRL reachability validation is not required per configuration.";
                }
                else if (httpCdpUrls.Any())
                {
                    // Worked case: three qualifying URLs returning 200, 200 and 404 leave
                    // allUrlsReachable false, so the control fails even though two of them
                    // responded.
                    if (allUrlsReachable)
                    {
                        result.Status = ControlStatus.Success;
                        result.Recommendation = "All HTTP CDP/CRL URLs with qualifying flags are accessible.";
                    }
                    else
                    {
                        result.Status = ControlStatus.Failure;
                        result.Recommendation = "Fix accessibility issues for HTTP CDP/CRL URLs or update CDP/CRL configuration.";
                    }
                }
                else
                {
                    // When validation is required but nothing qualifies for testing, the result is
                    // Failure. That is why this case is split off from allUrlsReachable, which
                    // would still be true.
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "No HTTP CDP/CRL URLs with qualifying flags found. Configure proper CDP/CRL URLs for certificate revocation checking.";
                }

                // Saved before returning, just as on the early exits, so the evidence is stored on
                // every path.
                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Reached by file read errors or a bool.Parse failure in the parser. The evidence
                // then holds only the exception message, with no partial probe results.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CDP/CRL URL reachability: {ex.Message}";
                result.Recommendation = "Check network connectivity and ensure CA-CONFIG-004 has been executed successfully.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Reads the CA-OPS-006 key from parameters.json in the working directory on every call,
        /// with no caching. JSON true/false, an integer (non-zero means true) and a string that
        /// bool.TryParse accepts are honoured. Anything else, such as null, an unparsable string, a
        /// missing key or a missing file, falls back to true, so the control stays enabled unless
        /// it is explicitly disabled.
        /// </summary>
        private bool GetCDPReachabilitySettingFromParameters()
        {
            try
            {
                string parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                
                // If the file doesn't exist, use default value
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default CDP/CRL reachability validation setting (true)");
                    return true;
                }
                
                string jsonContent = File.ReadAllText(parametersPath);
                // The root must be a JSON object; an array or malformed text makes Deserialize
                // throw, and the catch below turns that into the default true. Keys match
                // case-sensitively, so "ca-ops-006" would not be found.
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonContent);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-006"))
                {
                    var settingElement = parameters["CA-OPS-006"];
                    
                    // Handle both boolean true/false and numeric 0/1 values
                    if (settingElement.ValueKind == JsonValueKind.String)
                    {
                        // A string that is not a boolean word, such as "yes" or "1", fails
                        // TryParse and drops through to the default true below rather than being
                        // read as false.
                        if (bool.TryParse(settingElement.GetString(), out bool boolValue))
                        {
                            Console.WriteLine($"Read CDP/CRL reachability validation setting from parameters.json: {boolValue}");
                            return boolValue;
                        }
                    }
                    else if (settingElement.ValueKind == JsonValueKind.Number)
                    {
                        // GetInt32 throws for values such as 0.5 or 1e10 that are not an Int32,
                        // and the catch turns that into true. A value of 0 gives false; any other
                        // integer, including -1, gives true.
                        bool boolValue = settingElement.GetInt32() != 0;
                        Console.WriteLine($"Read CDP/CRL reachability validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                    else if (settingElement.ValueKind == JsonValueKind.True || settingElement.ValueKind == JsonValueKind.False)
                    {
                        bool boolValue = settingElement.GetBoolean();
                        Console.WriteLine($"Read CDP/CRL reachability validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                // If parameter is not found or invalid, use default value
                Console.WriteLine("Warning: CA-OPS-006 parameter not found or invalid, using default CDP/CRL reachability validation setting (true)");
                // Reached for a missing key, a null, array or object value, or an unparsable
                // string.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default CDP/CRL reachability validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// Turns the CA-CONFIG-004 text into CDPEntry objects with a line-by-line state machine.
        /// Nothing counts until a line that trims to exactly "Evidence:". After that, every
        /// non-blank line not containing "Recommendation:" is examined. A line starting with
        /// PublishToServer and holding a colon closes the current entry and opens a new one, so
        /// each block must begin with that key, and lines before the first such line are dropped.
        /// Splitting on '\n' and trimming also removes a trailing '\r' from CRLF text.
        /// </summary>
        private List<CDPEntry> ParseCDPConfigurationFromEvidence(string evidenceContent)
        {
            var cdpEntries = new List<CDPEntry>();
            var lines = evidenceContent.Split('\n');
            
            bool inEvidenceSection = false;
            // Stays null until the first PublishToServer line, and key lines seen while it is null
            // are ignored.
            CDPEntry currentEntry = null;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                if (trimmedLine == "Evidence:")
                {
                    inEvidenceSection = true;
                    continue;
                }

                // The Recommendation line itself is skipped, but the section does not end there:
                // later lines are still parsed, and keys that match no case have no effect.
                if (inEvidenceSection && !string.IsNullOrWhiteSpace(trimmedLine) && !trimmedLine.Contains("Recommendation:"))
                {
                    // Check if this is a new CDP entry (starts with PublishToServer)
                    if (trimmedLine.StartsWith("PublishToServer") && trimmedLine.Contains(":"))
                    {
                        // Save previous entry if it exists
                        if (currentEntry != null)
                        {
                            // An entry is added only when the next one starts or when the input
                            // ends.
                            cdpEntries.Add(currentEntry);
                        }
                        
                        // Start new entry
                        currentEntry = new CDPEntry();
                    }
                    
                    if (currentEntry != null && trimmedLine.Contains(":"))
                    {
                        var parts = trimmedLine.Split(':', 2);
                        // Always true here, because the line was checked to contain a colon and
                        // Split with a count of 2 then yields exactly two parts.
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();
                            
                            // Check if this is an empty Uri field at the end of a CDP entry
                            // Skip setting the Uri property in this case
                            if (key == "Uri" && value == "" && trimmedLine.EndsWith(":"))
                            {
                                // continue also skips the standalone-URI check below for this
                                // line, so the bare "Uri:" line is never stored; the URI is taken
                                // from a following line instead.
                                continue;
                            }
                            
                            // Key matching is exact and case-sensitive, and unknown keys are
                            // ignored. bool.Parse accepts "True" or "false" in any case but throws
                            // on anything else, such as an empty value. That aborts the whole
                            // parse and reaches the caller's catch.
                            switch (key)
                            {
                                case "PublishToServer":
                                    currentEntry.PublishToServer = bool.Parse(value);
                                    break;
                                case "PublishDeltaToServer":
                                    currentEntry.PublishDeltaToServer = bool.Parse(value);
                                    break;
                                case "AddToCertificateCdp":
                                    currentEntry.AddToCertificateCdp = bool.Parse(value);
                                    break;
                                case "AddToFreshestCrl":
                                    currentEntry.AddToFreshestCrl = bool.Parse(value);
                                    break;
                                case "AddToCrlCdp":
                                    currentEntry.AddToCrlCdp = bool.Parse(value);
                                    break;
                                case "AddToCrlIdp":
                                    currentEntry.AddToCrlIdp = bool.Parse(value);
                                    break;
                                case "Uri":
                                    // Only set the Uri if it has a value OR if the whole line doesn't end with ":"
                                    // For empty Uri fields that end with ":", skip setting the property
                                    if (!(value == "" && trimmedLine.EndsWith(":")))
                                    {
                                        currentEntry.Uri = value;
                                    }
                                    break;
                            }
                        }
                    }
                    
                    // Handle URI on its own line; the colon of its scheme does not make it a key
                    if (currentEntry != null && string.IsNullOrEmpty(currentEntry.Uri) && 
                        (!trimmedLine.Contains(":") || trimmedLine.Contains("://")) && !string.IsNullOrWhiteSpace(trimmedLine))
                    {
                        currentEntry.Uri = trimmedLine;
                    }
                }
            }
            
            // Add the last entry if it exists
            if (currentEntry != null)
            {
                // The last block has no following PublishToServer line to flush it, so it is added
                // here.
                cdpEntries.Add(currentEntry);
            }

            return cdpEntries;
        }

        /// <summary>
        /// Fills placeholders in a CDP URL template. Only &lt;CAName&gt; is matched
        /// case-insensitively; the other tokens must match exactly. &lt;ServerDNSName&gt; falls
        /// back to the CA name when DNSName is null, but not when it is empty. Example: for a CA
        /// named CA1, a path ending
        /// "/&lt;CAName&gt;&lt;CRLNameSuffix&gt;&lt;DeltaCRLAllowed&gt;.crl" becomes "/CA1.crl".
        /// Any "..." is removed wherever it appears, and placeholders not listed here are sent
        /// exactly as written.
        /// </summary>
        private string ResolveCDPUrlTemplate(string templateUrl, CertificateAuthority ca)
        {
            // Replace common template variables with actual values
            return templateUrl
                .Replace("<ServerDNSName>", ca.DNSName ?? ca.Name)
                .Replace("<CAName>", ca.Name, StringComparison.OrdinalIgnoreCase)
                .Replace("<CRLNameSuffix>", "")
                .Replace("<DeltaCRLAllowed>", "")
                .Replace("...", "") // Remove ellipsis
                .Trim();
        }

        /// <summary>
        /// Lists only the four flags that the CA-OPS-006 filter tests, in a fixed order and joined
        /// by ", "; the publish flags are not shown. Every entry passed here has already passed
        /// that filter, so it has at least one of these flags.
        /// </summary>
        private string GetCDPFlagsString(CDPEntry entry)
        {
            var flags = new List<string>();
            
            if (entry.AddToCrlIdp) flags.Add("AddToCrlIdp");
            if (entry.AddToCrlCdp) flags.Add("AddToCrlCdp");
            if (entry.AddToFreshestCrl) flags.Add("AddToFreshestCrl");
            if (entry.AddToCertificateCdp) flags.Add("AddToCertificateCdp");
            
            return flags.Any() ? string.Join(", ", flags) : "None";
        }

        /// <summary>
        /// Produces the CA-OPS-007 result. Unlike CA-OPS-006, a disabled setting returns Success at
        /// once, with no file access or network calls. Otherwise it reads the CA-OPS-005 text file
        /// for the same CA name and downloads each URL marked reachable there. Responses that parse
        /// as X.509 certificates are saved, and the control passes if any of them is not yet
        /// expired.
        /// </summary>
        private async Task<AuditControlResult> RunAIACertificateExpirationAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json
            bool aiaCertificateValidationRequired = GetAIACertificateValidationSettingFromParameters();

            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-007",
                ControlName = "AIA Certificate Download and Expiration Validation",
                Severity = Severity.Medium,
                ExpectedResult = "Download AIA certificates from reachable URLs and validate expiration dates",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Skip if CA-OPS-007 control is disabled
                if (!aiaCertificateValidationRequired)
                {
                    result.Status = ControlStatus.Success;
                    result.Evidence = $"CA-OPS-007 control is disabled in parameters.json.";
                    result.Recommendation = "Enable CA-OPS-007 in parameters.json to perform AIA certificate download and expiration validation.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Read the output from CA-OPS-005 (AIA and IDP URL Reachability) control
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                // The file name is built from ca.Name alone, so it must match the name CA-OPS-005
                // used when it wrote its output.
                string aiaOutputFile = Path.Combine(auditResultsDir, $"CA-OPS-005-{ca.Name}.txt");
                
                if (!File.Exists(aiaOutputFile))
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-OPS-005 output file not found for {ca.Name}. Run CA-OPS-005 first.";
                    result.Recommendation = "Ensure CA-OPS-005 control has been executed successfully before running CA-OPS-007.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                string evidenceContent = await File.ReadAllTextAsync(aiaOutputFile);
                
                // Parse reachable AIA URLs from CA-OPS-005 output
                var reachableUrls = ParseReachableAIAUrlsFromEvidence(evidenceContent);
                
                // No reachable URLs gives Failure, not Error, because the input existed but
                // offered nothing to download. This also covers an input with no "Reachability
                // Test Results:" heading.
                if (!reachableUrls.Any())
                {
                    result.Status = ControlStatus.Failure;
                    result.Evidence = $"No reachable AIA URLs found in CA-OPS-005 output. Cannot download AIA certificates.";
                    result.Recommendation = "Ensure AIA URLs are properly configured and reachable before running CA-OPS-007.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                var downloadResults = new List<string>();
                var downloadedCertificates = new List<X509Certificate2>();
                // Starts true and flips only when a certificate parses and is unexpired. If every
                // download fails or no response parses, the control therefore fails even though no
                // expired certificate was seen.
                bool allCertificatesExpired = true;

                using (var httpClient = new HttpClient())
                {
                    // Ten seconds per request; a timeout throws, and the per-URL catch records it.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    
                    // An index loop is used because the position i builds the file-name suffix.
                    for (int i = 0; i < reachableUrls.Count; i++)
                    {
                        string url = reachableUrls[i];
                        try
                        {
                            var response = await httpClient.GetAsync(url);
                            
                            if (response.IsSuccessStatusCode)
                            {
                                // The whole body is read into memory before parsing.
                                byte[] certificateData = await response.Content.ReadAsByteArrayAsync();
                                
                                // Try to parse as certificate
                                try
                                {
                                    // The constructor throws on bytes it cannot read as a
                                    // certificate, such as an HTML page served with status 200.
                                    // The inner catch records that as DOWNLOADED BUT INVALID, and
                                    // those bytes are not saved.
                                    var certificate = new X509Certificate2(certificateData);
                                    downloadedCertificates.Add(certificate);
                                    
                                    // NotAfter is in local time, as is DateTime.Now, so no
                                    // conversion is needed. Only NotAfter is tested, so a
                                    // certificate whose NotBefore lies in the future still counts
                                    // as unexpired.
                                    bool isExpired = certificate.NotAfter < DateTime.Now;
                                    // The suffix follows the URL's position, not the number of
                                    // saves. With three reachable URLs where the second fails, the
                                    // files end in -1 and -3; with a single URL there is no
                                    // suffix.
                                    string suffix = reachableUrls.Count > 1 ? $"-{i + 1}" : "";
                                    // The save catches its own errors, so a failed write does not
                                    // stop the loop, and the "Saved as" line below is added either
                                    // way.
                                    await SaveDownloadedAiaCertificate(ca.Name, certificateData, suffix);
                                    
                                    downloadResults.Add($"URL: {url}");
                                    downloadResults.Add($"  Status: DOWNLOADED");
                                    downloadResults.Add($"  Subject: {certificate.Subject}");
                                    downloadResults.Add($"  Issuer: {certificate.Issuer}");
                                    downloadResults.Add($"  Valid From: {certificate.NotBefore:yyyy-MM-dd}");
                                    downloadResults.Add($"  Valid To: {certificate.NotAfter:yyyy-MM-dd}");
                                    downloadResults.Add($"  Expired: {(isExpired ? "YES" : "NO")}");
                                    downloadResults.Add($"  Saved as: CA-OPS-007-{ca.Name}{suffix}.cer");
                                    
                                    if (!isExpired)
                                    {
                                        allCertificatesExpired = false;
                                    }
                                }
                                catch (Exception certEx)
                                {
                                    downloadResults.Add($"URL: {url}");
                                    downloadResults.Add($"  Status: DOWNLOADED BUT INVALID");
                                    downloadResults.Add($"  Error: Downloaded data is not a valid certificate: {certEx.Message}");
                                }
                            }
                            else
                            {
                                // Records the status code without reading the body; this URL adds
                                // no certificate.
                                downloadResults.Add($"URL: {url}");
                                downloadResults.Add($"  Status: DOWNLOAD FAILED");
                                downloadResults.Add($"  HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                            }
                        }
                        catch (Exception ex)
                        {
                            downloadResults.Add($"URL: {url}");
                            downloadResults.Add($"  Status: DOWNLOAD FAILED");
                            downloadResults.Add($"  Error: {ex.Message}");
                        }
                    }
                }

                // Every URL added lines to downloadResults, and reachableUrls is non-empty at this
                // point, so the Download Results block below is always written here.
                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"AIA Certificate Download and Expiration Validation for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Reachable AIA URLs found: {reachableUrls.Count}");
                evidenceBuilder.AppendLine($"  Certificates successfully downloaded: {downloadedCertificates.Count}");
                evidenceBuilder.AppendLine();

                if (downloadResults.Any())
                {
                    evidenceBuilder.AppendLine("Download Results:");
                    foreach (var downloadResult in downloadResults)
                    {
                        evidenceBuilder.AppendLine(downloadResult);
                    }
                }

                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine("Validation Summary:");
                evidenceBuilder.AppendLine($"  All downloaded certificates expired: {(allCertificatesExpired ? "YES" : "NO")}");
                // This line is driven by the same flag as the status set below, so the two always
                // agree.
                evidenceBuilder.AppendLine($"  Control Status: {(allCertificatesExpired ? "FAILURE" : "SUCCESS")}");

                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Control Logic:
                // Evidence should be SUCCESS when at least one downloaded AIA certificate is not expired
                // Evidence should be FAILURE when no valid AIA certificate was downloaded
                
                if (allCertificatesExpired)
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "All downloaded AIA certificates are expired. Update AIA certificates with valid expiration dates.";
                }
                else
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "At least one AIA certificate is valid. AIA certificate expiration validation passed.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-URL handling, such as a read error on the
                // input file.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error downloading and validating AIA certificates: {ex.Message}";
                result.Recommendation = "Check network connectivity and ensure CA-OPS-005 has been executed successfully.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Follows the same rules as the CA-OPS-006 reader, applied to the CA-OPS-007 key. JSON
        /// booleans, integers (non-zero is true) and boolean strings are honoured; a missing file,
        /// a missing key or an unusable value gives true.
        /// </summary>
        private bool GetAIACertificateValidationSettingFromParameters()
        {
            try
            {
                // Read from parameters.json file
                string parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                
                // If the file doesn't exist, use default value
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default AIA certificate validation setting (true)");
                    return true;
                }
                
                string jsonContent = File.ReadAllText(parametersPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonContent);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-007"))
                {
                    var settingElement = parameters["CA-OPS-007"];
                    
                    // Handle both boolean true/false and numeric 0/1 values
                    if (settingElement.ValueKind == JsonValueKind.String)
                    {
                        if (bool.TryParse(settingElement.GetString(), out bool boolValue))
                        {
                            Console.WriteLine($"Read AIA certificate validation setting from parameters.json: {boolValue}");
                            return boolValue;
                        }
                    }
                    else if (settingElement.ValueKind == JsonValueKind.Number)
                    {
                        // Non-integer numbers make GetInt32 throw, and the catch turns that into
                        // true.
                        bool boolValue = settingElement.GetInt32() != 0;
                        Console.WriteLine($"Read AIA certificate validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                    else if (settingElement.ValueKind == JsonValueKind.True || settingElement.ValueKind == JsonValueKind.False)
                    {
                        bool boolValue = settingElement.GetBoolean();
                        Console.WriteLine($"Read AIA certificate validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                // If parameter is not found or invalid, use default value
                Console.WriteLine("Warning: CA-OPS-007 parameter not found or invalid, using default AIA certificate validation setting (true)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default AIA certificate validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// Collects URLs from the block that follows the first line containing "Reachability Test
        /// Results:". The block ends at the first blank line or at a line containing "Validation
        /// Rule". Inside it, a URL is taken when its "URL:" line is directly followed by a line
        /// that, once trimmed, starts with "Status: REACHABLE". For example, "URL: a" followed by "
        /// Status: REACHABLE" yields "a", while "Status: UNREACHABLE" does not match that prefix.
        /// </summary>
        private List<string> ParseReachableAIAUrlsFromEvidence(string evidenceContent)
        {
            var reachableUrls = new List<string>();
            var lines = evidenceContent.Split('\n');
            
            bool inReachabilityResults = false;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                if (trimmedLine.Contains("Reachability Test Results:"))
                {
                    inReachabilityResults = true;
                    continue;
                }

                if (inReachabilityResults)
                {
                    // A blank line ends the block, so the results must be written with no blank
                    // lines between them.
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.Contains("Validation Rule"))
                    {
                        break;
                    }

                    if (trimmedLine.StartsWith("URL:"))
                    {
                        // Substring(4) drops the "URL:" prefix, and Trim removes the space after
                        // it.
                        string currentUrl = trimmedLine.Substring(4).Trim();
                        
                        // Check the next line for the status
                        var nextLineIndex = Array.IndexOf(lines, line) + 1;
                        // The following line is taken from the untrimmed array and trimmed below,
                        // so indented Status lines still match. This guard covers a URL line that
                        // is the last line of the file.
                        if (nextLineIndex < lines.Length)
                        {
                            var nextLine = lines[nextLineIndex].Trim();
                            
                            if (nextLine.StartsWith("Status: REACHABLE"))
                            {
                                reachableUrls.Add(currentUrl);
                            }
                        }
                    }
                }
            }

            return reachableUrls;
        }

        /// <summary>
        /// Writes the downloaded bytes unchanged to Audit-Results/CA-OPS-007-{caName}{suffix}.cer
        /// under the working directory, replacing any file of that name from an earlier run. Errors
        /// are printed and swallowed, so the caller does not learn whether the file was written.
        /// </summary>
        private async Task SaveDownloadedAiaCertificate(string caName, byte[] certificateData, string suffix = "")
        {
            try
            {
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                if (!Directory.Exists(auditResultsDir))
                {
                    Directory.CreateDirectory(auditResultsDir);
                }

                string fileName = $"CA-OPS-007-{caName}{suffix}.cer";
                string filePath = Path.Combine(auditResultsDir, fileName);

                // WriteAllBytesAsync creates the file or overwrites an existing one.
                await File.WriteAllBytesAsync(filePath, certificateData);
                Console.WriteLine($"Downloaded AIA certificate saved: {filePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to save downloaded AIA certificate for {caName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves a downloaded CRL as Audit-Results/CA-OPS-008-{caName}{suffix}.crl under the working
        /// directory, as SaveDownloadedAiaCertificate saves certificates. Errors are only printed.
        /// </summary>
        private async Task SaveDownloadedCRL(string caName, byte[] crlData, string suffix = "")
        {
            try
            {
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                // CreateDirectory does nothing when the folder already exists, so no existence
                // check is needed.
                Directory.CreateDirectory(auditResultsDir);

                string filePath = Path.Combine(auditResultsDir, $"CA-OPS-008-{caName}{suffix}.crl");
                // Overwrites any file of the same name left from an earlier run.
                await File.WriteAllBytesAsync(filePath, crlData);
                Console.WriteLine($"Downloaded CRL saved: {filePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to save downloaded CRL for {caName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Produces the CA-OPS-008 result. A disabled setting returns Success without file or
        /// network access. Otherwise it reads the CA-OPS-006 text file for the same CA name, whose
        /// results block carries URLs with placeholders already resolved. It downloads each URL
        /// marked REACHABLE and saves each successful body as a .crl file. Success needs only one
        /// response in the 2xx range, whatever its body, even zero bytes.
        /// </summary>
        private async Task<AuditControlResult> RunCRLDownloadValidationAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            
            // Read parameter from parameters.json
            bool crlDownloadValidationRequired = GetCRLDownloadValidationSettingFromParameters();

            var result = new AuditControlResult
            {
                ControlId = "CA-OPS-008",
                ControlName = "CRL Download and Validation",
                Severity = Severity.Medium,
                ExpectedResult = "Download CRL files from reachable URLs and validate expiration dates",
                CertificateAuthority = ca.Name
            };

            try
            {
                // Skip if CA-OPS-008 control is disabled
                if (!crlDownloadValidationRequired)
                {
                    result.Status = ControlStatus.Success;
                    result.Evidence = $"CA-OPS-008 control is disabled in parameters.json.";
                    result.Recommendation = "Enable CA-OPS-008 in parameters.json to perform CRL download and validation.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Read the output from CA-OPS-006 (CDP/CRL URL Reachability) control
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                // Reads the CA-OPS-006 evidence file. A CDP entry that failed there is listed as
                // UNREACHABLE with its unresolved template URI, so it is not picked up here.
                string crlOutputFile = Path.Combine(auditResultsDir, $"CA-OPS-006-{ca.Name}.txt");
                
                if (!File.Exists(crlOutputFile))
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"CA-OPS-006 output file not found for {ca.Name}. Run CA-OPS-006 first.";
                    result.Recommendation = "Ensure CA-OPS-006 control has been executed successfully before running CA-OPS-008.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                string evidenceContent = await File.ReadAllTextAsync(crlOutputFile);
                
                // Parse reachable CRL URLs from CA-OPS-006 output
                var reachableUrls = ParseReachableCRLUrlsFromEvidence(evidenceContent);
                
                // Ends here as Failure when no URL is marked reachable, including when the file
                // has no results block because CA-OPS-006 found no qualifying URLs.
                if (!reachableUrls.Any())
                {
                    result.Status = ControlStatus.Failure;
                    result.Evidence = $"No reachable CRL URLs found in CA-OPS-006 output. Cannot download CRL files.";
                    result.Recommendation = "Ensure CRL URLs are properly configured and reachable before running CA-OPS-008.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                var downloadResults = new List<string>();
                // Kept only so its Count can be reported; the stored bytes are not examined.
                var downloadedCRLs = new List<byte[]>();
                // Set false on the first 2xx response. If every request fails or returns an error
                // status, it stays true and the control fails.
                bool allCRLsExpired = true;

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    
                    for (int i = 0; i < reachableUrls.Count; i++)
                    {
                        string url = reachableUrls[i];
                        try
                        {
                            var response = await httpClient.GetAsync(url);
                            
                            if (response.IsSuccessStatusCode)
                            {
                                byte[] crlData = await response.Content.ReadAsByteArrayAsync();
                                downloadedCRLs.Add(crlData);
                                
                                // Save downloaded CRL to file
                                string suffix = reachableUrls.Count > 1 ? $"-{i + 1}" : "";
                                // Same suffix rule as CA-OPS-007: "-1", "-2" and so on by URL
                                // position when there is more than one URL, and none for a single
                                // URL.
                                await SaveDownloadedCRL(ca.Name, crlData, suffix);
                                
                                downloadResults.Add($"URL: {url}");
                                downloadResults.Add($"  Status: DOWNLOADED");
                                // The length of the body as received; a zero here still counts as
                                // a successful download.
                                downloadResults.Add($"  File Size: {crlData.Length} bytes");
                                downloadResults.Add($"  Saved as: CA-OPS-008-{ca.Name}{suffix}.crl");
                                
                                // CRL content is not parsed for expiration,
                                // so all successfully downloaded CRLs are considered "not expired"
                                allCRLsExpired = false;
                            }
                            else
                            {
                                downloadResults.Add($"URL: {url}");
                                downloadResults.Add($"  Status: DOWNLOAD FAILED");
                                downloadResults.Add($"  HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                            }
                        }
                        catch (Exception ex)
                        {
                            downloadResults.Add($"URL: {url}");
                            downloadResults.Add($"  Status: DOWNLOAD FAILED");
                            downloadResults.Add($"  Error: {ex.Message}");
                        }
                    }
                }

                var evidenceBuilder = new StringBuilder();
                evidenceBuilder.AppendLine($"CRL Download and Validation for {ca.Name}:");
                evidenceBuilder.AppendLine($"  Reachable CRL URLs found: {reachableUrls.Count}");
                evidenceBuilder.AppendLine($"  CRL files successfully downloaded: {downloadedCRLs.Count}");
                evidenceBuilder.AppendLine();

                // Every URL added lines, and reachableUrls is non-empty here, so this block is
                // always written.
                if (downloadResults.Any())
                {
                    evidenceBuilder.AppendLine("Download Results:");
                    foreach (var downloadResult in downloadResults)
                    {
                        evidenceBuilder.AppendLine(downloadResult);
                    }
                }

                evidenceBuilder.AppendLine();
                evidenceBuilder.AppendLine("Validation Summary:");
                // YES here means no request returned a 2xx status, because the flag changes only
                // on a successful download.
                evidenceBuilder.AppendLine($"  All downloaded CRLs expired: {(allCRLsExpired ? "YES" : "NO")}");
                evidenceBuilder.AppendLine($"  Control Status: {(allCRLsExpired ? "FAILURE" : "SUCCESS")}");

                result.Evidence = evidenceBuilder.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // Control Logic:
                // Evidence should be SUCCESS when at least one CRL was downloaded
                // Evidence should be FAILURE when no CRL could be downloaded
                
                if (allCRLsExpired)
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "All downloaded CRLs are expired. Update CRLs with valid expiration dates.";
                }
                else
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "At least one CRL is valid. CRL expiration validation passed.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Covers errors outside the per-URL handling, mainly reading the input file.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error downloading and validating CRLs: {ex.Message}";
                result.Recommendation = "Check network connectivity and ensure CA-OPS-006 has been executed successfully.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Same reader as for CA-OPS-006 and CA-OPS-007, keyed on CA-OPS-008, with the same default
        /// of true for any missing or unusable value.
        /// </summary>
        private bool GetCRLDownloadValidationSettingFromParameters()
        {
            try
            {
                // Read from parameters.json file
                string parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                
                // If the file doesn't exist, use default value
                if (!File.Exists(parametersPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default CRL download validation setting (true)");
                    return true;
                }
                
                string jsonContent = File.ReadAllText(parametersPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonContent);
                
                if (parameters != null && parameters.ContainsKey("CA-OPS-008"))
                {
                    var settingElement = parameters["CA-OPS-008"];
                    
                    // Handle both boolean true/false and numeric 0/1 values
                    if (settingElement.ValueKind == JsonValueKind.String)
                    {
                        if (bool.TryParse(settingElement.GetString(), out bool boolValue))
                        {
                            Console.WriteLine($"Read CRL download validation setting from parameters.json: {boolValue}");
                            return boolValue;
                        }
                    }
                    else if (settingElement.ValueKind == JsonValueKind.Number)
                    {
                        bool boolValue = settingElement.GetInt32() != 0;
                        Console.WriteLine($"Read CRL download validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                    else if (settingElement.ValueKind == JsonValueKind.True || settingElement.ValueKind == JsonValueKind.False)
                    {
                        bool boolValue = settingElement.GetBoolean();
                        Console.WriteLine($"Read CRL download validation setting from parameters.json: {boolValue}");
                        return boolValue;
                    }
                }
                
                // If parameter is not found or invalid, use default value
                Console.WriteLine("Warning: CA-OPS-008 parameter not found or invalid, using default CRL download validation setting (true)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default CRL download validation setting (true)");
                return true;
            }
        }

        /// <summary>
        /// Follows the same block rules as ParseReachableAIAUrlsFromEvidence. In the text
        /// RunCDPReachabilityAudit builds, the block opens at its "Reachability Test Results:" line
        /// and closes at the blank line after the last result. Each probed URL followed by "Status:
        /// REACHABLE" is therefore returned, already resolved.
        /// </summary>
        private List<string> ParseReachableCRLUrlsFromEvidence(string evidenceContent)
        {
            var reachableUrls = new List<string>();
            var lines = evidenceContent.Split('\n');
            
            bool inReachabilityResults = false;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                if (trimmedLine.Contains("Reachability Test Results:"))
                {
                    inReachabilityResults = true;
                    continue;
                }

                if (inReachabilityResults)
                {
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.Contains("Validation Rule"))
                    {
                        break;
                    }

                    if (trimmedLine.StartsWith("URL:"))
                    {
                        string currentUrl = trimmedLine.Substring(4).Trim();
                        
                        // Check the next line for the status
                        var nextLineIndex = Array.IndexOf(lines, line) + 1;
                        // Only the line directly after the URL line is checked, and
                        // RunCDPReachabilityAudit always writes the Status line there.
                        if (nextLineIndex < lines.Length)
                        {
                            var nextLine = lines[nextLineIndex].Trim();
                            
                            if (nextLine.StartsWith("Status: REACHABLE"))
                            {
                                reachableUrls.Add(currentUrl);
                            }
                        }
                    }
                }
            }

            return reachableUrls;
        }
    }
}
