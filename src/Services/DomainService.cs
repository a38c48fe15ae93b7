using System;
using System.DirectoryServices;
using System.Linq;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Reads the naming contexts from RootDSE, for the services that build LDAP paths.
    /// </summary>
    public class DomainService : IDomainService
    {
        public string GetDomainNamingContext()
        {
            return GetNamingContext("defaultNamingContext");
        }

        /// <summary>
        /// The DC= components of the configuration naming context, such as "DC=corp,DC=local": the
        /// forest root domain's, under which CN=Configuration lies also for a child domain.
        /// </summary>
        public string GetDomainComponents()
        {
            return string.Join(",", GetNamingContext("configurationNamingContext")
                .Split(',')
                .Select(component => component.Trim())
                .Where(component => component.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
        }

        private static string GetNamingContext(string attribute)
        {
            using var rootDSE = new DirectoryEntry("LDAP://RootDSE");
            string? namingContext = rootDSE.Properties[attribute].Value?.ToString();

            if (string.IsNullOrEmpty(namingContext))
            {
                throw new InvalidOperationException($"Could not retrieve {attribute} from Active Directory");
            }

            return namingContext;
        }
    }
}
