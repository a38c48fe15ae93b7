using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Management;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    public partial class AuditService
    {
    // Simple class to store AIA entry
    private class AIAEntry
    {
        /// <summary>
        /// Only the Uri default is set; the three flags start false.
        /// </summary>
        public string Uri { get; set; } = string.Empty;
        public bool AddToCertificateAia { get; set; }
        public bool AddToCertificateOcsp { get; set; }
    }

    // Simple class to store CDP entry
    private class CDPEntry
    {
        public string Uri { get; set; } = string.Empty;
        public bool PublishToServer { get; set; }
        public bool PublishDeltaToServer { get; set; }
        public bool AddToCertificateCdp { get; set; }
        public bool AddToFreshestCrl { get; set; }
        public bool AddToCrlCdp { get; set; }
        public bool AddToCrlIdp { get; set; }
    }

    // Simple class to store key size information
    private class TemplateKeySize
    {
        public string TemplateName { get; set; } = string.Empty;
        public int KeySize { get; set; }
    }

    // Simple class to store schema version information
    private class TemplateSchemaVersion
    {
        public string TemplateName { get; set; } = string.Empty;
        public int SchemaVersion { get; set; }
    }

    // Simple class to store CSP information
    private class TemplateCSP
    {
        public string TemplateName { get; set; } = string.Empty;
        public string CSP { get; set; } = string.Empty;
    }

    // Simple class to store EnrolleeSuppliesSubject information
    private class TemplateEnrolleeSuppliesSubject
    {
        public string TemplateName { get; set; } = string.Empty;
        public bool HasEnrolleeSuppliesSubject { get; set; }
    }



    // Simple class to store template with flags
    private class TemplateWithFlags
    {
        public string TemplateName { get; set; } = string.Empty;
        public bool HasRestrictedFlag { get; set; }
    }

    // Simple class to store template analysis result
    private class TemplateAnalysisResult
    {
        public List<TemplateWithCTFlagISCA> Templates { get; set; } = new();
        /// <summary>
        /// Raised only in step with an add to Templates, so it never exceeds Templates.Count.
        /// </summary>
        public int TemplatesWithCTFlagISCA { get; set; } = 0;
    }

    // Simple class to store template with CT_FLAG_IS_CA information
    private class TemplateWithCTFlagISCA
    {
        public string TemplateName { get; set; } = string.Empty;
        public bool HasCTFlagISCA { get; set; }
    }

    // Simple class to store CA template validation result
    private class CATemplateValidationResult
    {
        public bool IsCompliant { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
    }

    // Simple class to store template validation result
    private class TemplateValidationResult
    {
        public bool IsCompliant { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public int TemplatesWithRestrictedFlag { get; set; }
        public int TemplatesWithoutRestrictedFlag { get; set; }
    }

    // Helper method to parse template configuration with CT_FLAG_IS_CA from JSON content
    private TemplateAnalysisResult ParseTemplateConfigurationWithCTFlagISCA(string jsonContent)
    {
        // Any unreadable input gives an empty or partial result rather than an exception. An empty
        // result later turns into "FAIL: No templates found".
        var result = new TemplateAnalysisResult();

        try
        {
            // Try to parse as a List<Dictionary<string, object>> (for full dump)
            try
            {
                // The array form is tried first. An empty array "[]" is not returned here. It
                // falls through to the single-object attempt, which throws a JsonException on an
                // array, and the method then returns the empty result.
                var templateArray = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonContent);
                if (templateArray != null && templateArray.Any())
                {
                    ProcessTemplateArray(templateArray, result);
                    return result;
                }
            }
            catch (JsonException)
            {
                // Not an array, try as a single object
            }

            // Try to parse as a Dictionary<string, object> (for single template)
            try
            {
                var singleTemplate = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent);
                // A single object without an exact "TemplateName" key is not counted, so the
                // result stays empty.
                if (singleTemplate != null && singleTemplate.ContainsKey("TemplateName"))
                {
                    ProcessTemplateObject(singleTemplate, result);
                    return result;
                }
            }
            catch (JsonException)
            {
                // Not a valid JSON object
            }

            // Return empty result if no valid structure found
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions from ProcessTemplateObject land here. This includes GetString on a
            // non-string name. Templates added before the failure stay in the returned result, and
            // the rest of the array is skipped.
            Console.WriteLine($"Error parsing template configuration with CT_FLAG_IS_CA from JSON: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
            return result;
        }
    }

    // Helper method to process template array
    private void ProcessTemplateArray(List<Dictionary<string, object>> templateArray, TemplateAnalysisResult result)
    {
        foreach (var templateObj in templateArray)
        {
            ProcessTemplateObject(templateObj, result);
        }
    }

    // Helper method to process a single template object
    private void ProcessTemplateObject(Dictionary<string, object> template, TemplateAnalysisResult result)
    {
        string templateName = "";
        bool hasCTFlagISCA = false;

        // Get template name
        if (template.ContainsKey("TemplateName"))
        {
            object templateNameObj = template["TemplateName"];
            // System.Text.Json deserialises object-typed dictionary values as JsonElement. The
            // string branch only matters for dictionaries built in code.
            if (templateNameObj is JsonElement templateNameElement)
            {
                // A null name yields "". The template is then dropped at the add below rather than
                // here.
                templateName = templateNameElement.GetString() ?? "";
            }
            else if (templateNameObj is string strValue)
            {
                templateName = strValue;
            }
        }
        else
        {
            // Key lookups are ordinal and case-sensitive. "templateName" is treated as absent.
            return; // Skip if no template name
        }

        // Check for CT_FLAG_IS_CA flag
        if (template.ContainsKey("Attributes"))
        {
            object attributesObj = template["Attributes"];
            if (attributesObj is JsonElement attributesElement)
            {
                if (attributesElement.ValueKind == JsonValueKind.Object)
                {
                    // Every level must be present with the exact key casing "flags" and "Value",
                    // and every level must be an object. Otherwise the template is still listed,
                    // with the flag false.
                    var attributesDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(attributesElement.GetRawText());
                    if (attributesDict != null && attributesDict.ContainsKey("flags"))
                    {
                        JsonElement flagsElement = attributesDict["flags"];
                        if (flagsElement.ValueKind == JsonValueKind.Object)
                        {
                            var flagsDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(flagsElement.GetRawText());
                            if (flagsDict != null && flagsDict.ContainsKey("Value"))
                            {
                                JsonElement flagValueElement = flagsDict["Value"];
                                if (flagValueElement.ValueKind == JsonValueKind.String)
                                {
                                    string? flagValueStr = flagValueElement.GetString();
                                    // Only the first parenthesised run of digits is used. For
                                    // example, "X (192)" gives 192, and 192 & 128 = 128, so it is
                                    // flagged. "X (64)" gives 0, so it is not flagged. With no
                                    // digits in parentheses the flag stays false.
                                    var match = Regex.Match(flagValueStr ?? "", @"\((\d+)\)");
                                    if (match.Success && int.TryParse(match.Groups[1].Value, out int flagValue))
                                    {
                                        hasCTFlagISCA = (flagValue & 128) != 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Add to result list only if we have a template name
        if (!string.IsNullOrEmpty(templateName))
        {
            // Duplicate names are kept as separate entries and counted twice.
            result.Templates.Add(new TemplateWithCTFlagISCA
            {
                TemplateName = templateName,
                HasCTFlagISCA = hasCTFlagISCA
            });

            if (hasCTFlagISCA)
            {
                result.TemplatesWithCTFlagISCA++;
            }
        }
    }



    // Helper method to validate CA template restrictions
    private CATemplateValidationResult ValidateCATemplateRestrictions(TemplateAnalysisResult templateAnalysis)
    {
        var result = new CATemplateValidationResult();

        // Order matters: the empty check must come first. Otherwise zero templates would match the
        // "all templates" case, because 0 == 0.
        if (templateAnalysis.Templates.Count == 0)
        {
            result.IsCompliant = false;
            result.Status = "FAIL: No templates found";
            result.Recommendation = "Configure certificate templates for the CA.";
        }
        else if (templateAnalysis.TemplatesWithCTFlagISCA == 0)
        {
            result.IsCompliant = true;
            result.Status = "PASS: No templates have CT_FLAG_IS_CA";
            result.Recommendation = "No templates contain CT_FLAG_IS_CA. No restrictions apply.";
        }
        else if (templateAnalysis.TemplatesWithCTFlagISCA == templateAnalysis.Templates.Count)
        {
            // Compliance means uniformity. Both none and all flagged pass. For example, 3
            // templates with 1 flagged fail as mixed.
            result.IsCompliant = true;
            result.Status = "PASS: All templates have CT_FLAG_IS_CA";
            result.Recommendation = "All templates contain CT_FLAG_IS_CA. This is acceptable as no other templates exist.";
        }
        else
        {
            result.IsCompliant = false;
            result.Status = "FAIL: Mixed template flags detected";
            result.Recommendation = "Remove CT_FLAG_IS_CA from templates or ensure all templates have the same flag configuration.";
        }

        return result;
    }

    // Helper method to read one attribute's Value text for each template of the CA-CONFIG-006 JSON.
    // Templates without the attribute are skipped. Malformed JSON throws, and each control turns
    // that into an Error result.
    private List<(string TemplateName, string Value)> ReadTemplateAttributeFromJson(string jsonContent, string attributeName)
    {
        var values = new List<(string TemplateName, string Value)>();
        using var document = JsonDocument.Parse(jsonContent);

        // ConvertTo-Json writes a single template as an object rather than a one-item array
        var templates = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { document.RootElement };

        foreach (var template in templates)
        {
            if (template.ValueKind == JsonValueKind.Object &&
                template.TryGetProperty("TemplateName", out var nameElement) && nameElement.ValueKind == JsonValueKind.String &&
                template.TryGetProperty("Attributes", out var attributes) && attributes.ValueKind == JsonValueKind.Object &&
                attributes.TryGetProperty(attributeName, out var attribute) && attribute.ValueKind == JsonValueKind.Object &&
                attribute.TryGetProperty("Value", out var valueElement) && valueElement.ValueKind == JsonValueKind.String &&
                !string.IsNullOrEmpty(nameElement.GetString()))
            {
                values.Add((nameElement.GetString()!, valueElement.GetString() ?? ""));
            }
        }

        return values;
    }

    // Helper method to read a DWORD attribute, written as certutil writes it ("0x800 (2048)"), for
    // each template. Only the decimal in parentheses is used, as ProcessTemplateObject reads flags.
    private List<(string TemplateName, int Value)> ReadTemplateDwordAttributeFromJson(string jsonContent, string attributeName)
    {
        var values = new List<(string TemplateName, int Value)>();
        foreach (var (templateName, value) in ReadTemplateAttributeFromJson(jsonContent, attributeName))
        {
            var match = Regex.Match(value, @"\((\d+)\)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int number))
            {
                values.Add((templateName, number));
            }
        }

        return values;
    }

    /// <summary>
    /// Reads one key of parameters.json from the working directory for the setting readers. Returns
    /// null, after the same warnings the other readers print, when the file is missing or
    /// unreadable, the key is absent or its value fails isValid; the reader then uses its default.
    /// </summary>
    private JsonElement? ReadParameterFromFile(string key, string defaultText, Func<JsonElement, bool> isValid)
    {
        try
        {
            var parametersPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.json");
            if (!File.Exists(parametersPath))
            {
                Console.WriteLine($"Warning: parameters.json not found, using default {defaultText}");
                return null;
            }

            var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(parametersPath));
            if (parameters != null && parameters.TryGetValue(key, out var value) && isValid(value))
            {
                return value;
            }

            Console.WriteLine($"Warning: {key} parameter not found or invalid, using default {defaultText}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Warning: Failed to read parameters.json: {ex.Message}, using default {defaultText}");
            return null;
        }
    }

    // Helper method to read the string items of a parameters.json array, skipping other items
    private static List<string> ReadParameterStrings(JsonElement array)
    {
        return array.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? "")
            .ToList();
    }

    // Helper method to find control evidence file
    private string FindControlEvidenceFile(string controlId, string caName)
    {
        // First, try to find the file in the current working directory (for audit runtime)
        string auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");

        // Check if the audit results directory exists
        if (!Directory.Exists(auditResultsDir))
        {
            // If not found in current directory, return the default path in current directory for new audits
            return Path.Combine(auditResultsDir, $"{controlId}-{caName}.txt");
        }

        // Special handling for CA-CONFIG-006 to always use JSON if available
        if (controlId.Equals("CA-CONFIG-006", StringComparison.OrdinalIgnoreCase))
        {
            // For CA-CONFIG-006, always prefer JSON format
            string[] jsonPatterns = {
                $"{controlId}-{caName}.json",
                $"{controlId.ToLower()}-{caName}.json",
                $"{controlId}-{caName.ToLower()}.json",
                $"{controlId.ToLower()}-{caName.ToLower()}.json"
            };

            // Reached only when Audit-Results exists. For CA-CONFIG-006, every JSON spelling is
            // tried before any TXT, so a TXT file beside a JSON file is ignored.
            foreach (string pattern in jsonPatterns)
            {
                string filePath = Path.Combine(auditResultsDir, pattern);
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }

            // If no JSON files found, check for TXT files as fallback
            string[] txtPatterns = {
                $"{controlId}-{caName}.txt",
                $"{controlId.ToLower()}-{caName}.txt",
                $"{controlId}-{caName.ToLower()}.txt",
                $"{controlId.ToLower()}-{caName.ToLower()}.txt"
            };

            foreach (string pattern in txtPatterns)
            {
                string filePath = Path.Combine(auditResultsDir, pattern);
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }
        }
        else
        {
            // First, try the exact pattern with both possible naming conventions
            string[] exactPatterns = {
                $"{controlId}-{caName}.txt",
                $"{controlId}-{caName}.json",
                $"{controlId.ToLower()}-{caName.ToLower()}.txt",
                $"{controlId.ToLower()}-{caName.ToLower()}.json",
                $"{controlId.ToLower()}-{caName}.txt",
                $"{controlId.ToLower()}-{caName}.json",
                $"{controlId}-{caName.ToLower()}.txt",
                $"{controlId}-{caName.ToLower()}.json"
            };

            // For other controls, TXT is tried before JSON at each spelling. On a case-insensitive
            // file system the lowered variants resolve to the same files as the first two.
            foreach (string pattern in exactPatterns)
            {
                string filePath = Path.Combine(auditResultsDir, pattern);
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }
        }

        // If not found with exact pattern, try to find any file that contains the control ID and CA name
        var allFiles = Directory.GetFiles(auditResultsDir, "*.*")
            .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                       f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();

        // Matching is by substring, so a CA name contained in another (such as "CA1" in "CA10")
        // matches both CAs' files. "First" follows Directory.GetFiles order, which is not
        // guaranteed to be sorted.
        var matchingFiles = allFiles.Where(file =>
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                return fileName.Contains(controlId, StringComparison.OrdinalIgnoreCase) &&
                       fileName.Contains(caName, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        if (matchingFiles.Any())
        {
            foreach (var file in matchingFiles)
            {
                Console.WriteLine($"  - {Path.GetFileName(file)}");
            }

            // Special handling for CA-CONFIG-006 to prefer JSON files
            if (controlId.Equals("CA-CONFIG-006", StringComparison.OrdinalIgnoreCase))
            {
                // First, try to find a JSON file
                var jsonFiles = matchingFiles.Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
                if (jsonFiles.Any())
                {
                    return jsonFiles.First();
                }
            }

            // Return the first TXT file that matches both control ID and CA name
            var txtFiles = matchingFiles.Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToList();
            // For controls other than CA-CONFIG-006, a match set holding only JSON files falls
            // through to the control-only search below.
            if (txtFiles.Any())
            {
                return txtFiles.First();
            }
        }

        // If still not found, try to find any file that contains the control ID, ignoring CA name
        var controlOnlyMatchingFiles = allFiles.Where(file =>
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                return fileName.Contains(controlId, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // These files may belong to a different CA, since the CA name is no longer checked.
        if (controlOnlyMatchingFiles.Any())
        {
            foreach (var file in controlOnlyMatchingFiles)
            {
                Console.WriteLine($"  - {Path.GetFileName(file)}");
            }

            // Special handling for CA-CONFIG-006 to prefer JSON files
            if (controlId.Equals("CA-CONFIG-006", StringComparison.OrdinalIgnoreCase))
            {
                // First, try to find a JSON file
                var jsonFiles = controlOnlyMatchingFiles.Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
                if (jsonFiles.Any())
                {
                    return jsonFiles.First();
                }
            }

            // If specific control ID matches are found, return the first one
            return controlOnlyMatchingFiles.First();
        }

        // If still not found, return the default path in the audit results directory
        string controlDefaultPath = Path.Combine(auditResultsDir, $"{controlId}-{caName}.txt");
        foreach (var file in allFiles)
        {
            Console.WriteLine($"  - {Path.GetFileName(file)}");
        }
        // This path may not exist. Callers must check for the file before reading it.
        return controlDefaultPath;
    }
    }
}
