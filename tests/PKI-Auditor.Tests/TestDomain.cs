using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PKI_Auditor.Tests;

/// <summary>
/// The LDIF text of a small test domain, DC=test,DC=local, and CA certificates made for the tests.
/// </summary>
public static class TestDomain
{
    public const string NamingContext = "DC=test,DC=local";
    public const string PublicKeyServices = "CN=Public Key Services,CN=Services,CN=Configuration," + NamingContext;

    public static string Entry(string dn, params string[] attributes) =>
        $"dn: {dn}\n{string.Concat(attributes.Select(a => a + "\n"))}\n";

    /// <summary>
    /// RootDSE, the domain, the current user in the given groups and the CA containers; each CA is
    /// (name, DNS host name, DER certificate) and is published in the given container as the given
    /// object class.
    /// </summary>
    public static string Ldif(string[] userGroups, string container = "Enrollment Services",
        string objectClass = "pKIEnrollmentService", params (string Name, string DnsName, byte[] Certificate)[] cas)
    {
        var ldif = Entry("", $"defaultNamingContext: {NamingContext}", $"configurationNamingContext: CN=Configuration,{NamingContext}")
            + Entry(NamingContext, "objectClass: domain")
            + Entry($"CN={Environment.UserName},CN=Users,{NamingContext}",
                new[] { "objectClass: top", "objectClass: user", $"sAMAccountName: {Environment.UserName}" }
                    .Concat(userGroups.Select(g => $"memberOf: CN={g},CN=Users,{NamingContext}")).ToArray())
            + Entry($"CN=Configuration,{NamingContext}", "objectClass: configuration")
            + Entry(PublicKeyServices, "objectClass: container")
            + Entry($"CN=Enrollment Services,{PublicKeyServices}", "objectClass: container")
            + Entry($"CN=Certification Authorities,{PublicKeyServices}", "objectClass: container");
        foreach (var (name, dnsName, certificate) in cas)
        {
            ldif += Entry($"CN={name},CN={container},{PublicKeyServices}", "objectClass: top", $"objectClass: {objectClass}",
                $"cn: {name}", $"dNSHostName: {dnsName}", $"cACertificate:: {Convert.ToBase64String(certificate)}");
        }
        return ldif;
    }

    /// <summary>
    /// A self-signed CA certificate, SHA-256 with RSA, valid for five years from now, with AIA and
    /// CDP extensions pointing at baseUrl/CertEnroll/{name}.crt and .crl when baseUrl is given.
    /// </summary>
    public static X509Certificate2 CreateCACertificate(string name, string? baseUrl = null)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        if (baseUrl != null)
        {
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { $"{baseUrl}/CertEnroll/{name}.crt" }));
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { $"{baseUrl}/CertEnroll/{name}.crl" }));
        }
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    }
}
