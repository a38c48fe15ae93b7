/*
 * Models for an audit of certificate authorities: a record for each discovered authority, status
 * and severity enums, and a report that gathers authorities and control results. The report stores
 * only its two lists and identity fields. Every count and the success rate are computed from
 * ControlResults each time they are read, so they stay in step with the list as it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PKI_Auditor.Models
{
    /// <summary>
    /// Represents a Certificate Authority discovered in AD
    /// </summary>
    public class CertificateAuthority
    {
        public string Name { get; set; } = string.Empty;
        public string DistinguishedName { get; set; } = string.Empty;
        public string DNSName { get; set; } = string.Empty;
        public string ComputerName { get; set; } = string.Empty;
        /// <summary>
        /// Starts false and stays false until some caller sets it.
        /// </summary>
        public bool IsReachable { get; set; } = false;
        public string ConnectivityMethod { get; set; } = string.Empty;
        /// <summary>
        /// Local time, taken when the object is constructed.
        /// </summary>
        public DateTime DiscoveryTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Status of an audit control execution
    /// </summary>
    public enum ControlStatus
    {
        Success,
        Failure,
        /// <summary>
        /// No report counter tallies PartialSuccess, so passed, failed, error and skipped together
        /// can be fewer than TotalControls.
        /// </summary>
        PartialSuccess,
        Error,
        NotRun
    }

    /// <summary>
    /// Severity of an audit control
    /// </summary>
    public enum Severity
    {
        Critical,
        High,
        Medium,
        Low
    }

    /// <summary>
    /// Complete audit report
    /// </summary>
    public class AuditReport
    {
        /// <summary>
        /// A fresh GUID string for each new instance.
        /// </summary>
        public string ReportId { get; set; } = Guid.NewGuid().ToString();
        public DateTime ReportTime { get; set; } = DateTime.Now;
        public List<CertificateAuthority> CertificateAuthorities { get; set; } = new();
        public List<AuditControlResult> ControlResults { get; set; } = new();
        
        /// <summary>
        /// Ignored by System.Text.Json, so the derived values below are never serialized and are
        /// recomputed from ControlResults on every read.
        /// </summary>
        [JsonIgnore]
        public int TotalControls => ControlResults.Count;
        
        [JsonIgnore]
        public int PassedControls => ControlResults.Count(r => r.Status == ControlStatus.Success);
        
        [JsonIgnore]
        public int FailedControls => ControlResults.Count(r => r.Status == ControlStatus.Failure);
        
        [JsonIgnore]
        public int ErrorControls => ControlResults.Count(r => r.Status == ControlStatus.Error);
        
        [JsonIgnore]
        public int SkippedControls => ControlResults.Count(r => r.Status == ControlStatus.NotRun);
        
        /// <summary>
        /// Severity counts ignore status, so failed and passed controls of one severity are counted
        /// together.
        /// </summary>
        [JsonIgnore]
        public int CriticalControls => ControlResults.Count(r => r.Severity == Severity.Critical);
        
        [JsonIgnore]
        public int HighControls => ControlResults.Count(r => r.Severity == Severity.High);
        
        [JsonIgnore]
        public int MediumControls => ControlResults.Count(r => r.Severity == Severity.Medium);
        
        [JsonIgnore]
        public int LowControls => ControlResults.Count(r => r.Severity == Severity.Low);
        
        /// <summary>
        /// Percentage from 0 to 100: 3 Success results out of 4 gives 3 / 4 * 100 = 75.0, and an
        /// empty list returns 0 instead of dividing by zero.
        /// </summary>
        [JsonIgnore]
        public double SuccessRate => TotalControls > 0 ? (double)PassedControls / TotalControls * 100 : 0;
    }
}
