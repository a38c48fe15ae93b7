/*
 * Decides whether the account running the audit belongs to Domain Admins or Enterprise Admins. It
 * searches the domain naming context for a user whose sAMAccountName equals Environment.UserName
 * and reads the CN of each memberOf value. IsUserDomainOrEnterpriseAdmin returns only the yes/no
 * answer and lets directory errors escape. ValidateUserPrivileges runs the same lookup as control
 * PKI-PRIV-001, turning a non-admin into Failure and a directory error into Error.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Checks in the directory that the user running the audit is a Domain or Enterprise Admin.
    /// </summary>
    public class PrivilegeService : IPrivilegeService
    {
        /// <summary>
        /// These names are compared against group CNs, so only groups listed in the user's memberOf
        /// attribute count.
        /// </summary>
        private static readonly string[] AdminGroups = { "Domain Admins", "Enterprise Admins" };

        private readonly IDomainService _domainService;

        /// <summary>
        /// The naming context is not cached; it is read again on every GetCurrentUserGroups call.
        /// </summary>
        public PrivilegeService(IDomainService domainService)
        {
            _domainService = domainService;
        }

        public bool IsUserDomainOrEnterpriseAdmin()
        {
            return IsAdmin(GetCurrentUserGroups());
        }

        /// <summary>
        /// The CN of each memberOf value of the current user's account; empty when the domain holds
        /// no such account. Directory errors are thrown to the caller.
        /// </summary>
        public List<string> GetCurrentUserGroups()
        {
            // The search starts at the domain root, so the user is found anywhere in that domain.
            using var domainRoot = new DirectoryEntry($"LDAP://{_domainService.GetDomainNamingContext()}");
            using var searcher = new DirectorySearcher(domainRoot)
            {
                Filter = $"(&(objectClass=user)(sAMAccountName={Environment.UserName}))"
            };
            // Only memberOf is requested, which is the only property read below.
            searcher.PropertiesToLoad.Add("memberOf");

            // If several accounts match, only the first result is used.
            var user = searcher.FindOne();
            if (user == null)
            {
                return new List<string>();
            }

            // "CN=Domain Admins,CN=Users,DC=corp,DC=local" gives "Domain Admins".
            return user.Properties["memberOf"]
                .Select(groupDn => groupDn.ToString()!.Split(',')[0])
                .Select(rdn => rdn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? rdn.Substring(3) : rdn)
                .ToList();
        }

        public AuditControlResult ValidateUserPrivileges()
        {
            var startTime = DateTime.Now;
            var result = new AuditControlResult
            {
                ControlId = "PKI-PRIV-001",
                ControlName = "User Privilege Validation",
                Severity = Severity.High,
                ExpectedResult = "The audit runs as a member of Domain Admins or Enterprise Admins",
                CertificateAuthority = "N/A"
            };

            try
            {
                // Any exception from the directory lookup is caught below and reported as Error
                // instead of Failure.
                var groups = GetCurrentUserGroups();
                var isAdmin = IsAdmin(groups);

                // The evidence lists every group found, or "none" when the account is missing or
                // belongs to no groups.
                result.Evidence = $"User: {Environment.UserName}{Environment.NewLine}" +
                                  $"Groups: {(groups.Any() ? string.Join(", ", groups) : "none")}{Environment.NewLine}" +
                                  $"Domain or Enterprise Admin: {(isAdmin ? "YES" : "NO")}";
                if (isAdmin)
                {
                    result.Status = ControlStatus.Success;
                    result.Recommendation = "The user holds the privileges the audit needs.";
                }
                else
                {
                    // A non-admin gets Failure, so a completed lookup that finds no admin group is
                    // kept separate from a lookup that could not run.
                    result.Status = ControlStatus.Failure;
                    result.Recommendation = "Run the audit as a member of Domain Admins or Enterprise Admins, or some controls may fail for lack of access.";
                }
            }
            catch (Exception ex)
            {
                result.Status = ControlStatus.Error;
                result.Evidence = $"User: {Environment.UserName}{Environment.NewLine}Could not read the user's groups from Active Directory: {ex.Message}";
                result.Recommendation = "Check AD connectivity and run the audit on a domain-joined computer.";
            }

            result.ExecutionDuration = DateTime.Now - startTime;
            return result;
        }

        private static bool IsAdmin(List<string> groups)
        {
            // Matching ignores case, so a CN of "domain admins" counts the same as "Domain
            // Admins".
            return groups.Any(group => AdminGroups.Contains(group, StringComparer.OrdinalIgnoreCase));
        }
    }
}
