/*
 * Turns an audit report into output: an indented camelCase JSON file, a flat CSV with one row per
 * control result, one text file per selected control, a plain-text summary string, and the same
 * summary printed to the console in colour. The summary string and the console output walk the
 * report in the same order: authority counts and details, control totals, severity totals, results
 * sorted by control ID, then critical findings that did not pass. Private helpers escape CSV
 * fields, map statuses to display words, pick console colours and shorten long evidence. Each file
 * is written in one call that replaces any file already at that path.
 */
using PKI_Auditor.Models;
using System.Text;
using System.Text.Json;

namespace PKI_Auditor.Services
{
    public class ReportService : IReportService
    {
        /// <summary>
        /// Serializes the whole report in one pass and writes it to filePath, overwriting any
        /// existing file. Because of the camelCase policy, a property such as ControlId is written
        /// as controlId.
        /// </summary>
        public async Task SaveReportAsJson(AuditReport report, string filePath)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            var json = JsonSerializer.Serialize(report, options);
            await File.WriteAllTextAsync(filePath, json);
        }
        /// <summary>
        /// Builds the whole CSV in memory and writes it once at the end, so an exception while
        /// building rows writes nothing. An empty ControlResults list still yields a file holding
        /// only the header row.
        /// </summary>
        public async Task SaveReportAsCsv(AuditReport report, string filePath)
        {
            var csv = new StringBuilder();
            
            // Header
            csv.AppendLine("ControlID,ControlName,Severity,Status,CA,ExecutionTime,Duration,Evidence,Recommendation");
            
            // Data rows
            foreach (var result in report.ControlResults)
            {
                // Line breaks become spaces before escaping so each result stays on one physical
                // row; for example a\r\nb becomes "a  b" with two spaces. A null value passes
                // through ?. as null and is written as an empty field.
                var evidence = EscapeCsvField(result.Evidence?.Replace("\n", " ").Replace("\r", " "));
                var recommendation = EscapeCsvField(result.Recommendation?.Replace("\n", " ").Replace("\r", " "));
                
                // Names pass through EscapeCsvField too. The other values are written as they
                // stand, and the duration uses TimeSpan's default format.
                csv.AppendLine($"{result.ControlId},{EscapeCsvField(result.ControlName)},{result.Severity},{result.Status}," +
                              $"{EscapeCsvField(result.CertificateAuthority)},{result.ExecutionTime:yyyy-MM-dd HH:mm:ss}," +
                              $"{result.ExecutionDuration},{evidence},{recommendation}");
            }
            
            await File.WriteAllTextAsync(filePath, csv.ToString());
        }
        /// <summary>
        /// Writes one text file for each result whose ControlId starts with PKI-TEST or CA-CONFIG;
        /// every other result is skipped. The output directory is created first when it does not
        /// exist.
        /// </summary>
        public async Task SaveIndividualControlResults(AuditReport report, string outputDirectory)
        {
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            foreach (var result in report.ControlResults)
            {
                // Include CA name in filename
                if (result.ControlId.StartsWith("PKI-TEST") || result.ControlId.StartsWith("CA-CONFIG"))
                {
                    // Example: ControlId PKI-TEST-01 with an empty or N/A authority gives
                    // PKI-TEST-01-GLOBAL.txt. Two results that share both ID and authority map to
                    // the same name, and the later one overwrites the earlier.
                    string caSuffix = result.CertificateAuthority;

                    if (string.IsNullOrEmpty(caSuffix) || caSuffix == "N/A")
                    {
                        caSuffix = "GLOBAL";
                    }

                    var controlFile = $"{result.ControlId}-{caSuffix}.txt";
                    var controlFilePath = Path.Combine(outputDirectory, controlFile);

                    // Header fields come first, then the Expected Result, Evidence and
                    // Recommendation blocks separated by blank lines; multi-line evidence is kept
                    // as is here, unlike in the CSV.
                    var content = new StringBuilder();
                    content.AppendLine($"Control ID: {result.ControlId}");
                    content.AppendLine($"Control Name: {result.ControlName}");
                    content.AppendLine($"Severity: {result.Severity}");
                    content.AppendLine($"Status: {result.Status}");
                    content.AppendLine($"Certificate Authority: {result.CertificateAuthority}");
                    content.AppendLine($"Execution Time: {result.ExecutionTime:yyyy-MM-dd HH:mm:ss}");
                    content.AppendLine($"Duration: {result.ExecutionDuration}");
                    content.AppendLine();
                    content.AppendLine("Expected Result:");
                    content.AppendLine(result.ExpectedResult);
                    content.AppendLine();
                    content.AppendLine("Evidence:");
                    content.AppendLine(result.Evidence);
                    content.AppendLine();
                    content.AppendLine("Recommendation:");
                    content.AppendLine(result.Recommendation);

                    await File.WriteAllTextAsync(controlFilePath, content.ToString());
                }
            }
        }
        /// <summary>
        /// Builds the same summary that DisplaySummaryReportWithColors prints, but as an uncoloured
        /// string. The two must be edited together if their outputs are to keep matching.
        /// </summary>
        public string GenerateSummaryReport(AuditReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== PKI TRUST AUDITOR SUMMARY REPORT ===");
            sb.AppendLine($"Report ID: {report.ReportId}");
            sb.AppendLine($"Report Time: {report.ReportTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("=== CERTIFICATE AUTHORITIES ===");
            sb.AppendLine($"Total Discovered: {report.CertificateAuthorities.Count}");
            // Reachable and unreachable counts come from the same list with opposite tests, so
            // they always add up to Total Discovered.
            sb.AppendLine($"Reachable: {report.CertificateAuthorities.Count(ca => ca.IsReachable)}");
            sb.AppendLine($"Unreachable: {report.CertificateAuthorities.Count(ca => !ca.IsReachable)}");
            sb.AppendLine();

            foreach (var ca in report.CertificateAuthorities)
            {
                sb.AppendLine($"  {ca.Name} ({ca.ComputerName})");
                sb.AppendLine($"    DNS: {ca.DNSName}");
                sb.AppendLine($"    Reachable: {ca.IsReachable}");
                sb.AppendLine($"    Method: {ca.ConnectivityMethod}");
                sb.AppendLine();
            }
            sb.AppendLine("=== AUDIT CONTROLS SUMMARY ===");
            sb.AppendLine($"Total Controls: {report.TotalControls}");
            sb.AppendLine($"Passed: {report.PassedControls}");
            sb.AppendLine($"Failed: {report.FailedControls}");
            sb.AppendLine($"Errors: {report.ErrorControls}");
            sb.AppendLine($"Skipped: {report.SkippedControls}");
            // F1 keeps one decimal place, so 87.456 prints as 87.5%.
            sb.AppendLine($"Success Rate: {report.SuccessRate:F1}%");
            sb.AppendLine();
            sb.AppendLine("=== SEVERITY BREAKDOWN ===");
            sb.AppendLine($"Critical: {report.CriticalControls}");
            sb.AppendLine($"High: {report.HighControls}");
            sb.AppendLine($"Medium: {report.MediumControls}");
            sb.AppendLine($"Low: {report.LowControls}");
            sb.AppendLine();
            sb.AppendLine("=== CONTROL RESULTS DETAILS ===");

            // Results are sorted by ControlId for display only. OrderBy is stable, so results
            // sharing an ID, such as the same control recorded for different authorities, keep
            // their original relative order.
            foreach (var result in report.ControlResults.OrderBy(r => r.ControlId))
            {
                sb.AppendLine($"  {result.ControlId}: {result.ControlName}");
                sb.AppendLine($"    Status: {GetStatusDisplayText(result.Status)}");
                sb.AppendLine($"    Severity: {result.Severity}");
                sb.AppendLine($"    CA: {result.CertificateAuthority}");
                sb.AppendLine($"    Duration: {result.ExecutionDuration}");
                sb.AppendLine();
            }

            // Critical findings are every Critical result whose status is anything but Success, so
            // Failure, PartialSuccess, Error and NotRun all appear here. The section is omitted
            // when none match, and these entries keep ControlResults order, not the sorted order
            // above.
            var criticalResults = report.ControlResults
                .Where(r => r.Severity == Severity.Critical && r.Status != ControlStatus.Success)
                .ToList();

            if (criticalResults.Any())
            {
                sb.AppendLine("=== CRITICAL FINDINGS ===");
                foreach (var result in criticalResults)
                {
                    sb.AppendLine($"  {result.ControlId}: {result.ControlName}");
                    sb.AppendLine($"    Status: {GetStatusDisplayText(result.Status)}");
                    sb.AppendLine($"    CA: {result.CertificateAuthority}");
                    // Truncate cuts the evidence to its first 100 characters plus three dots.
                    sb.AppendLine($"    Evidence: {Truncate(result.Evidence, 100)}");
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Returns an empty string for null or empty input. A field containing a comma, quote, CR
        /// or LF is wrapped in quotes with inner quotes doubled, so a "b",c becomes "a ""b"",c"
        /// inside outer quotes. Any other field is returned unchanged.
        /// </summary>
        private string EscapeCsvField(string? field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            // If field contains comma, quote, or newline, wrap in quotes and escape quotes
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }

            return field;
        }
        /// <summary>
        /// Maps each listed status to its display word; any other value falls back to the enum
        /// name.
        /// </summary>
        private string GetStatusDisplayText(ControlStatus status)
        {
            return status switch
            {
                ControlStatus.Success => "Passed",
                ControlStatus.Failure => "Failed",
                ControlStatus.PartialSuccess => "Partially Pass",
                ControlStatus.Error => "Error",
                ControlStatus.NotRun => "Not Run",
                _ => status.ToString()
            };
        }
        /// <summary>
        /// Console twin of GenerateSummaryReport, with the same sections and order, but with
        /// counts, statuses and severities coloured. Each coloured value is written with WriteLine
        /// and followed by ResetColor so the colour does not spill into the next label.
        /// </summary>
        public void DisplaySummaryReportWithColors(AuditReport report)
        {
            Console.WriteLine("=== PKI TRUST AUDITOR SUMMARY REPORT ===");
            Console.WriteLine($"Report ID: {report.ReportId}");
            Console.WriteLine($"Report Time: {report.ReportTime:yyyy-MM-dd HH:mm:ss}");
            Console.WriteLine();

            Console.WriteLine("=== CERTIFICATE AUTHORITIES ===");
            Console.WriteLine($"Total Discovered: {report.CertificateAuthorities.Count}");
            Console.WriteLine($"Reachable: {report.CertificateAuthorities.Count(ca => ca.IsReachable)}");
            Console.WriteLine($"Unreachable: {report.CertificateAuthorities.Count(ca => !ca.IsReachable)}");
            Console.WriteLine();

            foreach (var ca in report.CertificateAuthorities)
            {
                Console.WriteLine($"  {ca.Name} ({ca.ComputerName})");
                Console.WriteLine($"    DNS: {ca.DNSName}");
                Console.WriteLine($"    Reachable: {ca.IsReachable}");
                Console.WriteLine($"    Method: {ca.ConnectivityMethod}");
                Console.WriteLine();
            }

            Console.WriteLine("=== AUDIT CONTROLS SUMMARY ===");
            Console.WriteLine($"Total Controls: {report.TotalControls}");

            // Passed with color
            Console.Write("Passed: ");
            // Each count takes the colour that SetStatusColor gives its matching status, so Passed
            // is green, Failed red, Errors magenta and Skipped gray.
            SetStatusColor(ControlStatus.Success);
            Console.WriteLine($"{report.PassedControls}");
            Console.ResetColor();

            // Failed with color
            Console.Write("Failed: ");
            SetStatusColor(ControlStatus.Failure);
            Console.WriteLine($"{report.FailedControls}");
            Console.ResetColor();

            // Errors with color
            Console.Write("Errors: ");
            SetStatusColor(ControlStatus.Error);
            Console.WriteLine($"{report.ErrorControls}");
            Console.ResetColor();

            // Skipped
            Console.Write("Skipped: ");
            SetStatusColor(ControlStatus.NotRun);
            Console.WriteLine($"{report.SkippedControls}");
            Console.ResetColor();

            // Printed in the default colour, which the ResetColor just before it restored.
            Console.WriteLine($"Success Rate: {report.SuccessRate:F1}%");
            Console.WriteLine();

            Console.WriteLine("=== SEVERITY BREAKDOWN ===");

            // Critical with color
            Console.Write("Critical: ");
            // Severity totals use SetSeverityColor: Critical red, High yellow, Medium blue, Low
            // green.
            SetSeverityColor(Severity.Critical);
            Console.WriteLine($"{report.CriticalControls}");
            Console.ResetColor();

            // High with color
            Console.Write("High: ");
            SetSeverityColor(Severity.High);
            Console.WriteLine($"{report.HighControls}");
            Console.ResetColor();

            // Medium with color
            Console.Write("Medium: ");
            SetSeverityColor(Severity.Medium);
            Console.WriteLine($"{report.MediumControls}");
            Console.ResetColor();

            // Low with color
            Console.Write("Low: ");
            SetSeverityColor(Severity.Low);
            Console.WriteLine($"{report.LowControls}");
            Console.ResetColor();

            Console.WriteLine();
            Console.WriteLine("=== CONTROL RESULTS DETAILS ===");

            foreach (var result in report.ControlResults.OrderBy(r => r.ControlId))
            {
                Console.WriteLine($"  {result.ControlId}: {result.ControlName}");

                // Status with color
                Console.Write("    Status: ");
                // The label is written before the colour is set, so only the value after it is
                // coloured.
                SetStatusColor(result.Status);
                Console.WriteLine(GetStatusDisplayText(result.Status));
                Console.ResetColor();

                // Severity with color
                Console.Write("    Severity: ");
                SetSeverityColor(result.Severity);
                Console.WriteLine($"{result.Severity}");
                Console.ResetColor();

                Console.WriteLine($"    CA: {result.CertificateAuthority}");
                Console.WriteLine($"    Duration: {result.ExecutionDuration}");
                Console.WriteLine();
            }

            // Uses the same filter as the string summary, so both list the same findings.
            var criticalResults = report.ControlResults
                .Where(r => r.Severity == Severity.Critical && r.Status != ControlStatus.Success)
                .ToList();

            if (criticalResults.Any())
            {
                Console.WriteLine("=== CRITICAL FINDINGS ===");
                foreach (var result in criticalResults)
                {
                    Console.WriteLine($"  {result.ControlId}: {result.ControlName}");

                    // Status with color
                    Console.Write("    Status: ");
                    SetStatusColor(result.Status);
                    Console.WriteLine(GetStatusDisplayText(result.Status));
                    Console.ResetColor();

                    Console.WriteLine($"    CA: {result.CertificateAuthority}");
                    Console.WriteLine($"    Evidence: {Truncate(result.Evidence, 100)}");
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Sets only the foreground colour. Status values not listed reset the console instead of
        /// keeping a colour left over from an earlier call.
        /// </summary>
        private void SetStatusColor(ControlStatus status)
        {
            switch (status)
            {
                case ControlStatus.Success:
                    Console.ForegroundColor = ConsoleColor.Green;
                    break;
                case ControlStatus.Failure:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case ControlStatus.PartialSuccess:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case ControlStatus.Error:
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    break;
                case ControlStatus.NotRun:
                    Console.ForegroundColor = ConsoleColor.Gray;
                    break;
                default:
                    Console.ResetColor();
                    break;
            }
        }
        /// <summary>
        /// Critical shares red with Failure and Low shares green with Success, so colour alone does
        /// not tell a severity from a status.
        /// </summary>
        private void SetSeverityColor(Severity severity)
        {
            switch (severity)
            {
                case Severity.Critical:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case Severity.High:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case Severity.Medium:
                    Console.ForegroundColor = ConsoleColor.Blue;
                    break;
                case Severity.Low:
                    Console.ForegroundColor = ConsoleColor.Green;
                    break;
                default:
                    Console.ResetColor();
                    break;
            }
        } 
        /// <summary>
        /// Returns the text unchanged when it is null, empty or at most maxLength long; otherwise
        /// it keeps the first maxLength characters and appends three dots. With maxLength 100, a
        /// 150-character string becomes 103 characters, and one of exactly 100 is left whole. A
        /// null input comes back as null, which interpolation prints as nothing.
        /// </summary>
        private string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;
            return text.Substring(0, maxLength) + "...";

        }

    }
}
