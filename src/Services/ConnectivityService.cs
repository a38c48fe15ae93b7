using System;
using System.Management;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Finds how a CA server can be reached: WMI first, then PowerShell remoting.
    /// </summary>
    public class ConnectivityService : IConnectivityService
    {
        /// <summary>
        /// False on any failure. Off Windows System.Management throws PlatformNotSupportedException,
        /// so WMI reads as unreachable there.
        /// </summary>
        public bool TestWmiConnectivity(string computerName)
        {
            try
            {
                var scope = new ManagementScope($@"\\{computerName}\root\cimv2");
                scope.Connect();
                return scope.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TestPowerShellConnectivity(string computerName)
        {
            try
            {
                CertUtilService.RunRemoteCommand(computerName, "hostname", "PowerShell").GetAwaiter().GetResult();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void TestCertificateAuthorityConnectivity(CertificateAuthority ca)
        {
            if (TestWmiConnectivity(ca.ComputerName))
            {
                ca.ConnectivityMethod = "WMI";
            }
            else if (TestPowerShellConnectivity(ca.ComputerName))
            {
                ca.ConnectivityMethod = "PowerShell";
            }
            else
            {
                ca.ConnectivityMethod = "None";
            }

            ca.IsReachable = ca.ConnectivityMethod != "None";
        }
    }
}
