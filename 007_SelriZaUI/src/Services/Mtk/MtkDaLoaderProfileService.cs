using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkDaLoaderProfileService : IMtkDaLoaderProfileService
{
    public string LoaderFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkLoaderProfiles");

    public string ProfilesPath => MtkSupportMatrixService.ResolveConfigPath("MtkDaLoaderProfiles.json");

    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public IReadOnlyList<MtkDaLoaderProfile> LoadProfiles()
    {
        // The loader folder is created on every load, even though only the profile file is read
        // here.
        Directory.CreateDirectory(LoaderFolder);
        var profiles = new List<MtkDaLoaderProfile>();
        try
        {
            if (File.Exists(ProfilesPath))
            {
                var seeded = JsonSerializer.Deserialize<List<MtkDaLoaderProfile>>(File.ReadAllText(ProfilesPath), _jsonOptions);
                profiles.AddRange(seeded ?? new List<MtkDaLoaderProfile>());
            }
        }
        catch
        {
            // A corrupt profile file drops every stored profile, but discovered profiles are still
            // added below.
            profiles.Clear();
        }

        foreach (var discovered in MtkXiaomiDaProfileCatalog.LoadLoaderProfiles())
        {
            // Stored profiles win. A discovered profile is skipped when its id matches, or when
            // its path matches a stored profile whose path is not blank.
            if (!profiles.Any(x =>
                    x.ProfileId.Equals(discovered.ProfileId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(x.FilePath) &&
                     x.FilePath.Equals(discovered.FilePath, StringComparison.OrdinalIgnoreCase))))
            {
                profiles.Add(discovered);
            }
        }

        return profiles;
    }

    public void SaveProfiles(IEnumerable<MtkDaLoaderProfile> profiles)
    {
        var path = ProfilesPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Generated profiles are not written out, so they come back through discovery on the next
        // load instead of being stored twice.
        var persisted = profiles.Where(x => !MtkXiaomiDaProfileCatalog.IsGeneratedProfile(x)).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(persisted, _jsonOptions));
    }

    public MtkDaLoaderProfile CreateProfileFromFile(string filePath)
    {
        var info = new FileInfo(filePath);
        return new MtkDaLoaderProfile
        {
            DisplayName = Path.GetFileNameWithoutExtension(filePath),
            FilePath = filePath,
            FileName = info.Name,
            FileSize = info.Exists ? info.Length : 0,
            Sha256 = info.Exists ? ComputeSha256(filePath) : string.Empty,
            FileType = MtkDaLoaderFileType.Unknown,
            AddedAt = DateTime.Now,
            IsEnabled = true
        };
    }

    internal static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        // Yields 64 uppercase hex characters. The comparisons against it ignore case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
