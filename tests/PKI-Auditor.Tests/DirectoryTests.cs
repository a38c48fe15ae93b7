/*
 * Tests CA discovery, the privilege check and the cryptographic controls against an LDIF domain
 * that each test writes into its own temporary working directory. Each test creates the
 * WorkingDirectory first, then writes the domain with UseDirectory, which sets
 * PKI_AUDITOR_DIRECTORY, and only then builds and calls the services. Disposing the directory
 * restores that variable and the previous working directory. AuditService is built with a
 * DomainService and null for its other four services.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PKI_Auditor.Models;
using PKI_Auditor.Services;
using Xunit;

namespace PKI_Auditor.Tests;

public class DirectoryTests
{
    /// <summary>
    /// Built once for the class from an RSA 2048-bit key and reused as the DER value of every
    /// cACertificate attribute, so the key-size tests know it holds 2048 bits.
    /// </summary>
    private static readonly byte[] Certificate = TestDomain.CreateCACertificate("Test-Issuing-CA").RawData;

    /// <summary>
    /// Runs once for each container with the object class it holds; the asserts expect names in the
    /// order of the LDIF entries.
    /// </summary>
    [Theory]
    [InlineData("Enrollment Services", "pKIEnrollmentService")]
    [InlineData("Certification Authorities", "certificationAuthority")]
    public void DiscoveryFindsEveryCAOfTheFirstContainerThatHoldsAny(string container, string objectClass)
    {
        using var directory = new WorkingDirectory();
        // Two CAs in the same container with different host names but the same certificate bytes.
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }, container, objectClass,
            ("Test-Issuing-CA", "ca01.test.local", Certificate), ("Test-Branch-CA", "ca02.test.local", Certificate)));

        var cas = new CertificateAuthorityService().DiscoverCertificateAuthorities();

        Assert.Equal(new[] { "Test-Issuing-CA", "Test-Branch-CA" }, cas.Select(ca => ca.Name));
        Assert.Equal(new[] { "ca01.test.local", "ca02.test.local" }, cas.Select(ca => ca.DNSName));
        // ComputerName is expected to be the first label of the DNS name: "ca01.test.local" gives
        // "ca01".
        Assert.Equal(new[] { "ca01", "ca02" }, cas.Select(ca => ca.ComputerName));
        // The expected DN is CN={name}, then CN={container}, then the Public Key Services path.
        Assert.Equal($"CN=Test-Issuing-CA,CN={container},{TestDomain.PublicKeyServices}", cas[0].DistinguishedName);
    }

    [Fact]
    public void DiscoveryKeepsACAObjectWithoutADnsHostName()
    {
        using var directory = new WorkingDirectory();
        // The added CA entry has only objectClass and cn, with no dNSHostName or cACertificate;
        // the CA is expected to be kept, with empty DNSName and ComputerName.
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }) + TestDomain.Entry(
            $"CN=Test-Root-CA,CN=Certification Authorities,{TestDomain.PublicKeyServices}", "objectClass: certificationAuthority", "cn: Test-Root-CA"));

        var cas = new CertificateAuthorityService().DiscoverCertificateAuthorities();

        Assert.Equal(new[] { ("Test-Root-CA", "", "") }, cas.Select(ca => (ca.Name, ca.DNSName, ca.ComputerName)));
    }

    [Fact]
    public async Task FromAChildDomainTheCAsAndTheirCertificatesAreFoundInTheForestConfiguration()
    {
        using var directory = new WorkingDirectory();
        // Only the RootDSE's defaultNamingContext moves to DC=child,DC=test,DC=local, while
        // configurationNamingContext stays at the forest root, where the CA entries are; the test
        // passes only if both discovery and the certificate lookup find them there.
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }, cas: ("Test-Issuing-CA", "ca01.test.local", Certificate))
            .Replace($"defaultNamingContext: {TestDomain.NamingContext}", $"defaultNamingContext: DC=child,{TestDomain.NamingContext}"));

        var cas = new CertificateAuthorityService().DiscoverCertificateAuthorities();
        // No connectivity check runs here, so the test marks each CA reachable itself before
        // running the cryptographic controls.
        cas.ForEach(ca => ca.IsReachable = true);
        var results = await new AuditService(null!, null!, null!, null!, new DomainService()).RunCryptographicAudits(cas);

        Assert.Equal(new[] { "Test-Issuing-CA" }, cas.Select(ca => ca.Name));
        // The message carries the control id, status and evidence, so a failure shows which
        // control broke and why.
        Assert.All(results, r => Assert.True(r.Status == ControlStatus.Success, $"{r.ControlId}: {r.Status} {r.Evidence}"));
    }

    /// <summary>
    /// Domain Admins as the second group still passes, Enterprise Admins alone passes, and Domain
    /// Users alone fails.
    /// </summary>
    [Theory]
    [InlineData(new[] { "Domain Users", "Domain Admins" }, ControlStatus.Success)]
    [InlineData(new[] { "Enterprise Admins" }, ControlStatus.Success)]
    [InlineData(new[] { "Domain Users" }, ControlStatus.Failure)]
    public void PrivilegeCheckPassesOnlyForDomainOrEnterpriseAdmins(string[] groups, ControlStatus expected)
    {
        using var directory = new WorkingDirectory();
        directory.UseDirectory(TestDomain.Ldif(groups));

        var result = new PrivilegeService(new DomainService()).ValidateUserPrivileges();

        Assert.Equal(("PKI-PRIV-001", expected), (result.ControlId, result.Status));
        Assert.Contains(Environment.UserName, result.Evidence);
        // In the first case groups[0] is Domain Users, so the evidence is expected to list the
        // groups, not only the matching admin group.
        Assert.Contains(groups[0], result.Evidence);
    }

    [Fact]
    public void PrivilegeCheckIsAnErrorWhenTheDirectoryCannotBeRead()
    {
        using var directory = new WorkingDirectory();
        // The variable points at a file that is never created; the expected status is Error, not
        // Failure.
        directory.SetVariable("PKI_AUDITOR_DIRECTORY", Path.Combine(directory.Path, "missing.ldif"));

        var result = new PrivilegeService(new DomainService()).ValidateUserPrivileges();

        Assert.Equal(ControlStatus.Error, result.Status);
    }

    [Fact]
    public async Task CryptographicControlsCheckTheCertificateFromTheDirectory()
    {
        using var directory = new WorkingDirectory();
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }, cas: ("Test-Issuing-CA", "ca01.test.local", Certificate)));
        // A 4096-bit minimum against the 2048-bit key, so only CA-CRYPTO-001 is expected to fail.
        directory.SetParameter("CA-CRYPTO-001", "4096");
        var ca = new CertificateAuthority { Name = "Test-Issuing-CA", ComputerName = "ca01", IsReachable = true, ConnectivityMethod = "PowerShell" };
        var auditService = new AuditService(null!, null!, null!, null!, new DomainService());

        var results = await auditService.RunCryptographicAudits(new List<CertificateAuthority> { ca });

        Assert.Equal(new[] { "CA-CRYPTO-001", "CA-CRYPTO-002", "CA-CRYPTO-003", "CA-CRYPTO-004" }, results.Select(r => r.ControlId));
        Assert.Equal(new[] { ControlStatus.Failure, ControlStatus.Success, ControlStatus.Success, ControlStatus.Success }, results.Select(r => r.Status));
        Assert.Contains("Key Size: 2048 bits", results[0].Evidence);
        // The certificate is expected to be saved as CA-CRYPTO-001-{CA name}.cer, byte for byte
        // the DER read from the directory.
        Assert.Equal(Certificate, File.ReadAllBytes(Path.Combine(directory.AuditResults, "CA-CRYPTO-001-Test-Issuing-CA.cer")));
    }

    [Fact]
    public async Task KeySizeIsCheckedOnTheCurrentCertificateOfARenewedCA()
    {
        using var directory = new WorkingDirectory();
        // A P-384 key, so the renewed certificate reports 384 bits.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        using var renewed = new CertificateRequest("CN=Test-Issuing-CA", key, HashAlgorithmName.SHA384)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        // The old 2048-bit certificate comes first and the renewed one second; with a 384-bit
        // minimum both would pass, so only "384 bits" in the evidence shows that the second value
        // was checked.
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }) + TestDomain.Entry(
            $"CN=Test-Issuing-CA,CN=Enrollment Services,{TestDomain.PublicKeyServices}", "objectClass: pKIEnrollmentService", "cn: Test-Issuing-CA",
            $"cACertificate:: {Convert.ToBase64String(Certificate)}", $"cACertificate:: {Convert.ToBase64String(renewed.RawData)}"));
        directory.SetParameter("CA-CRYPTO-001", "384");
        var ca = new CertificateAuthority { Name = "Test-Issuing-CA", IsReachable = true };

        var results = await new AuditService(null!, null!, null!, null!, new DomainService()).RunCryptographicAudits(new List<CertificateAuthority> { ca });

        Assert.Equal(ControlStatus.Success, results[0].Status);
        Assert.Contains("Key Size: 384 bits", results[0].Evidence);
    }
}
