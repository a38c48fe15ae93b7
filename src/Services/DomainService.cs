using System;
using System.DirectoryServices;
using System.Linq;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Reads the domain's naming context from RootDSE, for the services that build LDAP paths.
    /// </summary>
    public class DomainService : IDomainService
    {
        public string GetDomainNamingContext()
        {
            using var rootDSE = new DirectoryEntry("LDAP://RootDSE");
            string? defaultNamingContext = rootDSE.Properties["defaultNamingContext"].Value?.ToString();

            if (string.IsNullOrEmpty(defaultNamingContext))
            {
                throw new InvalidOperationException("Could not retrieve default naming context from Active Directory");
            }

            return defaultNamingContext;
        }

        /// <summary>
        /// The DC= components of the naming context, such as "DC=corp,DC=local".
        /// </summary>
        public string GetDomainComponents()
        {
            return string.Join(",", GetDomainNamingContext()
                .Split(',')
                .Select(component => component.Trim())
                .Where(component => component.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
        }
    }
}
