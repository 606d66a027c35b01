/*
 * Imports a loader package, given as a folder or a .zip file, into the library folder and reports
 * whether a manifest file turned up there. It can also open the library folder in the system
 * shell, and both public methods create that folder first.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLoaderPackageService : IMtkLoaderPackageService
{
    public MtkLoaderPackageInfo ImportPackage(string packagePath, string libraryPath)
    {
        Directory.CreateDirectory(libraryPath);
        var result = new MtkLoaderPackageInfo { PackagePath = packagePath };
        try
        {
            if (Directory.Exists(packagePath))
            {
                CopyDirectory(packagePath, libraryPath);
                // The search covers the whole library, so a manifest left from an earlier import
                // also counts; the first *manifest*.json found wins.
                result.ManifestPath = Directory.EnumerateFiles(libraryPath, "*manifest*.json", SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
            }
            else if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Extracted files replace existing files with the same names.
                ZipFile.ExtractToDirectory(packagePath, libraryPath, overwriteFiles: true);
                result.ManifestPath = Directory.EnumerateFiles(libraryPath, "*manifest*.json", SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
            }
            else
            {
                result.Messages.Add("Paket klasoru veya zip bulunamadi.");
                return result;
            }
            // Imported depends only on finding a manifest; the copied or extracted files stay in
            // the library either way.
            result.Imported = !string.IsNullOrWhiteSpace(result.ManifestPath);
            result.Messages.Add(result.Imported ? "Loader paketi iceri aktarildi." : "Manifest bulunamadi; paket trusted sayilmayacak.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only I/O, access and invalid-archive errors become messages; other exceptions reach
            // the caller.
            result.Messages.Add("Import hatasi: " + ex.Message);
        }
        return result;
    }

    public string OpenLibraryFolder(string libraryPath)
    {
        Directory.CreateDirectory(libraryPath);
        // UseShellExecute lets the shell open the folder with its default handler, such as a file
        // browser.
        Process.Start(new ProcessStartInfo { FileName = libraryPath, UseShellExecute = true });
        return libraryPath;
    }

    private static void CopyDirectory(string source, string target)
    {
        // Builds each target path by replacing the source path with the target, creating
        // directories first, then copying files with overwrite.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, target));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = file.Replace(source, target);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }
}
