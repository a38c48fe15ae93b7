using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PKI_Auditor.Services;

namespace PKI_Auditor.Tests;

/// <summary>
/// A test PKI on the stand-ins: the test domain with a CA on cahost, which the CA-server stand-in
/// serves from this test's own host file, and one on nohost, which it does not; and a listener on
/// 127.0.0.1 serving the CA's certificate and CRL at the URLs of its AIA and CDP configuration.
/// </summary>
public sealed class TestPki : IDisposable
{
    public const string CAName = "Test-Issuing-CA";
    public const string Computer = "cahost";
    /// <summary>
    /// ServeAsync builds the certificate path from DnsName and CAName, in the
    /// &lt;ServerDNSName&gt;_&lt;CaName&gt; form of the host file's AIA URI.
    /// </summary>
    public const string DnsName = Computer + ".test.local";
    /// <summary>
    /// This CA's computer, nohost, gets no host file.
    /// </summary>
    public const string UnreachableCAName = "Test-Branch-CA";

    /// <summary>
    /// The default AuditFilter output line; a test can pass a different line to the constructor.
    /// </summary>
    public const string AuditFilterAll = "  AuditFilter REG_DWORD = 7f (127)";

    /// <summary>
    /// Three access lines that fill the Security section of the host file; tests can pass other
    /// lines.
    /// </summary>
    public const string AllowedAccounts =
        "    Allow\tCA Administrator, Certificate Manager\tBUILTIN\\Administrators\n" +
        "    Allow\tCA Administrator, Certificate Manager\tTEST\\Domain Admins\n" +
        "    Allow\tRead, Enroll\tNT AUTHORITY\\Authenticated Users";

    /// <summary>
    /// Owned by this instance and closed in Dispose.
    /// </summary>
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }
    public X509Certificate2 Certificate { get; }
    public byte[] Crl { get; }

    /// <summary>The audit service with the real services, created as Program creates them.</summary>
    public static AuditService CreateAuditService()
    {
        // A single DomainService is shared by PrivilegeService and AuditService.
        var domainService = new DomainService();
        return new AuditService(new CertificateAuthorityService(), new ConnectivityService(), new CertUtilService(),
            new PrivilegeService(domainService), domainService);
    }

    /// <summary>
    /// Walks up from the test output folder until a folder holds stubs/bin, and throws once it
    /// passes the root, where GetDirectoryName returns null.
    /// </summary>
    public static string RepositoryRoot
    {
        get
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "bin")))
            {
                // TrimEnd is needed because BaseDirectory ends in a separator, and
                // GetDirectoryName would otherwise return the same folder.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))
                    ?? throw new DirectoryNotFoundException("stubs/bin not found above the test output");
            }
            return folder;
        }
    }

    public TestPki(WorkingDirectory directory, string auditFilter = AuditFilterAll, string security = AllowedAccounts)
    {
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        Certificate = TestDomain.CreateCACertificate(CAName, BaseUrl);
        // Signed with the CA certificate's own private key, CRL number 1, next update in seven
        // days.
        Crl = new CertificateRevocationListBuilder().Build(Certificate, BigInteger.One, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        _listener.Prefixes.Add($"{BaseUrl}/");
        _listener.Start();
        // Not awaited; the loop runs in the background until Dispose closes the listener.
        _ = ServeAsync();

        // Both CAs share one certificate; only cahost gets a host file.
        directory.UseDirectory(TestDomain.Ldif(new[] { "Domain Admins" }, cas: new[]
        {
            (CAName, DnsName, Certificate.RawData),
            (UnreachableCAName, "nohost.test.local", Certificate.RawData)
        }));

        var hosts = Path.Combine(directory.Path, "ca-hosts");
        Directory.CreateDirectory(hosts);
        // The host file is named after the computer: cahost.txt.
        File.WriteAllText(Path.Combine(hosts, $"{Computer}.txt"), HostFile(auditFilter, security));
        directory.SetVariable("PKI_AUDITOR_CA_HOSTS", hosts);
        // stubs/bin goes first on PATH, so the commands it holds are found before any others.
        directory.SetVariable("PATH", Path.Combine(RepositoryRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private string HostFile(string auditFilter, string security)
    {
        // One template that is compliant on every rule, in the JSON shape that the template
        // controls read.
        var templates = JsonSerializer.Serialize(new[]
        {
            new { TemplateName = "WebServer", Attributes = new Dictionary<string, object>
            {
                ["flags"] = new { Value = "0x0 (0)" },
                ["msPKI-Minimal-Key-Size"] = new { Value = "0x800 (2048)" },
                ["msPKI-Template-Schema-Version"] = new { Value = "0x2 (2)" },
                ["pKIDefaultCSPs"] = new { Value = "1,Microsoft Software Key Storage Provider" },
                ["msPKI-Certificate-Name-Flag"] = new { Value = "0x0 (0)" }
            } }
        });

        // Each section starts with "### " and a command, followed by its output; the CRL URI
        // matches the path ServeAsync serves, and the second CDP entry puts its URI on the next
        // line.
        return $"""
            ### hostname
            CAHOST
            ### certutil -getreg CA
              CommonName REG_SZ = {CAName}
            ### certutil -getreg CA\AuditFilter
            HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\{CAName}\AuditFilter:

            {auditFilter}
            ### certutil -getreg CA\Security
              Security REG_BINARY =
            {security}
            ### certutil -catemplates
            WebServer: Web Server
            ### Get-CAAuthorityInformationAccess | Format-Table -AutoSize
            AddToCertificateAia AddToCertificateOcsp Uri
            ------------------- -------------------- ---
                          False                False ldap:///CN=<CATruncatedName>,CN=AIA,<ConfigurationContainer>
                           True                False {BaseUrl}/CertEnroll/<ServerDNSName>_<CaName><CertificateName>.crt
            ### Get-CACrlDistributionPoint | Format-List
            PublishToServer      : False
            PublishDeltaToServer : False
            AddToCertificateCdp  : True
            AddToFreshestCrl     : False
            AddToCrlCdp          : False
            AddToCrlIdp          : False
            Uri                  : {BaseUrl}/CertEnroll/{CAName}.crl

            PublishToServer      : False
            PublishDeltaToServer : False
            AddToCertificateCdp  : False
            AddToFreshestCrl     : False
            AddToCrlCdp          : False
            AddToCrlIdp          : True
            Uri                  :
                                   {BaseUrl}/CertEnroll/<CaName><CRLNameSuffix><DeltaCRLAllowed>.crl
            ### Get-Content C:\Windows\CAPolicy.inf
            [Certsrv_Server]
            RenewalKeyLength=2048
            ### Get-Service CertSvc | Format-List Name,Status
            Name   : CertSvc
            Status : Running
            ### Get-CATemplate
            {templates}

            """;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync throws once the listener is closed, and returning then ends the
                // task.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // Only the certificate and the CRL are served; any other path gets 404.
            var body = context.Request.Url!.AbsolutePath switch
            {
                $"/CertEnroll/{DnsName}_{CAName}.crt" => Certificate.RawData,
                $"/CertEnroll/{CAName}.crl" => Crl,
                _ => null
            };
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                await context.Response.OutputStream.WriteAsync(body);
            }
            // Close sends the response and releases the connection.
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and released for the
        // HttpListener.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
