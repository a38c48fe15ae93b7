/*
 * Runs three checks on a certificate authority's own certificate: weak signature or key
 * algorithms, prohibited Extended Key Usages, and Basic Constraints. It also writes each control's
 * result and raw certificate bytes to an Audit-Results folder. Each Run method reads its settings
 * from parameters.json, falling back to built-in defaults. It then takes the certificate bytes
 * from a previously saved copy, or failing that from Active Directory, and parses them with
 * X509Certificate2. It compares the parsed values with the settings, builds an evidence text and
 * sets Success, Failure or Error. Both Audit-Results and parameters.json are resolved from the
 * process's current working directory, so that directory decides where files are read and written.
 */
using System.DirectoryServices;
using PKI_Auditor.Models;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Service responsible for performing PKI security audits by validating PKI infrastructure
    /// against configured compliance controls. Handles certificate authority discovery,
    /// control validation, and audit result generation.
    /// </summary>
    public partial class AuditService : IAuditService
    {
        /// <summary>
        /// Saves evidence for a control to the Audit-Results directory
        /// </summary>
        private void SaveControlEvidence(AuditControlResult result)
        {
            // Any failure here, such as a denied path or invalid characters in the CA name, is
            // caught and only logged. That way the audit result the caller returns is never lost
            // because its evidence file could not be written.
            try
            {
                // Resolved against the current working directory at call time, so evidence lands
                // wherever the process was started from rather than next to the executable.
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");

                // Ensure directory exists
                if (!Directory.Exists(auditResultsDir))
                {
                    Directory.CreateDirectory(auditResultsDir);
                }

                // Generate filename: CONTROL_ID-CA.txt
                string caName = result.CertificateAuthority;
                // Results that apply to no single CA carry an empty name or the "N/A" marker; both
                // are mapped to GLOBAL so the file name never ends in a bare hyphen or "N/A".
                if (string.IsNullOrEmpty(caName) || caName == "N/A")
                {
                    caName = "GLOBAL";
                }

                // For example, ControlId "CA-CRYPTO-002" and CA "IssuingCA1" give
                // "CA-CRYPTO-002-IssuingCA1.txt". Because the name has no timestamp, rerunning the
                // same control for the same CA replaces the earlier file, since File.WriteAllText
                // overwrites.
                string fileName = $"{result.ControlId}-{caName}.txt";
                string filePath = Path.Combine(auditResultsDir, fileName);

                // Create evidence content
                var evidenceContent = new System.Text.StringBuilder();
                // The header lines come first so the status and CA are visible at the top. The
                // three free-text blocks follow, each preceded by a blank line and a label.
                evidenceContent.AppendLine($"Control ID: {result.ControlId}");
                evidenceContent.AppendLine($"Control Name: {result.ControlName}");
                evidenceContent.AppendLine($"Severity: {result.Severity}");
                evidenceContent.AppendLine($"Status: {result.Status}");
                evidenceContent.AppendLine($"Certificate Authority: {result.CertificateAuthority}");
                // ExecutionDuration is only meaningful here because each Run method assigns it
                // before calling this method.
                evidenceContent.AppendLine($"Execution Time: {result.ExecutionTime:yyyy-MM-dd HH:mm:ss}");
                evidenceContent.AppendLine($"Duration: {result.ExecutionDuration}");
                evidenceContent.AppendLine();
                evidenceContent.AppendLine("Expected Result:");
                evidenceContent.AppendLine(result.ExpectedResult);
                evidenceContent.AppendLine();
                evidenceContent.AppendLine("Evidence:");
                evidenceContent.AppendLine(result.Evidence);
                evidenceContent.AppendLine();
                evidenceContent.AppendLine("Recommendation:");
                evidenceContent.AppendLine(result.Recommendation);

                // Write to file
                File.WriteAllText(filePath, evidenceContent.ToString());

                Console.WriteLine($"Evidence file saved: {filePath}");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception is swallowed and the method returns
                // normally.
                Console.WriteLine($"Warning: Failed to save evidence file for {result.ControlId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves CA certificate to Audit-Results directory
        /// </summary>
        private async Task SaveCACertificateToAuditResults(string caName, byte[] certificateData)
        {
            // Same best-effort behaviour as the evidence writer: an I/O failure is logged and not
            // rethrown, so a missed save only means later checks fall back to their other
            // certificate source.
            try
            {
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");

                // Ensure directory exists
                if (!Directory.Exists(auditResultsDir))
                {
                    Directory.CreateDirectory(auditResultsDir);
                }

                // Generate filename: CA-CRYPTO-001-CA.cer (matching expected naming convention)
                string fileName = $"CA-CRYPTO-001-{caName}.cer";
                // The file name has a fixed CA-CRYPTO-001 prefix plus the CA name, e.g.
                // "CA-CRYPTO-001-IssuingCA1.cer", and an existing file of that name is overwritten
                // with the raw bytes given.
                string filePath = Path.Combine(auditResultsDir, fileName);

                // Write certificate file
                await File.WriteAllBytesAsync(filePath, certificateData);

                Console.WriteLine($"CA certificate saved: {filePath}");
            }
            catch (Exception ex)
            {
                // Logged as a warning only; the caller cannot tell from this method whether the
                // certificate was written.
                Console.WriteLine($"Warning: Failed to save CA certificate for {caName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs CA-CRYPTO-002 audit control to validate weak algorithms
        /// </summary>
        private async Task<AuditControlResult> RunWeakAlgorithmsAudit(CertificateAuthority ca)
        {
            // Local wall-clock start; each exit path subtracts it from DateTime.Now to fill
            // ExecutionDuration.
            var startTime = DateTime.Now;

            // Loaded before the try block. The loader catches its own exceptions and always
            // returns a list, so this call cannot abort the control.
            var weakAlgorithms = GetWeakAlgorithmsFromParameters();

            // Fields known before the check runs are filled here so that every exit path,
            // including the error paths, reports the same ID, name, severity and CA.
            var result = new AuditControlResult
            {
                ControlId = "CA-CRYPTO-002",
                ControlName = "CA Certificate Weak Algorithm Detection",
                Severity = Severity.High,
                ExpectedResult = "CA certificate should not use weak cryptographic algorithms",
                CertificateAuthority = ca.Name
            };

            // Everything that touches the certificate is inside this try, so retrieval or parsing
            // exceptions become an Error result with saved evidence instead of propagating.
            try
            {
                // First, check if CA-CRYPTO-001 has already retrieved and saved the certificate
                var certData = await GetExistingCACertificate(ca.Name);
                // Assumed to be the saved copy. It is overwritten only when the fallback below is
                // taken, so the evidence reports which source actually supplied the bytes.
                var certificateSource = "Audit-Results directory";

                // If not found in Audit-Results, retrieve from AD
                if (certData == null || certData.Length == 0)
                {
                    // A null or zero-length array from the first source both count as "not found"
                    // and trigger the Active Directory lookup.
                    certData = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                // Checked again after the fallback: if neither source produced bytes, the control
                // ends with Error rather than trying to parse an empty array.
                if (certData == null || certData.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    // Even the error outcome is written to disk, so every run of the control
                    // leaves an evidence file.
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the CA certificate
                var cert = new X509Certificate2(certData);

                // Extract certificate details
                string signatureAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value;
                // FriendlyName is preferred, and the dotted OID value is used when no friendly
                // name is known. Either string is what the substring test below sees.
                string keyAlgorithm = cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value;
                string subject = cert.Subject;
                string issuer = cert.Issuer;
                string thumbprint = cert.Thumbprint;
                DateTime validFrom = cert.NotBefore;
                DateTime validTo = cert.NotAfter;

                // Create list of algorithms to check
                var algorithmsToCheck = new List<string>();
                // Collects one entry per (algorithm, weak term) pair that matched, so a single
                // algorithm can appear more than once.
                var foundWeakAlgorithms = new List<string>();

                // Add signature algorithm to check
                algorithmsToCheck.Add(signatureAlgorithm);

                // Add key algorithm to check
                algorithmsToCheck.Add(keyAlgorithm);

                // Check each algorithm against weak list
                foreach (var algorithm in algorithmsToCheck)
                {
                    // The weak list is scanned in full for each of the two algorithm strings;
                    // there is no early exit, so every matching term is recorded.
                    foreach (var weakAlgorithm in weakAlgorithms)
                    {
                        // A case-insensitive substring test, not an equality test. For example, a
                        // signature name "sha1RSA" contains "SHA1" and is flagged. A name
                        // containing "3DES" would match both "DES" and "3DES" and produce two
                        // entries.
                        if (algorithm.Contains(weakAlgorithm, StringComparison.OrdinalIgnoreCase))
                        {
                            // The entry records both the certificate's algorithm and the
                            // configured term that caught it, e.g. "sha1RSA (contains SHA1)".
                            foundWeakAlgorithms.Add($"{algorithm} (contains {weakAlgorithm})");
                        }
                    }
                }

                // Determine compliance
                bool hasWeakAlgorithms = foundWeakAlgorithms.Any();

                // Build evidence
                var evidence = new System.Text.StringBuilder();
                evidence.AppendLine($"CA Certificate Details:");
                evidence.AppendLine($"  Subject: {subject}");
                evidence.AppendLine($"  Issuer: {issuer}");
                evidence.AppendLine($"  Thumbprint: {thumbprint}");
                evidence.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidence.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidence.AppendLine($"  Signature Algorithm: {signatureAlgorithm}");
                evidence.AppendLine($"  Key Algorithm: {keyAlgorithm}");
                evidence.AppendLine($"  Certificate Source: {certificateSource}");
                evidence.AppendLine();
                // Lists the list actually used, which is the built-in default when parameters.json
                // was missing or unusable.
                evidence.AppendLine($"Weak Algorithms Checked (from parameters.json):");
                evidence.AppendLine($"  {string.Join(", ", weakAlgorithms)}");
                evidence.AppendLine();

                // The same boolean drives both this evidence section and the Status chosen below,
                // so the text and the status always agree.
                if (hasWeakAlgorithms)
                {
                    evidence.AppendLine($"WEAK ALGORITHMS DETECTED:");
                    foreach (var found in foundWeakAlgorithms)
                    {
                        evidence.AppendLine($"  - {found}");
                    }
                    evidence.AppendLine($"  Compliant: NO");
                }
                else
                {
                    evidence.AppendLine($"No weak algorithms detected.");
                    evidence.AppendLine($"  Compliant: YES");
                }

                evidence.AppendLine();
                evidence.AppendLine($"Certificate reused from CA-CRYPTO-001");

                result.Evidence = evidence.ToString();
                // Duration is set before the status and before saving, so the evidence file
                // includes the timing.
                result.ExecutionDuration = DateTime.Now - startTime;

                // Any match at all, even one, makes the control fail; there is no threshold.
                if (!hasWeakAlgorithms)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "CA certificate uses strong cryptographic algorithms.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Reissue CA certificate using strong cryptographic algorithms (SHA256, SHA384, SHA512, RSA, ECDSA).";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Reached for exceptions thrown after the result object exists, chiefly from
                // retrieval or from X509Certificate2 rejecting the bytes.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate algorithms: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Runs CA-CRYPTO-003 audit control to validate prohibited Extended Key Usages
        /// </summary>
        private async Task<AuditControlResult> RunExtendedKeyUsageAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            // Names in this list are compared against the names produced by GetEkuFriendlyName, so
            // configured entries must use those same names, or raw dotted OIDs for usages the
            // mapper does not know.
            var prohibitedEkus = GetProhibitedEkusFromParameters();

            var result = new AuditControlResult
            {
                ControlId = "CA-CRYPTO-003",
                ControlName = "CA Certificate Extended Key Usage Validation",
                Severity = Severity.High,
                ExpectedResult = "CA certificate should not contain prohibited Extended Key Usages",
                CertificateAuthority = ca.Name
            };

            try
            {
                // First, check if CA-CRYPTO-001 has already retrieved and saved the certificate
                var certData = await GetExistingCACertificate(ca.Name);
                var certificateSource = "Audit-Results directory";

                // If not found in Audit-Results, retrieve from AD
                if (certData == null || certData.Length == 0)
                {
                    certData = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                // Same two-source retrieval and same Error result as the weak-algorithm check when
                // neither source yields bytes.
                if (certData == null || certData.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the CA certificate
                var cert = new X509Certificate2(certData);

                // Extract certificate details
                string subject = cert.Subject;
                string issuer = cert.Issuer;
                string thumbprint = cert.Thumbprint;
                DateTime validFrom = cert.NotBefore;
                DateTime validTo = cert.NotAfter;

                // Extract Extended Key Usages
                var extendedKeyUsages = new List<string>();
                var foundProhibitedEkus = new List<string>();

                // Find Extended Key Usages extension (OID: 2.5.29.37)
                foreach (var extension in cert.Extensions)
                {
                    // Matches the Enhanced Key Usage extension by its OID string. The
                    // null-conditional guards against an extension whose Oid is null.
                    if (extension.Oid?.Value == "2.5.29.37")
                    {
                        // Cast to X509EnhancedKeyUsageExtension to get the parsed EKUs
                        if (extension is X509EnhancedKeyUsageExtension ekuExtension)
                        {
                            foreach (var eku in ekuExtension.EnhancedKeyUsages)
                            {
                                // Known OIDs become readable names and unknown ones stay as dotted
                                // strings. Both the evidence list and the prohibited-list lookup
                                // use this converted value.
                                var ekuName = GetEkuFriendlyName(eku.Value);
                                extendedKeyUsages.Add(ekuName);

                                // Check against prohibited EKUs
                                if (prohibitedEkus.Contains(ekuName, StringComparer.OrdinalIgnoreCase))
                                {
                                    // The match is an exact, case-insensitive name comparison, not
                                    // a substring test. So "server authentication" matches "Server
                                    // Authentication", but "Server" alone would not.
                                    foundProhibitedEkus.Add(ekuName);
                                }
                            }
                        }
                    }
                }

                // Determine compliance
                bool hasProhibitedEkus = foundProhibitedEkus.Any();

                // Build evidence
                var evidence = new System.Text.StringBuilder();
                evidence.AppendLine($"CA Certificate Details:");
                evidence.AppendLine($"  Subject: {subject}");
                evidence.AppendLine($"  Issuer: {issuer}");
                evidence.AppendLine($"  Thumbprint: {thumbprint}");
                evidence.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidence.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidence.AppendLine($"  Certificate Source: {certificateSource}");
                evidence.AppendLine();
                evidence.AppendLine($"Extended Key Usages Found:");
                // A certificate with no EKU extension, or one that could not be read as
                // X509EnhancedKeyUsageExtension, reaches here with an empty list. It therefore
                // passes the check.
                if (extendedKeyUsages.Any())
                {
                    foreach (var eku in extendedKeyUsages)
                    {
                        evidence.AppendLine($"  - {eku}");
                    }
                }
                else
                {
                    evidence.AppendLine($"  No Extended Key Usages found");
                }
                evidence.AppendLine();
                evidence.AppendLine($"Prohibited EKUs Checked (from parameters.json):");
                // Shows the list actually applied, whether it came from the file or from the
                // defaults.
                evidence.AppendLine($"  {string.Join(", ", prohibitedEkus)}");
                evidence.AppendLine();

                if (hasProhibitedEkus)
                {
                    evidence.AppendLine($"PROHIBITED EKUs DETECTED:");
                    foreach (var found in foundProhibitedEkus)
                    {
                        evidence.AppendLine($"  - {found}");
                    }
                    evidence.AppendLine($"  Compliant: NO");
                }
                else
                {
                    evidence.AppendLine($"No prohibited EKUs detected.");
                    evidence.AppendLine($"  Compliant: YES");
                }

                evidence.AppendLine();
                evidence.AppendLine($"Certificate reused from CA-CRYPTO-001");

                result.Evidence = evidence.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // A single prohibited usage is enough for Failure.
                if (!hasProhibitedEkus)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "CA certificate does not contain prohibited Extended Key Usages.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Reissue CA certificate without prohibited Extended Key Usages.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                // Same error handling as the other checks: the message is recorded, duration is
                // set and evidence is still saved.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate Extended Key Usage: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Gets weak algorithms list from parameters.json for CA-CRYPTO-002
        /// </summary>
        private List<string> GetWeakAlgorithmsFromParameters()
        {
            try
            {
                // parameters.json is read again on every call; nothing is cached, so edits to the
                // file affect the next control run.
                string paramsPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(paramsPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default weak algorithms list");
                    // The same five-item default appears in all three fallback paths: file
                    // missing, key missing or invalid, and read or parse failure.
                    return new List<string> { "MD5", "SHA1", "DES", "RC4", "3DES" };
                }

                string json = File.ReadAllText(paramsPath);
                // The file must be a JSON object at the top level. An array or scalar there makes
                // Deserialize throw, and the catch below returns the defaults.
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                // Each control's settings live under a key equal to its control ID, here
                // "CA-CRYPTO-002".
                if (parameters != null && parameters.ContainsKey("CA-CRYPTO-002"))
                {
                    var jsonArray = parameters["CA-CRYPTO-002"];
                    // The value must be a JSON array. A string or object under the key falls
                    // through to the defaults.
                    if (jsonArray.ValueKind == JsonValueKind.Array)
                    {
                        var values = new List<string>();
                        foreach (var item in jsonArray.EnumerateArray())
                        {
                            // Non-string elements such as numbers are skipped silently rather than
                            // converted.
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                // GetString on a string-kind element does not return null, so the
                                // empty-string fallback only satisfies the nullable type.
                                values.Add(item.GetString() ?? "");
                            }
                        }


                        // An array with no string elements, such as [] or [1, 2], gives an empty
                        // list and falls back to the defaults. The configured list therefore
                        // always has at least one entry.
                        if (values.Any())
                        {
                            Console.WriteLine($"Read weak algorithms from parameters.json: {string.Join(", ", values)}");
                            return values;
                        }
                    }
                }

                // Reached when the key is absent, the value is not an array, or the array yields
                // no strings.
                Console.WriteLine("Warning: CA-CRYPTO-002 parameter not found or invalid, using default weak algorithms list");
                return new List<string> { "MD5", "SHA1", "DES", "RC4", "3DES" };
            }
            catch (Exception ex)
            {
                // Covers I/O errors and malformed JSON alike.
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default weak algorithms list");
                return new List<string> { "MD5", "SHA1", "DES", "RC4", "3DES" };
            }
        }

        /// <summary>
        /// Gets prohibited EKUs list from parameters.json for CA-CRYPTO-003
        /// </summary>
        private List<string> GetProhibitedEkusFromParameters()
        {
            // Same loading rules as the weak-algorithm loader, under key "CA-CRYPTO-003", with a
            // six-name default. The default names are exactly the mapped names for the first six
            // OIDs in GetEkuFriendlyName, so they match without further configuration.
            try
            {
                string paramsPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(paramsPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default prohibited EKU list");
                    return new List<string> { "Server Authentication", "Client Authentication", "Code Signing", "Email Protection", "Time Stamping", "OCSP Signing" };
                }

                string json = File.ReadAllText(paramsPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                if (parameters != null && parameters.ContainsKey("CA-CRYPTO-003"))
                {
                    var jsonArray = parameters["CA-CRYPTO-003"];
                    if (jsonArray.ValueKind == JsonValueKind.Array)
                    {
                        var values = new List<string>();
                        foreach (var item in jsonArray.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                values.Add(item.GetString() ?? "");
                            }
                        }

                        // An empty or all-non-string array falls back to the default list, as in
                        // the weak-algorithm loader.
                        if (values.Any())
                        {
                            Console.WriteLine($"Read prohibited EKUs from parameters.json: {string.Join(", ", values)}");
                            return values;
                        }
                    }
                }

                Console.WriteLine("Warning: CA-CRYPTO-003 parameter not found or invalid, using default prohibited EKU list");
                return new List<string> { "Server Authentication", "Client Authentication", "Code Signing", "Email Protection", "Time Stamping", "OCSP Signing" };
            }
            catch (Exception ex)
            {
                // Any exception while reading or parsing yields the default list, so the EKU check
                // always has names to compare.
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default prohibited EKU list");
                return new List<string> { "Server Authentication", "Client Authentication", "Code Signing", "Email Protection", "Time Stamping", "OCSP Signing" };
            }
        }

        /// <summary>
        /// Gets a friendly name for an EKU OID
        /// </summary>
        private string GetEkuFriendlyName(string oid)
        {
            return oid switch
            {
                "1.3.6.1.5.5.7.3.1" => "Server Authentication",
                "1.3.6.1.5.5.7.3.2" => "Client Authentication",
                "1.3.6.1.5.5.7.3.3" => "Code Signing",
                "1.3.6.1.5.5.7.3.4" => "Email Protection",
                "1.3.6.1.5.5.7.3.8" => "Time Stamping",
                "1.3.6.1.5.5.7.3.9" => "OCSP Signing",
                "1.3.6.1.4.1.311.10.3.4" => "Document Signing",
                "1.3.6.1.4.1.311.10.3.12" => "Lifetime Signing",
                "1.3.6.1.4.1.311.20.2.2" => "Smart Card Logon",
                _ => oid
            };
        }

        /// <summary>
        /// Runs CA-CRYPTO-004 audit control to validate basic constraint
        /// </summary>
        private async Task<AuditControlResult> RunBasicConstraintAudit(CertificateAuthority ca)
        {
            var startTime = DateTime.Now;
            // Expected values come as a tuple. expectedPathLength -1 means "do not check path
            // length".
            var (expectedCA, expectedPathLength) = GetBasicConstraintsFromParameters();

            var result = new AuditControlResult
            {
                ControlId = "CA-CRYPTO-004",
                ControlName = "CA Certificate Basic Constraints Validation",
                Severity = Severity.High,
                ExpectedResult = "CA certificate basic constraints should match configured values",
                CertificateAuthority = ca.Name
            };

            try
            {
                // First, check if CA-CRYPTO-001 has already retrieved and saved the certificate
                var certData = await GetExistingCACertificate(ca.Name);
                var certificateSource = "Audit-Results directory";

                // If not found in Audit-Results, retrieve from AD
                if (certData == null || certData.Length == 0)
                {
                    certData = await RetrieveCACertificateFromAD(ca.Name);
                    certificateSource = "Active Directory";
                }

                if (certData == null || certData.Length == 0)
                {
                    result.Status = ControlStatus.Error;
                    result.Evidence = $"Could not retrieve CA certificate for {ca.Name} from any source.";
                    result.Recommendation = "Check AD connectivity and ensure the CA certificate exists in the Certification Authorities container or Audit-Results directory.";
                    result.ExecutionDuration = DateTime.Now - startTime;
                    SaveControlEvidence(result);
                    return result;
                }

                // Parse the CA certificate
                var cert = new X509Certificate2(certData);

                // Extract certificate details
                string subject = cert.Subject;
                string issuer = cert.Issuer;
                string thumbprint = cert.Thumbprint;
                DateTime validFrom = cert.NotBefore;
                DateTime validTo = cert.NotAfter;

                // Extract Basic Constraints
                bool actualCA = false;
                // -1 stands for "no path length constraint present" and is also the value kept
                // when the certificate has no Basic Constraints extension at all.
                int actualPathLength = -1;

                // Find Basic Constraints extension (OID: 2.5.29.19)
                foreach (var extension in cert.Extensions)
                {
                    // Matches the Basic Constraints extension by its OID string. A certificate
                    // without it keeps actualCA false, so it fails whenever expectedCA is true.
                    if (extension.Oid?.Value == "2.5.29.19")
                    {
                        // Cast to X509BasicConstraintsExtension to get the parsed constraints
                        if (extension is X509BasicConstraintsExtension bcExtension)
                        {
                            actualCA = bcExtension.CertificateAuthority;
                            // PathLengthConstraint is only meaningful when HasPathLengthConstraint
                            // is true. Otherwise the -1 sentinel is stored so the evidence prints
                            // "No constraint".
                            actualPathLength = bcExtension.HasPathLengthConstraint ? bcExtension.PathLengthConstraint : -1;
                            // Stops at the first Basic Constraints extension that parses; any
                            // later one is ignored.
                            break;
                        }
                    }
                }

                // Determine compliance
                bool caFlagCompliant = (actualCA == expectedCA);
                // An expected value of -1 accepts any actual path length. Otherwise the values
                // must be equal: expected 0 with actual -1 (no constraint) fails, and expected 0
                // with actual 0 passes.
                bool pathLengthCompliant = (expectedPathLength == -1 || actualPathLength == expectedPathLength);
                // Both parts must hold. For example, expected (true, 0) against a certificate with
                // CA true and no path length gives CA Flag PASS, Path Length FAIL, and overall
                // NON-COMPLIANT.
                bool overallCompliant = caFlagCompliant && pathLengthCompliant;

                // Build evidence
                var evidence = new System.Text.StringBuilder();
                evidence.AppendLine($"CA Certificate Details:");
                evidence.AppendLine($"  Subject: {subject}");
                evidence.AppendLine($"  Issuer: {issuer}");
                evidence.AppendLine($"  Thumbprint: {thumbprint}");
                evidence.AppendLine($"  Valid From: {validFrom:yyyy-MM-dd}");
                evidence.AppendLine($"  Valid To: {validTo:yyyy-MM-dd}");
                evidence.AppendLine($"  Certificate Source: {certificateSource}");
                evidence.AppendLine();
                evidence.AppendLine($"Basic Constraints Found:");
                evidence.AppendLine($"  CA: {actualCA}");
                // The -1 sentinel is rendered as text here and for the expected value below, so it
                // never appears as a number in the evidence.
                evidence.AppendLine($"  Path Length: {(actualPathLength == -1 ? "No constraint" : actualPathLength.ToString())}");
                evidence.AppendLine();
                evidence.AppendLine($"Expected Basic Constraints (from parameters.json):");
                evidence.AppendLine($"  CA: {expectedCA}");
                evidence.AppendLine($"  Path Length: {(expectedPathLength == -1 ? "No constraint" : expectedPathLength.ToString())}");
                evidence.AppendLine();
                evidence.AppendLine($"Validation Results:");
                evidence.AppendLine($"  CA Flag: {(caFlagCompliant ? "PASS" : "FAIL")}");
                evidence.AppendLine($"  Path Length: {(pathLengthCompliant ? "PASS" : "FAIL")}");
                evidence.AppendLine($"  Overall: {(overallCompliant ? "COMPLIANT" : "NON-COMPLIANT")}");
                evidence.AppendLine();
                evidence.AppendLine($"Certificate reused from CA-CRYPTO-001");

                result.Evidence = evidence.ToString();
                result.ExecutionDuration = DateTime.Now - startTime;

                // overallCompliant decides the status, mirroring the Overall line already written
                // to the evidence.
                if (overallCompliant)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "CA certificate basic constraints match the configured values.";
                }
                else
                {
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Reissue CA certificate with correct basic constraints.";
                }

                SaveControlEvidence(result);
                return result;
            }
            catch (Exception ex)
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"Error validating CA certificate basic constraints: {ex.Message}";
                result.Recommendation = "Check certificate parsing and ensure the CA certificate is valid.";
                result.ExecutionDuration = DateTime.Now - startTime;
                SaveControlEvidence(result);
                return result;
            }
        }

        /// <summary>
        /// Gets basic constraints from parameters.json for CA-CRYPTO-004
        /// </summary>
        private (bool expectedCA, int expectedPathLength) GetBasicConstraintsFromParameters()
        {
            try
            {
                string paramsPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
                if (!File.Exists(paramsPath))
                {
                    Console.WriteLine("Warning: parameters.json not found, using default basic constraints (CA: true, Path Length: -1)");
                    return (true, -1);
                }

                string json = File.ReadAllText(paramsPath);
                var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                if (parameters != null && parameters.ContainsKey("CA-CRYPTO-004"))
                {
                    var jsonArray = parameters["CA-CRYPTO-004"];
                    if (jsonArray.ValueKind == JsonValueKind.Array)
                    {
                        var values = new List<string>();
                        foreach (var item in jsonArray.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                values.Add(item.GetString() ?? "");
                            }
                        }

                        // Needs at least two string entries; extra entries are ignored. One entry,
                        // or none, falls back to (true, -1).
                        if (values.Count >= 2)
                        {
                            // Only the literal "CA", in any case, sets the expected flag to true.
                            // For example ["ca", "0"] gives (true, 0), while ["EndEntity", "0"] or
                            // ["true", "0"] give (false, 0).
                            bool expectedCA = values[0].Equals("CA", StringComparison.OrdinalIgnoreCase);
                            int expectedPathLength = -1;

                            // A second entry that is not an integer, e.g. "none", leaves
                            // expectedPathLength at -1, which disables the path length comparison.
                            // A configured "-1" has the same effect.
                            if (int.TryParse(values[1], out int pathLength))
                            {
                                expectedPathLength = pathLength;
                            }

                            Console.WriteLine($"Read basic constraints from parameters.json: CA={expectedCA}, PathLength={expectedPathLength}");
                            return (expectedCA, expectedPathLength);
                        }
                    }
                }

                Console.WriteLine("Warning: CA-CRYPTO-004 parameter not found or invalid, using default basic constraints (CA: true, Path Length: -1)");
                // The defaults expect the CA flag set and accept any path length.
                return (true, -1);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default basic constraints (CA: true, Path Length: -1)");
                return (true, -1);
            }
        }


        /// <summary>
        /// Saves CA certificate to Audit-Results directory
        /// </summary>
        private async Task SaveCACertificateToAuditResults(string caName, byte[] certificateData, string controlId = "CA-CRYPTO-001")
        {
            // Like the two-argument version, but the file name prefix comes from controlId, e.g.
            // "CA-CRYPTO-003-IssuingCA1.cer". Calls that pass only two arguments bind to the
            // two-argument overload, because C# prefers the candidate that needs no default
            // parameter filled in.
            try
            {
                string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");

                // Ensure directory exists
                if (!Directory.Exists(auditResultsDir))
                {
                    Directory.CreateDirectory(auditResultsDir);
                }

                // Generate filename: Use the control ID that triggered the certificate retrieval
                string fileName = $"{controlId}-{caName}.cer";
                // The file is written into the same Audit-Results folder as the evidence text
                // files, and an existing file with this name is overwritten.
                string filePath = Path.Combine(auditResultsDir, fileName);

                // Write certificate file
                await File.WriteAllBytesAsync(filePath, certificateData);

                Console.WriteLine($"CA certificate saved: {filePath}");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, as in the other writers, so the caller
                // continues either way.
                Console.WriteLine($"Warning: Failed to save CA certificate for {caName}: {ex.Message}");
            }
        }
    }
}
