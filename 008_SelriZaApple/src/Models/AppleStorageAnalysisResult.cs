/*
 * Holds storage capacity figures, status labels, warnings and the raw key/value data for a
 * device's storage analysis.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models
{
    public class AppleStorageAnalysisResult
    {
        /// <summary>
        /// Capacity and percent values are nullable, so a value that was never read stays null and
        /// is not mistaken for zero bytes.
        /// </summary>
        public long? TotalDiskCapacity { get; set; }
        public long? AvailableDiskCapacity { get; set; }
        public long? UsedDiskCapacity { get; set; }
        public double? UsedPercent { get; set; }
        public long? FileSystemFree { get; set; }
        public long? FileSystemTotal { get; set; }

        /// <summary>
        /// All three level labels start at the same placeholder text and keep it until an analysis
        /// assigns them.
        /// </summary>
        public string Status { get; set; } = "Kisitli / Okunamadi";
        public string NandWarningLevel { get; set; } = "Kisitli / Okunamadi";
        public string StorageWarningLevel { get; set; } = "Kisitli / Okunamadi";

        public string Summary { get; set; } = string.Empty;
        public List<string> Warnings { get; set; } = new List<string>();
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Raw storage keys and values as read, kept beside the typed capacity fields.
        /// </summary>
        public Dictionary<string, string> RawStorageInfo { get; set; } = new Dictionary<string, string>();
    }
}
