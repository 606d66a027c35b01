namespace SelriZa.UI.Services.Mtk;

/// <summary>
/// The local authorized loader library, seeded from the loaders shipped beside the program under
/// Loaders/Mtk. Files already in the library are never overwritten.
/// </summary>
public static class MtkLoaderLibraryBootstrapper
{
    public static string LocalLibraryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkLoaders");

    public static void EnsurePackagedLoadersInstalled()
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "Loaders", "Mtk");
        if (!Directory.Exists(packaged))
            return;

        foreach (var source in Directory.EnumerateFiles(packaged, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(LocalLibraryPath, Path.GetRelativePath(packaged, source));
            if (File.Exists(target))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }
    }
}
