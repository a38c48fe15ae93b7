/*
 * Builds the audit services by hand, runs the full audit once, and writes that one report to
 * Audit-Results as JSON, CSV and a text summary, plus per-control evidence files. It then prints a
 * coloured summary and the names of the files it wrote.
 */
using PKI_Auditor.Services;

namespace PKI_Auditor
{
    /// <summary>
    /// Runs the full audit and writes its reports and evidence into Audit-Results under the working
    /// directory, which also holds parameters.json.
    /// </summary>
    public class Program
    {
        public static async Task Main()
        {
            // One DomainService instance is shared: PrivilegeService gets it through its
            // constructor and AuditService gets it directly.
            var domainService = new DomainService();
            var auditService = new AuditService(
                new CertificateAuthorityService(),
                new ConnectivityService(),
                new CertUtilService(),
                new PrivilegeService(domainService),
                domainService);
            var reportService = new ReportService();

            // The report's ReportTime is read below to name the output files, so files are written
            // only after the whole audit has finished.
            var report = await auditService.RunFullAudit();

            var outputDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
            Directory.CreateDirectory(outputDirectory);
            // The yyyyMMdd-HHmmss stamp gives the JSON, CSV and summary files one shared stem, and
            // names that sort in time order.
            var reportName = $"PKI-Audit-Report-{report.ReportTime:yyyyMMdd-HHmmss}";
            var jsonFile = Path.Combine(outputDirectory, $"{reportName}.json");
            var csvFile = Path.Combine(outputDirectory, $"{reportName}.csv");
            var summaryFile = Path.Combine(outputDirectory, $"{reportName}-Summary.txt");

            await reportService.SaveReportAsJson(report, jsonFile);
            await reportService.SaveReportAsCsv(report, csvFile);
            await File.WriteAllTextAsync(summaryFile, reportService.GenerateSummaryReport(report));
            // The evidence files are written into the same directory as the reports, not a
            // subfolder.
            await reportService.SaveIndividualControlResults(report, outputDirectory);

            Console.WriteLine();
            reportService.DisplaySummaryReportWithColors(report);

            Console.WriteLine($"Reports written to {outputDirectory}:");
            Console.WriteLine($"  {Path.GetFileName(jsonFile)}");
            Console.WriteLine($"  {Path.GetFileName(csvFile)}");
            Console.WriteLine($"  {Path.GetFileName(summaryFile)}");
            Console.WriteLine("  per-control evidence files (<Control ID>-<CA>.txt) beside them");
        }
    }
}
