using System.IO;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLoaderTrustValidationService : IMtkLoaderTrustValidationService
{
    /// <summary>
    /// Unlike the plain validation, the hash and trust checks are strict only when their flags are
    /// set, and the profile is never modified.
    /// </summary>
    public MtkDaLoaderValidationResult ValidateTrust(MtkLoaderCandidate candidate, MtkEngineProfile? engineProfile, MtkOperationType operationType, bool requireHashValidation, bool requireTrustedSource)
    {
        var profile = candidate.Profile;
        var result = new MtkDaLoaderValidationResult();
        Add(result, "Aktif", profile.IsEnabled, true, profile.IsEnabled ? "Profil aktif." : "Profil pasif.");
        // Trust status blocks only when a trusted source is required. Otherwise any status passes.
        Add(result, "Trusted source", !requireTrustedSource || candidate.TrustStatus == MtkLoaderTrustStatus.Trusted, true, candidate.TrustStatus.ToString());
        // The source and licence note block only when a trusted source is required. Otherwise the
        // check is advisory.
        Add(result, "Source/License", !string.IsNullOrWhiteSpace(profile.SourceName) && !string.IsNullOrWhiteSpace(profile.LicenseNote), requireTrustedSource, "Kaynak/lisans notu gerekli.");

        var exists = File.Exists(profile.FilePath);
        Add(result, "Dosya mevcut", exists, true, exists ? profile.FilePath : "Loader dosyasi bulunamadi.");
        if (exists)
        {
            var info = new FileInfo(profile.FilePath);
            result.FileSize = info.Length;
            result.CalculatedSha256 = MtkDaLoaderProfileService.ComputeSha256(profile.FilePath);
            Add(result, "Dosya boyutu", info.Length > 0, true, $"Size={info.Length}");
            // With hash validation on, a blank stored hash fails. With it off, any file passes
            // this check.
            Add(result, "SHA256", !requireHashValidation || (!string.IsNullOrWhiteSpace(profile.Sha256) && profile.Sha256.Equals(result.CalculatedSha256, StringComparison.OrdinalIgnoreCase)), true, result.CalculatedSha256);
        }

        Add(result, "Engine uyumu", engineProfile is null || profile.SupportedEngineProfiles.Count == 0 || profile.SupportedEngineProfiles.Contains(engineProfile.ProfileName, StringComparer.OrdinalIgnoreCase), true, engineProfile?.ProfileName ?? "-");
        Add(result, "Operation uyumu", profile.SupportedOperations.Count == 0 || profile.SupportedOperations.Contains(operationType), true, operationType.ToString());
        result.Status = result.Requirements.Any(x => x.Blocking && !x.Passed)
            ? ResolveFailedStatus(result, candidate)
            : MtkDaLoaderStatus.Ready;
        // The failure message also lists failed non-blocking requirements, not only the ones that
        // set the status.
        result.Message = result.Status == MtkDaLoaderStatus.Ready
            ? "Loader hazir."
            : "Loader dogrulanmadi: " + string.Join(" | ", result.Requirements.Where(x => !x.Passed).Select(x => x.Message));
        return result;
    }

    /// <summary>
    /// Precedence: a hash mismatch first, then engine or operation incompatibility, then trust. A
    /// missing file with no other cause ends as Invalid, not Missing.
    /// </summary>
    private static MtkDaLoaderStatus ResolveFailedStatus(MtkDaLoaderValidationResult result, MtkLoaderCandidate candidate)
    {
        if (result.Requirements.Any(x => x.Requirement == "SHA256" && !x.Passed))
            return MtkDaLoaderStatus.HashMismatch;
        if (result.Requirements.Any(x => x.Requirement == "Engine uyumu" && !x.Passed))
            return MtkDaLoaderStatus.Invalid;
        if (result.Requirements.Any(x => x.Requirement == "Operation uyumu" && !x.Passed))
            return MtkDaLoaderStatus.Invalid;

        // Untrusted, Blocked and Revoked give Blocked. Any other trust status falls through to
        // Invalid.
        return candidate.TrustStatus is MtkLoaderTrustStatus.Untrusted or MtkLoaderTrustStatus.Blocked or MtkLoaderTrustStatus.Revoked
            ? MtkDaLoaderStatus.Blocked
            : MtkDaLoaderStatus.Invalid;
    }

    private static void Add(MtkDaLoaderValidationResult result, string requirement, bool passed, bool blocking, string message) =>
        result.Requirements.Add(new MtkDaLoaderRequirement { Requirement = requirement, Passed = passed, Blocking = blocking, Message = message });
}
