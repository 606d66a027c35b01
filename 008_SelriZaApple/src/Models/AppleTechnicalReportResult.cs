/*
 * Assembles a technical report for one device. It holds an identifier, a title, an overall status
 * and a summary, one text section for each hardware area, evidence and service recommendation
 * lists, plus the raw JSON path, the rendered plain-text report and any error.
 */
using System;
using System.Collections.Generic;

namespace SelriZa.Apple.Models
{
    public class AppleTechnicalReportResult
    {
        public string ReportId { get; set; } = string.Empty;
        /// <summary>
        /// Set from local time when the object is constructed, not when the report is filled in or
        /// saved.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string DeviceTitle { get; set; } = string.Empty;
        /// <summary>
        /// The default status applies until a caller overwrites it.
        /// </summary>
        public string OverallStatus { get; set; } = "Kisitli";
        public string TechnicalSummary { get; set; } = string.Empty;

        public string DeviceInfoSection { get; set; } = string.Empty;
        public string BatterySection { get; set; } = string.Empty;
        public string StorageSection { get; set; } = string.Empty;
        public string ConnectivitySection { get; set; } = string.Empty;
        public string CrashPanicSection { get; set; } = string.Empty;
        public string BiometricCameraSection { get; set; } = string.Empty;

        public List<string> EvidenceLines { get; set; } = new List<string>();
        public List<string> ServiceRecommendations { get; set; } = new List<string>();

        /// <summary>
        /// The path to the raw JSON data and the final plain-text rendering are kept together with
        /// the structured sections.
        /// </summary>
        public string RawJsonPath { get; set; } = string.Empty;
        public string PlainTextReport { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
