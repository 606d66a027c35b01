using System;
using System.Collections.Generic;
using System.Windows;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    private sealed record AndroidDiagnosticContext(
        string NormalizedEvidence,
        List<AndroidIssueArea> Issues,
        List<string> EliminatedParts,
        bool HasReplacementEvidence,
        string Heat,
        AndroidModelProfile ModelProfile,
        bool IsRunningDevice);

    private sealed record AndroidFaultFeedbackSnapshot(
        string DeviceModel,
        string Chipset,
        string Symptom,
        string MeasurementType,
        string CurrentBehavior,
        string PcMode,
        string HeatArea,
        string ModelProfile,
        IReadOnlyList<string> PossibleAreas,
        IReadOnlyList<string> CheckOrder,
        IReadOnlyList<string> SoftwareHardwareSeparation,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> BoardviewKeywords,
        string ServiceNote,
        string MediaEvidence,
        string MediaPath);

    private sealed record AndroidModelProfile(
        bool IsKnown,
        string DisplayName,
        string PlatformNote,
        string GeneralCheck,
        string RiskNote,
        Dictionary<AndroidIssueArea, string> IssueNotes)
    {
        /// <summary>
        /// The unknown check runs first, so Unknown's empty DisplayName never reaches the substring
        /// tests. A known profile with a null DisplayName would throw here.
        /// </summary>
        public string MatchLevel
        {
            get
            {
                if (!IsKnown)
                {
                    return "Genel Android profili";
                }

                // Case-insensitive ordinal match anywhere in the name; a known name containing
                // neither word gets the model-family label.
                if (DisplayName.Contains("ailesi", StringComparison.OrdinalIgnoreCase)
                    || DisplayName.Contains("serisi", StringComparison.OrdinalIgnoreCase))
                {
                    return "Marka/seri ailesi profili";
                }

                return "Model ailesi profili";
            }
        }

        /// <summary>
        /// A single shared instance. Its IssueNotes dictionary is mutable, so an entry added
        /// through one caller is seen by all.
        /// </summary>
        public static AndroidModelProfile Unknown { get; } = new(
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            new Dictionary<AndroidIssueArea, string>());
    }

    private sealed record AndroidKnownFaultCase(
        string Title,
        AndroidIssueArea? Issue,
        string[] BrandKeywords,
        string[] PlatformKeywords,
        string[] EvidenceKeywords,
        string FaultChain,
        string CheckOrder,
        string SeparationRule);
}
