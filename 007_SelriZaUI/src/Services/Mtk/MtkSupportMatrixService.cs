namespace SelriZa.UI.Services.Mtk;

/// <summary>
/// Locates the MTK configuration files (support matrix, engine profiles, DA loader profiles,
/// authorized loader manifest). The working copies live in the machine-wide SelriZa folder; a copy
/// shipped beside the program under Config/Mtk seeds a missing one.
/// </summary>
public static class MtkSupportMatrixService
{
    public static string ConfigFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkConfig");

    public static string ResolveConfigPath(string fileName)
    {
        var path = Path.Combine(ConfigFolder, fileName);
        var packaged = Path.Combine(AppContext.BaseDirectory, "Config", "Mtk", fileName);
        if (!File.Exists(path) && File.Exists(packaged))
        {
            Directory.CreateDirectory(ConfigFolder);
            File.Copy(packaged, path);
        }

        return path;
    }
}
