/*
 * Finds certificate authorities in Active Directory by reading the forest configuration naming
 * context from RootDSE, then searching three paths in turn: Enrollment Services, then
 * Certification Authorities, then the whole configuration partition. The search stops at the first
 * path that returns results. Each result becomes a CertificateAuthority with its name, DNS host
 * name, distinguished name and short computer name. An error inside one path's search is logged
 * and the next path is tried. Any other error, such as failing to read RootDSE, is rethrown as
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    public class CertificateAuthorityService : ICertificateAuthorityService
    {
        public List<CertificateAuthority> DiscoverCertificateAuthorities()
        {
            var cas = new List<CertificateAuthority>();

            try
            {
                // The forest's configuration naming context is read from RootDSE and ends each
                // path below, so a child domain searches the same configuration as the forest root.
                using var rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string? configurationNamingContext = rootDSE.Properties["configurationNamingContext"].Value?.ToString();

                if (string.IsNullOrEmpty(configurationNamingContext))
                {
                    // Every search path below is built from the naming context, so without it
                    // discovery cannot continue; the outer catch wraps this exception once more.
                    throw new InvalidOperationException("Could not retrieve configuration naming context from Active Directory");
                }

                Console.WriteLine($"Configuration Naming Context: {configurationNamingContext}");

                // Try multiple possible LDAP paths for Certificate Authorities
                string[] ldapPaths = new[]
                {
                    $"CN=Enrollment Services,CN=Public Key Services,CN=Services,{configurationNamingContext}",
                    $"CN=Certification Authorities,CN=Public Key Services,CN=Services,{configurationNamingContext}",
                    configurationNamingContext
                };

                // Paths run from narrowest to widest. The last one covers the entire configuration
                // partition, because DirectorySearcher searches the whole subtree by default.
                foreach (var ldapPath in ldapPaths)
                {
                    Console.WriteLine($"\nSearching for Certificate Authorities in: {ldapPath}");

                    try
                    {
                        using var searchRoot = new DirectoryEntry($"LDAP://{ldapPath}");
                        using var searcher = new DirectorySearcher(searchRoot)
                        {
                            Filter = "(|(objectClass=certificationAuthority)(objectClass=pKIEnrollmentService))"
                        };

                        // Only these three attributes are loaded into each SearchResult, so any
                        // other property read from a result would come back empty.
                        searcher.PropertiesToLoad.Add("cn");
                        searcher.PropertiesToLoad.Add("dNSHostName");
                        searcher.PropertiesToLoad.Add("distinguishedName");

                        using var results = searcher.FindAll();
                        Console.WriteLine($"Found {results.Count} Certificate Authorities in this container");

                        foreach (SearchResult result in results)
                        {
                            // Each property is read at index 0, so only the first value of a
                            // multi-valued attribute is kept. A CA object may lack dNSHostName.
                            var ca = new CertificateAuthority
                            {
                                Name = result.Properties["cn"][0]?.ToString() ?? string.Empty,
                                DNSName = result.Properties["dNSHostName"].Count > 0 ? result.Properties["dNSHostName"][0]?.ToString() ?? string.Empty : string.Empty,
                                DistinguishedName = result.Properties["distinguishedName"][0]?.ToString() ?? string.Empty
                            };

                            // Add computer name from DNS name if available
                            if (!string.IsNullOrEmpty(ca.DNSName))
                            {
                                // The computer name is the first DNS label, so "ca01.dept.local"
                                // gives "ca01".
                                ca.ComputerName = ca.DNSName.Split('.')[0];
                            }

                            Console.WriteLine($"Discovered CA: {ca.Name} ({ca.DNSName})");
                            cas.Add(ca);
                        }

                        // If we found CAs in this path, no need to check other paths
                        if (results.Count > 0)
                        {
                            // Results from this path are already added before the break, so later,
                            // wider paths are searched only when every earlier path found nothing
                            // or failed.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are handled per path, so a missing or unreachable container does
                        // not stop the wider paths that follow.
                        Console.WriteLine($"LDAP Search Error for path '{ldapPath}': {ex.Message}");
                    }
                }

                Console.WriteLine($"\nTotal discovered CAs: {cas.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LDAP Query Error: {ex.Message}");
                // Callers see one exception type for any discovery failure, and the original error
                // is kept as the InnerException.
                throw new InvalidOperationException($"Failed to discover Certificate Authorities: {ex.Message}", ex);
            }

            // The list can be empty when every path finds nothing or fails inside the loop.
            return cas;
        }
    }
}
