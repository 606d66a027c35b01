/*
 * Holds the outcome of one provider read attempt. It records whether the read succeeded, which
 * provider ran it, the device udid and whether a device was found.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models
{
    public class AppleProviderReadResult
    {
        public bool Success { get; set; }
        public string ProviderName { get; set; } = string.Empty;
        public string Udid { get; set; } = string.Empty;
        public bool DeviceFound { get; set; }

        /// <summary>
        /// One raw text slot for each of the four provider reads: basic info, diagnostics, battery
        /// and storage.
        /// </summary>
        public string BasicInfoRaw { get; set; } = string.Empty;
        public string DiagnosticsRaw { get; set; } = string.Empty;
        public string BatteryRaw { get; set; } = string.Empty;
        public string StorageRaw { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// Names the step where a read stopped, kept alongside ErrorMessage.
        /// </summary>
        public string FailureStage { get; set; } = string.Empty;

        /// <summary>
        /// Keeps each command's raw result together with the key/value fields parsed from the
        /// output.
        /// </summary>
        public List<AppleRawCommandResult> RawCommands { get; set; } = new List<AppleRawCommandResult>();
        public Dictionary<string, string> ParsedFields { get; set; } = new Dictionary<string, string>();
    }
}
