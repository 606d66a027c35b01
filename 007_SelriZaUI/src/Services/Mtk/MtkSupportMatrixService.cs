using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

/// <summary>
/// Locates the MTK configuration files (support matrix, engine profiles, DA loader profiles,
/// authorized loader manifest). The working copies live in the machine-wide SelriZa folder; a copy
/// shipped beside the program under Config/Mtk seeds a missing one. It also matches a detected
/// device against the support matrix (MtkSupportMatrix.json).
/// </summary>
public static class MtkSupportMatrixService
{
    public static string ConfigFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkConfig");

    /// <summary>
    /// The config file's place in the shared config folder (created if missing, so an import can
    /// write there); a copy packaged beside the program is put there on first use.
    /// </summary>
    public static string ResolveConfigPath(string fileName)
    {
        var path = Path.Combine(Directory.CreateDirectory(ConfigFolder).FullName, fileName);
        var packaged = Path.Combine(AppContext.BaseDirectory, "Config", "Mtk", fileName);
        if (!File.Exists(path) && File.Exists(packaged))
            File.Copy(packaged, path);

        return path;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    public static IReadOnlyList<MtkSupportProfile> LoadProfiles()
    {
        var path = ResolveConfigPath("MtkSupportMatrix.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<List<MtkSupportProfile>>(File.ReadAllText(path), JsonOptions) ?? [] : [];
    }

    /// <summary>
    /// The most specific match wins: product, then model, codename, USB VID/PID and chipset. Only a
    /// Supported profile that needs no extra loader lets a real operation start.
    /// </summary>
    public static MtkSupportMatchResult Match(MtkDeviceInfo device, IReadOnlyList<MtkSupportProfile>? profiles = null)
    {
        static bool Same(string a, string b) => !string.IsNullOrWhiteSpace(a) && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        var matrix = profiles ?? LoadProfiles();
        foreach (var (type, test) in new (MtkSupportMatchType, Func<MtkSupportProfile, bool>)[]
        {
            (MtkSupportMatchType.Product, p => Same(p.Product, device.Product)),
            (MtkSupportMatchType.Model, p => Same(p.Model, device.Model)),
            (MtkSupportMatchType.Codename, p => Same(p.Codename, device.Codename)),
            (MtkSupportMatchType.VidPid, p => Same(p.Vid, device.Vid) && Same(p.Pid, device.Pid)),
            (MtkSupportMatchType.Chipset, p => Same(p.Chipset, device.Chipset)),
        })
        {
            var profile = matrix.FirstOrDefault(test);
            if (profile is null)
                continue;
            var canStart = profile.SupportStatus == MtkSupportStatus.Supported;
            return new MtkSupportMatchResult
            {
                Profile = profile,
                MatchType = type,
                Status = profile.SupportStatus,
                CanStartRealOperation = canStart,
                UnlockDisabledReason = canStart ? string.Empty : $"Destek durumu: {profile.SupportStatus}."
            };
        }

        return new MtkSupportMatchResult { MatchType = MtkSupportMatchType.None, Status = MtkSupportStatus.Unsupported, UnlockDisabledReason = "Cihaz destek matrisinde yok." };
    }
}
