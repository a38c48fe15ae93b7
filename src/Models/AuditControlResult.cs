/*
 * Holds one audit control's outcome for a certificate authority, with its evidence, advice and
 * timing. String fields start empty rather than null, and the two severity shortcuts are left out
 * of JSON output.
 */
using System.Text.Json.Serialization;

namespace PKI_Auditor.Models
{
    public class AuditControlResult
    {
        public string ControlId { get; set; } = string.Empty;
        public string ControlName { get; set; } = string.Empty;
        public Severity Severity { get; set; }
        public ControlStatus Status { get; set; }
        public string ExpectedResult { get; set; } = string.Empty;
        public string Evidence { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the local clock time at object creation, unless a caller sets it.
        /// </summary>
        public DateTime ExecutionTime { get; set; } = DateTime.Now;
        public TimeSpan ExecutionDuration { get; set; }
        public string CertificateAuthority { get; set; } = string.Empty;

        [JsonIgnore]
        public bool IsCritical => Severity == Severity.Critical;

        [JsonIgnore]
        public bool IsHigh => Severity == Severity.High;
    }
}
