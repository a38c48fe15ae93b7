/*
 * Contracts for the auditor's parts: finding certificate authorities, testing how each can be
 * reached, reading domain names, running certutil and related checks, running the audit stages,
 * saving reports and checking the user's privileges. The types flow between them. Discovery yields
 * CertificateAuthority records. The execution methods take a connectivity method string, as
 * CertificateAuthority.ConnectivityMethod holds. Each check yields an AuditControlResult, and the
 * stage lists fit AuditReport.ControlResults. The report methods take that finished AuditReport.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Interface for certificate authority discovery service
    /// </summary>
    public interface ICertificateAuthorityService
    {
        List<CertificateAuthority> DiscoverCertificateAuthorities();
    }

    /// <summary>
    /// Interface for domain connectivity service
    /// </summary>
    public interface IConnectivityService
    {
        /// <summary>
        /// Each check takes only a computer name and reports just reachable or not.
        /// </summary>
        bool TestWmiConnectivity(string computerName);
        bool TestPowerShellConnectivity(string computerName);
        /// <summary>
        /// Has no return value, so any outcome can reach callers only through the
        /// CertificateAuthority it is given or by an exception.
        /// </summary>
        void TestCertificateAuthorityConnectivity(CertificateAuthority ca);
    }

    /// <summary>
    /// Interface for domain information service
    /// </summary>
    public interface IDomainService
    {
        string GetDomainNamingContext();
        string GetDomainComponents();
    }

    /// <summary>
    /// Interface for certutil command execution service
    /// </summary>
    public interface ICertUtilService
    {
        /// <summary>
        /// Arguments go as one string and the output comes back as raw text, not as a control
        /// result.
        /// </summary>
        Task<string> ExecuteCertUtilCommand(string computerName, string arguments, string connectivityMethod);
        /// <summary>
        /// These checks take the authority name, its computer and the connectivity method, and each
        /// wraps its outcome in one AuditControlResult.
        /// </summary>
        Task<AuditControlResult> GetCARegistryConfiguration(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> GetCATemplates(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> GetCAAuthorityInformationAccess(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> GetCACRLDistributionPoint(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> GetCAPolicyInf(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> ExecutePowerShellScript(string caName, string computerName, string connectivityMethod);
        Task<AuditControlResult> GetCertSvcServiceStatus(string caName, string computerName, string connectivityMethod);
    }

    /// <summary>
    /// Interface for main audit service
    /// </summary>
    public interface IAuditService
    {
        /// <summary>
        /// Returns a whole report, while the stage methods below each take the authority list and
        /// return only results.
        /// </summary>
        Task<AuditReport> RunFullAudit();
        Task<List<AuditControlResult>> RunConnectivityTests(List<CertificateAuthority> certificateAuthorities);
        Task<List<AuditControlResult>> RunConfigurationAudits(List<CertificateAuthority> certificateAuthorities);
        Task<List<AuditControlResult>> RunTemplateAudits(List<CertificateAuthority> certificateAuthorities);
        Task<List<AuditControlResult>> RunCryptographicAudits(List<CertificateAuthority> certificateAuthorities);
    }

    /// <summary>
    /// Interface for report generation service
    /// </summary>
    public interface IReportService
    {
        Task SaveReportAsJson(AuditReport report, string filePath);
        Task SaveReportAsCsv(AuditReport report, string filePath);
        /// <summary>
        /// Writes into a directory, unlike the two methods above, which take a single file path.
        /// </summary>
        Task SaveIndividualControlResults(AuditReport report, string outputDirectory);
        /// <summary>
        /// Returns the summary as text, while the display method below returns nothing.
        /// </summary>
        string GenerateSummaryReport(AuditReport report);
        void DisplaySummaryReportWithColors(AuditReport report);
    }

    /// <summary>
    /// Interface for privilege validation service
    /// </summary>
    public interface IPrivilegeService
    {
        bool IsUserDomainOrEnterpriseAdmin();
        List<string> GetCurrentUserGroups();
        /// <summary>
        /// Returns an AuditControlResult, so the privilege check can sit in a report beside the
        /// other controls.
        /// </summary>
        AuditControlResult ValidateUserPrivileges();
    }
}
