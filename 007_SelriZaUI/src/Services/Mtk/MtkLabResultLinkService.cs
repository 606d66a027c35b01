/*
 * Finds saved MTK lab verification sessions on disk and ties them to a support profile or a
 * connected device. Link loads the session JSON files through LoadAllSessions, scores each session
 * with Match and turns the matches into summaries with ToSummary. It then folds those summaries
 * into a preview holding the newest result, the highest recommended tier, known issues,
 * requirement gaps and warnings. LoadAllSummaries lists every loaded session without matching, and
 * TryOpenReport opens a report file in its associated application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLabResultLinkService : IMtkLabResultLinkService
{
    /// <summary>
    /// Case-insensitive property names and string enums let session files be read whatever their
    /// property casing and with enums written by name.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Lab reports live in a LabReports subfolder of the same common-app-data folder that the
    /// report service writes to.
    /// </summary>
    private readonly string _labFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkBootloaderLogs",
        "LabReports");

    public MtkLabSupportPreview Link(MtkSupportProfile? profile, MtkDeviceInfo deviceInfo)
    {
        // Sessions with no match are dropped. The rest are ordered by match score, from 100 down
        // to 60, and then newest first, so LinkedSessions lists the best match first.
        var linked = LoadAllSessions()
            .Select(session => new
            {
                Session = session,
                Match = Match(session, profile, deviceInfo)
            })
            .Where(x => x.Match.MatchType != MtkLabProfileMatchType.None)
            .OrderByDescending(x => x.Match.Score)
            .ThenByDescending(x => x.Session.CreatedAt)
            .Select(x => ToSummary(x.Session, x.Match.MatchType))
            .ToList();

        var preview = new MtkLabSupportPreview
        {
            LinkedSessions = linked,
            LastLabResult = linked.OrderByDescending(x => x.CreatedAt).FirstOrDefault(),
            HighestRecommendedTier = linked.Select(x => x.RecommendedTier).DefaultIfEmpty(MtkSupportTier.Tier0_Unknown).Max(),
            LastFinalRecommendation = linked.OrderByDescending(x => x.CreatedAt).FirstOrDefault()?.FinalRecommendation
                ?? MtkLabRecommendation.KeepUnknown
        };

        // Known issues come from the profile, not the sessions; the certification preview checks
        // these for any that block operation.
        if (profile?.KnownIssues is not null)
        {
            preview.KnownIssues.AddRange(profile.KnownIssues);
        }

        // With no matching history, a single non-blocking gap is added. Otherwise, each missing
        // requirement of the newest result becomes its own non-blocking gap.
        if (preview.LastLabResult is null)
        {
            preview.RequirementGaps.Add(new MtkLabRequirementGap
            {
                Category = "Lab",
                Requirement = "Lab dogrulama",
                Reason = "Bu profil/cihaz icin lab dogrulama gecmisi bulunamadi.",
                Blocking = false
            });
        }
        else
        {
            preview.RequirementGaps.AddRange(preview.LastLabResult.MissingRequirements.Select(x => new MtkLabRequirementGap
            {
                Category = "Lab",
                Requirement = x,
                Reason = "Son lab raporundan gelen eksik.",
                Blocking = false
            }));
            preview.RiskWarnings.AddRange(preview.LastLabResult.Warnings);
        }

        return preview;
    }

    public IReadOnlyList<MtkLinkedLabSummary> LoadAllSummaries()
    {
        return LoadAllSessions()
            .Select(x => ToSummary(x, MtkLabProfileMatchType.Partial))
            .OrderByDescending(x => x.CreatedAt)
            .ToList();
    }

    public bool TryOpenReport(string reportPath, out string message)
    {
        // A blank or non-existent path fails early with a message and never reaches Process.Start.
        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            message = "Lab rapor dosyasi bulunamadi.";
            return false;
        }

        try
        {
            // UseShellExecute hands the path to the shell, so the file opens in the application
            // associated with its type; any exception is returned as the message instead of
            // thrown.
            Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
            message = "Lab raporu acildi.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Lab raporu acilamadi: " + ex.Message;
            return false;
        }
    }

    private List<MtkLabVerificationSession> LoadAllSessions()
    {
        // Creating the folder first lets GetFiles run on a first start; the call does nothing if
        // the folder already exists.
        Directory.CreateDirectory(_labFolder);
        var sessions = new List<MtkLabVerificationSession>();

        // Only the 500 most recently written mtk-lab-*.json files are read; older files beyond
        // that count are ignored.
        foreach (var path in Directory.GetFiles(_labFolder, "mtk-lab-*.json")
                     .OrderByDescending(File.GetLastWriteTime)
                     .Take(500))
        {
            // A file that fails to read or parse is skipped, so one bad report does not stop the
            // rest from loading.
            try
            {
                var session = JsonSerializer.Deserialize<MtkLabVerificationSession>(File.ReadAllText(path), _jsonOptions);
                if (session is not null)
                {
                    // A session without a stored report path points back to the JSON file it came
                    // from, which gives TryOpenReport something to open.
                    session.ReportPath = string.IsNullOrWhiteSpace(session.ReportPath) ? path : session.ReportPath;
                    sessions.Add(session);
                }
            }
            catch
            {
                // ignore unreadable lab files
            }
        }

        return sessions;
    }

    /// <summary>
    /// Returns the first rule that fits, checked from strongest to weakest. The profile rules come
    /// first: model plus chipset 100, product 90, model in device name 80, VID and PID 70, chipset
    /// 60. The connected device's product 90 and chipset 60 come after them. A session that fails
    /// the first rule but shares the profile's product scores 90 and stops there.
    /// </summary>
    private static MtkLabProfileMatch Match(MtkLabVerificationSession session, MtkSupportProfile? profile, MtkDeviceInfo deviceInfo)
    {
        var snapshot = session.DeviceSnapshot;
        // A session without a device snapshot cannot be compared and gets a default match.
        if (snapshot is null)
        {
            return new MtkLabProfileMatch();
        }

        if (profile is not null)
        {
            var profileName = (profile.Brand + " " + profile.Model).Trim();
            // The exact-profile rule needs the profile's model to appear in the snapshot's matched
            // support profile and the chipset to be the same.
            if (!string.IsNullOrWhiteSpace(profileName) &&
                snapshot.MatchedSupportProfile.Contains(profile.Model, StringComparison.OrdinalIgnoreCase) &&
                snapshot.Chipset.Equals(profile.Chipset, StringComparison.OrdinalIgnoreCase))
            {
                return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.ExactProfile, Score = 100, Reason = "Support profile ve chipset eslesti." };
            }

            if (!string.IsNullOrWhiteSpace(profile.Product) &&
                snapshot.FastbootProduct.Equals(profile.Product, StringComparison.OrdinalIgnoreCase))
            {
                return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.ExactProduct, Score = 90, Reason = "Product eslesti." };
            }

            if (!string.IsNullOrWhiteSpace(profile.Model) &&
                snapshot.DeviceName.Contains(profile.Model, StringComparison.OrdinalIgnoreCase))
            {
                return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.ExactModel, Score = 80, Reason = "Model eslesti." };
            }

            if (!string.IsNullOrWhiteSpace(profile.Vid) &&
                snapshot.Vid.Equals(profile.Vid, StringComparison.OrdinalIgnoreCase) &&
                snapshot.Pid.Equals(profile.Pid, StringComparison.OrdinalIgnoreCase))
            {
                return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.VidPid, Score = 70, Reason = "VID/PID eslesti." };
            }

            if (!string.IsNullOrWhiteSpace(profile.Chipset) &&
                snapshot.Chipset.Equals(profile.Chipset, StringComparison.OrdinalIgnoreCase))
            {
                return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.Chipset, Score = 60, Reason = "Chipset eslesti." };
            }
        }

        // These device checks also run when a profile exists but none of its rules fit.
        if (!string.IsNullOrWhiteSpace(deviceInfo.Product) &&
            snapshot.FastbootProduct.Equals(deviceInfo.Product, StringComparison.OrdinalIgnoreCase))
        {
            return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.ExactProduct, Score = 90, Reason = "Bagli cihaz product eslesti." };
        }

        if (!string.IsNullOrWhiteSpace(deviceInfo.Chipset) &&
            snapshot.Chipset.Equals(deviceInfo.Chipset, StringComparison.OrdinalIgnoreCase))
        {
            return new MtkLabProfileMatch { MatchType = MtkLabProfileMatchType.Chipset, Score = 60, Reason = "Bagli cihaz chipset eslesti." };
        }

        return new MtkLabProfileMatch();
    }

    private static MtkLinkedLabSummary ToSummary(MtkLabVerificationSession session, MtkLabProfileMatchType matchType)
    {
        // Blocking reasons are the blocking steps that failed or errored, written as StepName:
        // Message. Warnings take every Warning step, blocking or not.
        var blockingReasons = session.Steps
            .Where(x => x.Blocking && x.Status is MtkLabStepStatus.Failed or MtkLabStepStatus.Error)
            .Select(x => x.StepName + ": " + x.Message)
            .ToList();

        var warnings = session.Steps
            .Where(x => x.Status == MtkLabStepStatus.Warning)
            .Select(x => x.StepName + ": " + x.Message)
            .ToList();

        return new MtkLinkedLabSummary
        {
            SessionId = session.SessionId,
            CreatedAt = session.CreatedAt,
            DeviceProduct = session.DeviceSnapshot?.FastbootProduct ?? string.Empty,
            Chipset = session.DeviceSnapshot?.Chipset ?? string.Empty,
            MatchType = matchType,
            FinalStatus = session.FinalStatus,
            FinalRecommendation = session.FinalRecommendation,
            RecommendedTier = ResolveTier(session.FinalRecommendation),
            RecommendedCertificationStatus = session.FinalRecommendation == MtkLabRecommendation.CandidateForTier5_ServiceSupported
                ? MtkCertificationStatus.LabVerifiedExternalEngine
                : MtkCertificationStatus.Candidate,
            ReportPath = session.ReportPath,
            MissingRequirements = blockingReasons,
            Warnings = warnings,
            BlockingReasons = blockingReasons,
            KnownIssues = session.SupportProfile?.KnownIssues ?? new List<MtkKnownIssue>(),
            EvidenceCount = session.Evidence.Count,
            HasReadOnlyPass = session.FinalStatus is MtkLabVerificationStatus.PassedReadOnly or MtkLabVerificationStatus.PassedStrict ||
                session.Evidence.Any(x => x.Type == MtkLabEvidenceType.ReadOnlyTestResult),
            HasDryRunPass = session.FinalStatus == MtkLabVerificationStatus.PassedDryRun ||
                session.Evidence.Any(x => x.Type == MtkLabEvidenceType.DryRunPlanResult),
            HasProfilePass = session.Evidence.Any(x => x.Type == MtkLabEvidenceType.ProfileTestResult) ||
                session.EngineProfile is not null
        };
    }

    private static MtkSupportTier ResolveTier(MtkLabRecommendation recommendation)
    {
        // Recommendations not listed, such as KeepUnknown, fall back to Tier1_DetectedOnly, not
        // Tier0.
        return recommendation switch
        {
            MtkLabRecommendation.PromoteToTier2_ReadInfoVerified => MtkSupportTier.Tier2_ReadInfoVerified,
            MtkLabRecommendation.PromoteToTier3_DryRunVerified => MtkSupportTier.Tier3_DryRunVerified,
            MtkLabRecommendation.PromoteToTier4_ProfileReady => MtkSupportTier.Tier4_ExternalEngineReady,
            MtkLabRecommendation.CandidateForTier5_ServiceSupported => MtkSupportTier.Tier5_ServiceSupported,
            _ => MtkSupportTier.Tier1_DetectedOnly
        };
    }
}
