/*
 * Picks a DA loader profile for an MTK device by scoring every enabled candidate from the
 * authorized library and, when allowed, from manual profiles, then handing them to the trust
 * validation service in score order. The first candidate that validation marks ready becomes the
 * selection. If none is ready, the highest scorer is still reported with its blocking reasons and
 * a failure status derived from their text. All scores come from one shared matcher that ranks
 * product over codename, model, VID/PID and chipset. Engine or operation mismatches cost points,
 * and manual profiles lose a fixed amount.
 */
using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLoaderAutoSelectionService : IMtkLoaderAutoSelectionService
{
    /// <summary>
    /// Checks each ranked candidate; when the constructor receives no service, a default
    /// MtkLoaderTrustValidationService is created.
    /// </summary>
    private readonly IMtkLoaderTrustValidationService _trustValidationService;

    public MtkLoaderAutoSelectionService(IMtkLoaderTrustValidationService? trustValidationService = null)
    {
        _trustValidationService = trustValidationService ?? new MtkLoaderTrustValidationService();
    }

    public MtkLoaderAutoSelectionResult Select(
        MtkDeviceInfo deviceInfo,
        MtkSupportProfile supportProfile,
        MtkEngineProfile engineProfile,
        MtkOperationType operationType,
        IEnumerable<MtkDaLoaderProfile> manualProfiles,
        MtkAuthorizedLoaderLibrary authorizedLibrary,
        MtkEngineSettings settings)
    {
        var result = new MtkLoaderAutoSelectionResult();
        // A null support profile also takes this branch, because the null-conditional yields null,
        // which is not true; the result is then returned as trusted with no loader.
        if (supportProfile?.RequiresLoaderProfile != true)
        {
            result.SelectionStatus = MtkLoaderSelectionStatus.NoLoaderRequired;
            result.TrustStatus = MtkLoaderTrustStatus.Trusted;
            result.Reasons.Add("Bu destek profili loader gerektirmiyor.");
            return result;
        }

        // With auto-selection off, nothing is scored and the status is Missing even if matching
        // loaders exist.
        if (!settings.MtkLoaderAutoSelectEnabled)
        {
            result.SelectionStatus = MtkLoaderSelectionStatus.Missing;
            result.BlockingReasons.Add("Otomatik loader secimi kapali.");
            return result;
        }

        var candidates = new List<MtkLoaderCandidate>();
        // Disabled manifest entries are dropped before scoring. Library candidates are added
        // before manual ones, so on equal scores the stable OrderByDescending keeps library
        // candidates first.
        candidates.AddRange(authorizedLibrary.Entries
            .Where(x => x.IsEnabled)
            .Select(x => BuildManifestCandidate(x, authorizedLibrary.LibraryPath, deviceInfo, supportProfile, engineProfile, operationType)));

        // Manual profiles only compete when override is allowed; otherwise the manualProfiles
        // sequence is never enumerated.
        if (settings.MtkLoaderAllowManualOverride)
        {
            candidates.AddRange(manualProfiles
                .Where(x => x.IsEnabled)
                .Select(x => BuildManualCandidate(x, deviceInfo, supportProfile, engineProfile, operationType)));
        }

        // A zero score means no match, or penalties that cancelled the match, so such candidates
        // are never offered; the rest are sorted highest first.
        result.Candidates = candidates
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ToList();
        if (result.Candidates.Count == 0)
        {
            result.SelectionStatus = MtkLoaderSelectionStatus.Missing;
            result.BlockingReasons.Add("Gerekli loader otomatik bulunamadi.");
            return result;
        }

        // Validation stops at the first ready candidate, so a lower scorer wins only when every
        // higher one fails validation.
        foreach (var candidate in result.Candidates)
        {
            var validation = _trustValidationService.ValidateTrust(
                candidate,
                engineProfile,
                operationType,
                settings.MtkLoaderRequireHashValidation,
                settings.MtkLoaderRequireTrustedSource);
            // Only requirements that are both blocking and failed are copied onto the candidate;
            // ResolveSelectionFailure reads them when nothing validates.
            candidate.BlockingReasons.AddRange(validation.Requirements.Where(x => x.Blocking && !x.Passed).Select(x => x.Message));
            if (validation.IsReady)
            {
                result.SelectedLoaderProfile = candidate.Profile;
                result.SelectionStatus = MtkLoaderSelectionStatus.Ready;
                result.MatchType = candidate.MatchType;
                result.TrustStatus = candidate.TrustStatus;
                result.SourceType = candidate.SourceType;
                result.Score = candidate.Score;
                result.Reasons.AddRange(candidate.Reasons);
                result.Warnings.AddRange(candidate.Warnings);
                return result;
            }
        }

        // No candidate validated, so the top scorer is still reported with its reasons, or with a
        // generic reason if validation gave none.
        var first = result.Candidates.First();
        result.SelectedLoaderProfile = first.Profile;
        result.MatchType = first.MatchType;
        result.TrustStatus = first.TrustStatus;
        result.SourceType = first.SourceType;
        result.Score = first.Score;
        result.BlockingReasons.AddRange(first.BlockingReasons.Count > 0 ? first.BlockingReasons : ["Loader dogrulanamadi."]);
        result.SelectionStatus = ResolveSelectionFailure(first);
        return result;
    }

    private static MtkLoaderCandidate BuildManifestCandidate(
        MtkAuthorizedLoaderManifestEntry entry,
        string libraryPath,
        MtkDeviceInfo deviceInfo,
        MtkSupportProfile supportProfile,
        MtkEngineProfile engineProfile,
        MtkOperationType operationType)
    {
        var path = MtkLoaderManifestService.ResolveEntryPath(libraryPath, entry);
        // Copies the manifest entry into a loader profile so manifest and manual candidates share
        // Score; FileName falls back to the file name of the resolved path.
        var profile = new MtkDaLoaderProfile
        {
            ProfileId = entry.LoaderId,
            DisplayName = entry.DisplayName,
            Brand = entry.Brand,
            Model = entry.Model,
            Codename = entry.Codename,
            Product = entry.Product,
            Chipset = entry.Chipset,
            Vid = entry.Vid,
            Pid = entry.Pid,
            FilePath = path,
            FileName = string.IsNullOrWhiteSpace(entry.FileName) ? Path.GetFileName(path) : entry.FileName,
            Sha256 = entry.Sha256,
            FileSize = entry.FileSize,
            SourceName = "Authorized Loader Library",
            LicenseNote = entry.LicenseNote,
            SupportedEngineProfiles = entry.SupportedEngineProfiles,
            SupportedOperations = entry.SupportedOperations,
            RequiresAuthorization = entry.RequiresAuthorization,
            Notes = entry.Notes,
            IsEnabled = entry.IsEnabled
        };
        var score = Score(profile, deviceInfo, supportProfile, out var type);
        // Penalties apply only when the loader lists supported engines or operations, since an
        // empty list accepts any. Example: a chipset match of 70, minus 30 for an unlisted engine
        // and 30 for an unlisted operation, leaves 10 and is still a candidate.
        if (engineProfile is not null && profile.SupportedEngineProfiles.Count > 0 && !profile.SupportedEngineProfiles.Contains(engineProfile.ProfileName, StringComparer.OrdinalIgnoreCase))
            score -= 30;
        if (profile.SupportedOperations.Count > 0 && !profile.SupportedOperations.Contains(operationType))
            score -= 30;
        // Negative totals are clamped to zero, which the caller filters out; the trust status is
        // taken from the manifest entry.
        return new MtkLoaderCandidate
        {
            Profile = profile,
            ManifestEntry = entry,
            MatchType = type,
            TrustStatus = entry.TrustStatus,
            SourceType = MtkLoaderSourceType.LocalLibrary,
            Score = Math.Max(score, 0),
            Reasons = [$"{type} eslesmesi; skor {Math.Max(score, 0)}."]
        };
    }

    private static MtkLoaderCandidate BuildManualCandidate(
        MtkDaLoaderProfile profile,
        MtkDeviceInfo deviceInfo,
        MtkSupportProfile supportProfile,
        MtkEngineProfile engineProfile,
        MtkOperationType operationType)
    {
        // Manual profiles lose 5 points, so a manual product match (115) ranks below a library
        // product match (120) and ties with a library codename match, which then sorts first.
        var score = Score(profile, deviceInfo, supportProfile, out var type) - 5;
        if (engineProfile is not null && profile.SupportedEngineProfiles.Count > 0 && !profile.SupportedEngineProfiles.Contains(engineProfile.ProfileName, StringComparer.OrdinalIgnoreCase))
            score -= 30;
        if (profile.SupportedOperations.Count > 0 && !profile.SupportedOperations.Contains(operationType))
            score -= 30;
        // A manual profile counts as ManualTrusted only when source name, license note and SHA-256
        // are all filled in.
        var hasProvenance = !string.IsNullOrWhiteSpace(profile.SourceName) && !string.IsNullOrWhiteSpace(profile.LicenseNote) && !string.IsNullOrWhiteSpace(profile.Sha256);
        // A Manual match type here means Score fell through to the generic all-in-one rule, so the
        // reason names that fallback.
        var reason = IsGenericAllInOneDa(profile) && type == MtkDaLoaderMatchType.Manual
            ? $"Genel MTK_AllInOne_DA fallback; skor {Math.Max(score, 0)}."
            : $"Manuel profil {type}; skor {Math.Max(score, 0)}.";
        return new MtkLoaderCandidate
        {
            Profile = profile,
            MatchType = type == MtkDaLoaderMatchType.None ? MtkDaLoaderMatchType.Manual : type,
            TrustStatus = hasProvenance ? MtkLoaderTrustStatus.ManualTrusted : MtkLoaderTrustStatus.Unknown,
            SourceType = MtkLoaderSourceType.ManualProfile,
            Score = Math.Max(score, 0),
            Reasons = [reason]
        };
    }

    /// <summary>
    /// Tries identifiers from most to least specific and returns on the first match: product 120,
    /// codename 115, model 100, VID plus PID 90, chipset 70. Each device value comes from device
    /// info unless it is blank, then from the support profile. A blank loader field never matches.
    /// </summary>
    private static int Score(MtkDaLoaderProfile loader, MtkDeviceInfo device, MtkSupportProfile support, out MtkDaLoaderMatchType type)
    {
        if (!string.IsNullOrWhiteSpace(loader.Product) && loader.Product.Equals(FirstVisible(device.Product, support.Product), StringComparison.OrdinalIgnoreCase)) { type = MtkDaLoaderMatchType.Product; return 120; }
        if (!string.IsNullOrWhiteSpace(loader.Codename) && loader.Codename.Equals(FirstVisible(device.Codename, support.Codename), StringComparison.OrdinalIgnoreCase)) { type = MtkDaLoaderMatchType.Codename; return 115; }
        if (!string.IsNullOrWhiteSpace(loader.Model) && loader.Model.Equals(FirstVisible(device.Model, support.Model), StringComparison.OrdinalIgnoreCase)) { type = MtkDaLoaderMatchType.ExactModel; return 100; }
        // VID/PID reads only device info and needs both values to match.
        if (!string.IsNullOrWhiteSpace(loader.Vid) && loader.Vid.Equals(device.Vid, StringComparison.OrdinalIgnoreCase) && loader.Pid.Equals(device.Pid, StringComparison.OrdinalIgnoreCase)) { type = MtkDaLoaderMatchType.VidPid; return 90; }
        if (!string.IsNullOrWhiteSpace(loader.Chipset) && loader.Chipset.Equals(FirstVisible(device.Chipset, support.Chipset), StringComparison.OrdinalIgnoreCase)) { type = MtkDaLoaderMatchType.Chipset; return 70; }
        // A file name starting with MTK_AllInOne_DA marks a generic fallback scoring 45 when any
        // chipset or model is known, else 35. Example: a manual all-in-one with only a
        // support-profile chipset scores 45 - 5 = 40.
        if (IsGenericAllInOneDa(loader))
        {
            type = MtkDaLoaderMatchType.Manual;
            return !string.IsNullOrWhiteSpace(FirstVisible(device.Chipset, support.Chipset, device.Model, support.Model)) ? 45 : 35;
        }
        type = MtkDaLoaderMatchType.None;
        return 0;
    }

    private static bool IsGenericAllInOneDa(MtkDaLoaderProfile loader)
    {
        // Either the stored file name or the file name of the path may carry the prefix.
        return loader.FileName.StartsWith("MTK_AllInOne_DA", StringComparison.OrdinalIgnoreCase) ||
               Path.GetFileName(loader.FilePath).StartsWith("MTK_AllInOne_DA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the blocking reason text to a status by substring, checking hash first, then engine,
    /// then operation. A candidate whose reasons mention both a hash and an engine therefore
    /// reports HashMismatch, and any other failure reports FoundCandidateButNotTrusted.
    /// </summary>
    private static MtkLoaderSelectionStatus ResolveSelectionFailure(MtkLoaderCandidate candidate)
    {
        if (candidate.BlockingReasons.Any(x => x.Contains("SHA", StringComparison.OrdinalIgnoreCase) || x.Contains("hash", StringComparison.OrdinalIgnoreCase)))
            return MtkLoaderSelectionStatus.HashMismatch;
        if (candidate.BlockingReasons.Any(x => x.Contains("Engine", StringComparison.OrdinalIgnoreCase)))
            return MtkLoaderSelectionStatus.EngineMismatch;
        if (candidate.BlockingReasons.Any(x => x.Contains("Operation", StringComparison.OrdinalIgnoreCase)))
            return MtkLoaderSelectionStatus.OperationMismatch;
        return candidate.TrustStatus == MtkLoaderTrustStatus.Trusted
            ? MtkLoaderSelectionStatus.FoundCandidateButNotTrusted
            : MtkLoaderSelectionStatus.FoundCandidateButNotTrusted;
    }

    /// <summary>
    /// Returns the first argument that is not blank, or an empty string; callers pass device values
    /// before support-profile values.
    /// </summary>
    private static string FirstVisible(params string[] values)
    {
        return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    }
}
