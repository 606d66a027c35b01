/*
 * Holds two private records nested in the Android fault analysis window: a device profile that
 * re-exposes its constructor values under second names and grades how closely a device matched,
 * and a known fault case carrying keyword lists and check guidance.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    private sealed record AndroidModelProfile(
        bool IsRecognized,
        string Family,
        string SocFamily,
        string Architecture,
        string Confidence,
        Dictionary<AndroidIssueArea, string> PreferredChecks)
    {
        /// <summary>
        /// Each alias returns its positional value unchanged, so both names always read the same
        /// data.
        /// </summary>
        public bool IsKnown => IsRecognized;
        public string DisplayName => Family;
        public string PlatformNote => SocFamily;
        public string GeneralCheck => Architecture;
        public string RiskNote => Confidence;
        public Dictionary<AndroidIssueArea, string> IssueNotes => PreferredChecks;

        public string MatchLevel
        {
            get
            {
                if (!IsKnown)
                {
                    return "Genel Android profili";
                }

                // Ordinal ignore-case matching, so a recognized family name containing either word
                // in any casing gets the brand or series label; otherwise the model label.
                if (DisplayName.Contains("ailesi", StringComparison.OrdinalIgnoreCase)
                    || DisplayName.Contains("serisi", StringComparison.OrdinalIgnoreCase))
                {
                    return "Marka/seri ailesi profili";
                }

                return "Model ailesi profili";
            }
        }

        /// <summary>
        /// A single shared instance; IsRecognized is false, so MatchLevel returns the generic
        /// label.
        /// </summary>
        public static AndroidModelProfile Unknown { get; } = new(
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            new Dictionary<AndroidIssueArea, string>());
    }

    private sealed partial record AndroidKnownFaultCase(
        string Title,
        AndroidIssueArea? Issue,
        string[] BrandKeywords,
        string[] PlatformKeywords,
        string[] EvidenceKeywords,
        string FaultChain,
        string CheckOrder,
        string SeparationRule);
}
