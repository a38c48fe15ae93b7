/*
 * Runs configuration retrievals on a CA server and turns each one into an AuditControlResult. Each
 * public control method passes a fixed control ID, name and command to RunRetrievalControl. That
 * method times the call and turns a thrown exception into an Error result. RunRemoteCommand does
 * the actual execution, either over PowerShell remoting or by creating a WMI process. Two controls
 * do more than retrieve: the template control parses the JSON output and saves it under
 * Audit-Results, and the service-status control downgrades Success to Failure. RunRemoteCommand is
 * internal static so that ConnectivityService can use it to probe PowerShell reachability.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using PKI_Auditor.Models;

namespace PKI_Auditor.Services
{
    /// <summary>
    /// Runs certutil and PowerShell commands on a CA server over the connectivity method chosen for
    /// it, and reports each configuration retrieval as a control result.
    /// </summary>
    public class CertUtilService : ICertUtilService
    {
        /// <summary>
        /// Prints the CA's published templates as the CA-CONFIG-006 JSON: one object per template with
        /// the attributes the template controls read, DWORDs written as certutil writes them.
        /// </summary>
        private const string TemplateScript =
            "Get-CATemplate | ForEach-Object { " +
            "$t = [adsi]('LDAP://CN=' + $_.Name + ',CN=Certificate Templates,CN=Public Key Services,CN=Services,' + ([adsi]'LDAP://RootDSE').configurationNamingContext); " +
            "$attributes = [ordered]@{}; " +
            "foreach ($name in 'flags', 'msPKI-Minimal-Key-Size', 'msPKI-Template-Schema-Version', 'msPKI-Certificate-Name-Flag') { $attributes[$name] = @{ Value = '0x{0:x} ({0})' -f [int]$t.Properties[$name].Value } }; " +
            "$attributes['pKIDefaultCSPs'] = @{ Value = $t.Properties['pKIDefaultCSPs'] -join '; ' }; " +
            "[pscustomobject]@{ TemplateName = $_.Name; Attributes = $attributes } } | ConvertTo-Json -Depth 4";

        /// <summary>
        /// Prefixes "certutil ", so the arguments "-getreg CA" run as "certutil -getreg CA". No
        /// control result is built here, so any exception from RunRemoteCommand reaches the caller.
        /// </summary>
        public Task<string> ExecuteCertUtilCommand(string computerName, string arguments, string connectivityMethod)
        {
            return RunRemoteCommand(computerName, $"certutil {arguments}", connectivityMethod);
        }

        public Task<AuditControlResult> GetCARegistryConfiguration(string caName, string computerName, string connectivityMethod)
        {
            return RunRetrievalControl("CA-CONFIG-001", "CA Registry Configuration Retrieval", "CA registry configuration retrieved with certutil -getreg CA",
                caName, computerName, connectivityMethod, "certutil -getreg CA");
        }

        public Task<AuditControlResult> GetCATemplates(string caName, string computerName, string connectivityMethod)
        {
            return RunRetrievalControl("CA-CONFIG-002", "CA Templates Retrieval", "Templates published on the CA retrieved with certutil -catemplates",
                caName, computerName, connectivityMethod, "certutil -catemplates");
        }

        public Task<AuditControlResult> GetCAAuthorityInformationAccess(string caName, string computerName, string connectivityMethod)
        {
            return RunRetrievalControl("CA-CONFIG-003", "CA Authority Information Access Retrieval", "AIA configuration retrieved with Get-CAAuthorityInformationAccess",
                caName, computerName, connectivityMethod, "Get-CAAuthorityInformationAccess | Format-Table -AutoSize");
        }

        public Task<AuditControlResult> GetCACRLDistributionPoint(string caName, string computerName, string connectivityMethod)
        {
            return RunRetrievalControl("CA-CONFIG-004", "CA CRL Distribution Point Retrieval", "CDP configuration retrieved with Get-CACrlDistributionPoint",
                caName, computerName, connectivityMethod, "Get-CACrlDistributionPoint | Format-List");
        }

        public Task<AuditControlResult> GetCAPolicyInf(string caName, string computerName, string connectivityMethod)
        {
            return RunRetrievalControl("CA-CONFIG-005", "CAPolicy.inf Retrieval", "CAPolicy.inf retrieved from C:\\Windows",
                caName, computerName, connectivityMethod, "Get-Content C:\\Windows\\CAPolicy.inf");
        }

        /// <summary>
        /// CA-CONFIG-006: the published templates' attributes as JSON, saved as
        /// Audit-Results/CA-CONFIG-006-{caName}.json for the template controls.
        /// </summary>
        public async Task<AuditControlResult> ExecutePowerShellScript(string caName, string computerName, string connectivityMethod)
        {
            // TemplateScript is sent as the remote command, so the evidence holds the raw JSON
            // text that ConvertTo-Json printed.
            var result = await RunRetrievalControl("CA-CONFIG-006", "CA Template Configuration Retrieval", "Published template attributes retrieved as JSON with Get-CATemplate",
                caName, computerName, connectivityMethod, TemplateScript);
            // A failed retrieval is returned as it is, and no JSON file is written for that CA.
            if (result.Status != ControlStatus.Success)
            {
                return result;
            }

            try
            {
                var json = result.Evidence;
                // Output that is not JSON makes Parse throw, and the catch below turns that into
                // Error. This includes empty output, which is what ConvertTo-Json prints when no
                // templates come through the pipeline.
                using var document = JsonDocument.Parse(json);
                // ConvertTo-Json writes a single template as an object rather than a one-item array
                var templates = document.RootElement.ValueKind == JsonValueKind.Array
                    ? document.RootElement.EnumerateArray().ToList()
                    : new List<JsonElement> { document.RootElement };
                // An element without a TemplateName property makes GetProperty throw, which also
                // ends in Error.
                var templateNames = templates.Select(template => template.GetProperty("TemplateName").GetString()).ToList();

                var auditResultsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audit-Results");
                Directory.CreateDirectory(auditResultsDir);
                var jsonFile = Path.Combine(auditResultsDir, $"CA-CONFIG-006-{caName}.json");
                // The raw JSON is written unchanged and replaces any earlier file for the same CA
                // name.
                await File.WriteAllTextAsync(jsonFile, json);

                // Replaces the raw JSON with a short summary. For example, the templates WebServer
                // and User give "Published Templates (2): WebServer, User" followed by the saved
                // path.
                result.Evidence = $"Published Templates ({templateNames.Count}): {string.Join(", ", templateNames)}{Environment.NewLine}" +
                                  $"Template attributes saved to: Audit-Results/CA-CONFIG-006-{caName}.json";
            }
            catch (Exception ex)
            {
                // The status changes from Success to Error, and the original command output is
                // kept after the message so the text that failed to parse is still visible.
                result.Status = ControlStatus.Error;
                result.Evidence = $"Template JSON could not be read or saved: {ex.Message}{Environment.NewLine}{result.Evidence}";
                result.Recommendation = "Check that the Get-CATemplate script runs on the CA server and prints JSON.";
            }

            return result;
        }

        /// <summary>
        /// CA-OPS-001: Failure unless the Certificate Services service is Running.
        /// </summary>
        public async Task<AuditControlResult> GetCertSvcServiceStatus(string caName, string computerName, string connectivityMethod)
        {
            // Passes High explicitly, because RunRetrievalControl defaults to Medium.
            var result = await RunRetrievalControl("CA-OPS-001", "CertSvc Service Status", "The Certificate Services (CertSvc) service is Running",
                caName, computerName, connectivityMethod, "Get-Service CertSvc | Format-List Name,Status", Severity.High);
            // Format-List writes "Status : Running". Trimming the line and removing spaces gives
            // "Status:Running", which is compared case-insensitively. Any other state, such as
            // Stopped, leaves no match and becomes Failure. Results that are already Error are
            // left unchanged.
            if (result.Status == ControlStatus.Success &&
                !result.Evidence.Split('\n').Any(line => line.Trim().Replace(" ", "").Equals("Status:Running", StringComparison.OrdinalIgnoreCase)))
            {
                result.Status = ControlStatus.Failure;
                result.Recommendation = "Start the CertSvc service on the CA server and set it to start automatically.";
            }

            return result;
        }

        /// <summary>
        /// Runs one retrieval on the CA: Success with the command's output as evidence, Error with
        /// the failure's message.
        /// </summary>
        private async Task<AuditControlResult> RunRetrievalControl(string controlId, string controlName, string expectedResult,
            string caName, string computerName, string connectivityMethod, string command, Severity severity = Severity.Medium)
        {
            // The duration includes the whole remote round trip, and it is set on both the Success
            // and the Error path.
            var startTime = DateTime.Now;
            var result = new AuditControlResult
            {
                ControlId = controlId,
                ControlName = controlName,
                Severity = severity,
                ExpectedResult = expectedResult,
                CertificateAuthority = caName
            };

            try
            {
                // Success here only means the command ran and returned output; these retrieval
                // controls do not judge its contents.
                result.Evidence = await RunRemoteCommand(computerName, command, connectivityMethod);
                result.Status = ControlStatus.Success;
                result.Recommendation = "Review the retrieved configuration.";
            }
            catch (Exception ex)
            {
                result.Status = ControlStatus.Error;
                // The message names the host and the connectivity method, so the evidence shows
                // where the retrieval failed.
                result.Evidence = $"Command failed on {computerName} over {connectivityMethod}: {ex.Message}";
                result.Recommendation = "Check connectivity to the CA server and that the command runs there with the audit's privileges.";
            }

            result.ExecutionDuration = DateTime.Now - startTime;
            return result;
        }

        /// <summary>
        /// Runs a command on a remote computer and returns its standard output. "PowerShell" goes
        /// through Invoke-Command; "WMI" starts it with Win32_Process.Create and reads its output
        /// back through the C$ share; any other method, or a failed command, throws.
        /// </summary>
        internal static async Task<string> RunRemoteCommand(string computerName, string command, string connectivityMethod)
        {
            // The method name is matched exactly and case-sensitively. "powershell" or "None"
            // falls through to the exception at the end.
            if (connectivityMethod == "PowerShell")
            {
                var startInfo = new ProcessStartInfo("powershell")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                // ArgumentList passes each item as its own argument, so the Invoke-Command text
                // reaches powershell as one -Command value. The doubled braces produce the literal
                // braces of the script block that wraps the command.
                foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", $"Invoke-Command -ComputerName {computerName} -ScriptBlock {{ {command} }}" })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo)!;
                // Both streams are read before waiting for exit, so a full stdout or stderr pipe
                // cannot stall the child process while WaitForExitAsync waits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                // A non-zero exit code throws with the trimmed stderr text. With exit code zero,
                // stdout is returned and stderr is discarded.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"exit code {process.ExitCode}: {(await error).Trim()}");
                }
                return await output;
            }

            if (connectivityMethod == "WMI")
            {
                // Connect throws if the WMI namespace cannot be reached, and that exception passes
                // to the caller.
                var scope = new ManagementScope($@"\\{computerName}\root\cimv2");
                scope.Connect();

                // The "N" format gives 32 hex digits without hyphens, so each call uses its own
                // output file name.
                var outputName = $"pki-auditor-{Guid.NewGuid():N}.txt";
                using var processClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
                using var inParams = processClass.GetMethodParameters("Create");
                // Inner double quotes are escaped because the command is embedded inside the
                // double-quoted -Command argument.
                var escapedCommand = command.Replace("\"", "\\\"");
                // Win32_Process.Create returns no output, so stdout and stderr (through 2>&1) are
                // redirected into a file in the remote Windows\Temp folder.
                inParams["CommandLine"] = $"cmd.exe /c powershell -NoProfile -NonInteractive -Command \"{escapedCommand}\" > C:\\Windows\\Temp\\{outputName} 2>&1";
                using var outParams = processClass.InvokeMethod("Create", inParams, null);
                // A ReturnValue of 0 means the process was created; any other value throws.
                if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                {
                    throw new InvalidOperationException($"Win32_Process.Create returned {outParams["ReturnValue"]}");
                }

                var processId = Convert.ToUInt32(outParams["ProcessId"]);
                using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT ProcessId FROM Win32_Process WHERE ProcessId = {processId}"));
                // Waits for the remote process to exit by repeating the query every 500 ms while a
                // process with that ID still exists.
                while (searcher.Get().Count > 0)
                {
                    await Task.Delay(500);
                }

                // Reads the same file through the C$ administrative share. The command's own exit
                // status is never checked, so its error text comes back as ordinary output.
                var outputFile = $@"\\{computerName}\C$\Windows\Temp\{outputName}";
                var output = await File.ReadAllTextAsync(outputFile);
                // The temp file is deleted only after its contents have been read successfully.
                File.Delete(outputFile);
                return output;
            }

            // Reached for "None" and for any unknown method. RunRetrievalControl turns this
            // exception into an Error result that names the host.
            throw new InvalidOperationException($"{computerName} is not reachable (connectivity method: {connectivityMethod})");
        }
    }
}
