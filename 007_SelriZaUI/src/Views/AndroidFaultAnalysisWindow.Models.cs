/*
 * Declares private data shapes nested in the analysis window: an issue-area enum, a known fault
 * case paired with a match score, an interpreted result holding display lines and a narrative, and
 * an OCR outcome.
 */
using System.Collections.Generic;
using System.Windows;

namespace SelriZa.UI.Views
{
    public partial class AndroidFaultAnalysisWindow : Window
    {
        private enum AndroidIssueArea
        {
            PowerNoBoot,
            Camera,
            Audio,
            Charging,
            Touch,
            Display,
            BootStorage,
            Network,
            Sensor,
            UsbPc
        }

        private sealed partial record AndroidKnownFaultCase;

        private sealed record AndroidKnownCaseMatch(AndroidKnownFaultCase Case, int Score);

        private sealed record AndroidAiInterpretation(
            IReadOnlyList<string> DisplayLines,
            string ServiceNarrative);

        private sealed class AndroidOcrResult
        {
            /// <summary>
            /// The private constructor forces creation through Ok and Fail, so a success always has
            /// an empty ErrorMessage and a failure always an empty Text; neither factory checks its
            /// argument for null.
            /// </summary>
            private AndroidOcrResult(bool success, string text, string errorMessage)
            {
                Success = success;
                Text = text;
                ErrorMessage = errorMessage;
            }

            public bool Success { get; }
            public string Text { get; }
            public string ErrorMessage { get; }

            public static AndroidOcrResult Ok(string text) => new(true, text, string.Empty);
            public static AndroidOcrResult Fail(string errorMessage) => new(false, string.Empty, errorMessage);
        }
    }
}
