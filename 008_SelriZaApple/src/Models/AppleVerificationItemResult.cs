/*
 * One row of a verification table that compares a read value with a reference value for a test
 * item, recording the result, notes and data source.
 */
namespace SelriZa.Apple.Models
{
    public class AppleVerificationItemResult
    {
        public string TestItem { get; set; } = string.Empty;
        public string ReadValue { get; set; } = string.Empty;
        public string ReferenceValue { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
    }
}
