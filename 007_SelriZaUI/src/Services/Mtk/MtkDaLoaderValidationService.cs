using System.IO;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkDaLoaderValidationService : IMtkDaLoaderValidationService
{
    /// <summary>
    /// Builds a list of requirements. Only blocking failures decide the status, while the failure
    /// message lists every failed one. This method also writes back to the profile.
    /// </summary>
    public MtkDaLoaderValidationResult Validate(MtkDaLoaderProfile? profile, MtkEngineProfile? engineProfile, MtkOperationType operationType)
    {
        var result = new MtkDaLoaderValidationResult();
        // A null profile returns at once with status Missing and a single requirement.
        if (profile is null)
        {
            Add(result, "Profil", false, true, "Loader profili secilmedi.");
            result.Status = MtkDaLoaderStatus.Missing;
            result.Message = "Loader profili eksik.";
            return result;
        }

        Add(result, "Aktif", profile.IsEnabled, true, profile.IsEnabled ? "Profil aktif." : "Profil pasif.");
        var exists = File.Exists(profile.FilePath);
        Add(result, "Dosya mevcut", exists, true, exists ? profile.FilePath : "Loader dosyasi bulunamadi.");
        if (exists)
        {
            var info = new FileInfo(profile.FilePath);
            result.FileSize = info.Length;
            result.CalculatedSha256 = MtkDaLoaderProfileService.ComputeSha256(profile.FilePath);
            Add(result, "Dosya boyutu", info.Length > 0, true, $"Size={info.Length}");
            // A blank stored hash passes. Only a stored hash that differs from the file's hash
            // fails.
            Add(result, "SHA256", string.IsNullOrWhiteSpace(profile.Sha256) || profile.Sha256.Equals(result.CalculatedSha256, StringComparison.OrdinalIgnoreCase), true, result.CalculatedSha256);
        }

        Add(result, "Chipset", !string.IsNullOrWhiteSpace(profile.Chipset), true, FirstVisible(profile.Chipset, "Chipset bos."));
        // This check and the next are advisory. They never change the status and only show up in
        // the failure message.
        Add(result, "Model/Product/Codename", !string.IsNullOrWhiteSpace(profile.Model) || !string.IsNullOrWhiteSpace(profile.Product) || !string.IsNullOrWhiteSpace(profile.Codename), false, "En az bir kimlik alani onerilir.");
        Add(result, "Source/License", !string.IsNullOrWhiteSpace(profile.SourceName) && !string.IsNullOrWhiteSpace(profile.LicenseNote), false, "Kaynak/lisans notu girilmeli.");
        // A null engine or an empty supported list means any engine is accepted. The operation
        // check below treats an empty list the same way.
        Add(result, "Engine uyumu", engineProfile is null || profile.SupportedEngineProfiles.Count == 0 || profile.SupportedEngineProfiles.Contains(engineProfile.ProfileName, StringComparer.OrdinalIgnoreCase), true, engineProfile?.ProfileName ?? "-");
        Add(result, "Operation uyumu", profile.SupportedOperations.Count == 0 || profile.SupportedOperations.Contains(operationType), true, operationType.ToString());
        if (profile.RequiresAuthorization)
            Add(result, "Authorization", false, false, "Bu loader yetkilendirme gerektiriyor; servis akisi ayrica dogrulanmali.");

        // Precedence: a missing file gives Missing whatever else failed. Next a hash mismatch
        // gives HashMismatch. Anything else gives Invalid.
        if (result.Requirements.Any(x => x.Blocking && !x.Passed))
            result.Status = exists ? result.Requirements.Any(x => x.Requirement == "SHA256" && !x.Passed) ? MtkDaLoaderStatus.HashMismatch : MtkDaLoaderStatus.Invalid : MtkDaLoaderStatus.Missing;
        else
            result.Status = MtkDaLoaderStatus.Ready;

        result.Message = result.Status == MtkDaLoaderStatus.Ready
            ? profile.RequiresAuthorization ? "Loader hazir; yetkili servis onayi gerektirebilir." : "Loader hazir."
            : "Loader dogrulanmadi: " + string.Join(" | ", result.Requirements.Where(x => !x.Passed).Select(x => x.Message));

        profile.LastValidatedAt = DateTime.Now;
        // A stored hash is filled in only when blank. A mismatching stored hash is kept, so the
        // mismatch shows again on the next run.
        if (!string.IsNullOrWhiteSpace(result.CalculatedSha256))
            profile.Sha256 = string.IsNullOrWhiteSpace(profile.Sha256) ? result.CalculatedSha256 : profile.Sha256;
        // A size of 0 means no file was read, so the previous size is kept. An empty file also
        // keeps the previous size.
        profile.FileSize = result.FileSize == 0 ? profile.FileSize : result.FileSize;
        return result;
    }

    private static void Add(MtkDaLoaderValidationResult result, string requirement, bool passed, bool blocking, string message) =>
        result.Requirements.Add(new MtkDaLoaderRequirement { Requirement = requirement, Passed = passed, Blocking = blocking, Message = message });

    private static string FirstVisible(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
