using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

/// <summary>
/// Turns the Xiaomi DA loader files found in the local loader library into loader profiles. These
/// generated profiles are rebuilt on every load and never saved.
/// </summary>
public static class MtkXiaomiDaProfileCatalog
{
    private const string GeneratedPrefix = "xiaomi-da-";
    private static readonly string[] LoaderExtensions = [".bin", ".da"];

    public static IReadOnlyList<MtkDaLoaderProfile> LoadLoaderProfiles()
    {
        var root = Path.Combine(MtkLoaderLibraryBootstrapper.LocalLibraryPath, "Xiaomi");
        if (!Directory.Exists(root))
            return [];

        var service = new MtkDaLoaderProfileService();
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => LoaderExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Select(path =>
            {
                var profile = service.CreateProfileFromFile(path);
                profile.ProfileId = GeneratedPrefix + Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                profile.Brand = "Xiaomi";
                profile.SourceName = "Yerel loader kutuphanesi";
                profile.RequiresAuthorization = true;
                return profile;
            })
            .ToList();
    }

    public static bool IsGeneratedProfile(MtkDaLoaderProfile profile)
    {
        return profile.ProfileId.StartsWith(GeneratedPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
