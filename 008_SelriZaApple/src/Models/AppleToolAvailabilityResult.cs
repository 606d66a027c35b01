/*
 * Reports whether the required external tools were found in a directory. It lists the missing and
 * available tool names along with a message, and IsReady is set separately from the two lists.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models
{
    public class AppleToolAvailabilityResult
    {
        public bool IsReady { get; set; }
        public string ToolsDirectory { get; set; } = string.Empty;
        public List<string> MissingTools { get; set; } = new List<string>();
        public List<string> AvailableTools { get; set; } = new List<string>();
        public string Message { get; set; } = string.Empty;
    }
}
