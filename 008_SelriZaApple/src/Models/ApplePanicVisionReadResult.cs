/*
 * Carries the outcome of reading panic text from an image. It holds success and fallback flags,
 * the source image path, the extracted text, a category hint, supporting evidence lines and any
 * error. Strings and the list start empty rather than null.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models
{
    public class ApplePanicVisionReadResult
    {
        public bool Success { get; set; }
        public bool IsFallbackUsed { get; set; }
        public string SourceImagePath { get; set; } = string.Empty;
        public string ExtractedText { get; set; } = string.Empty;
        public string CategoryHint { get; set; } = string.Empty;
        public List<string> EvidenceLines { get; set; } = new List<string>();
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
