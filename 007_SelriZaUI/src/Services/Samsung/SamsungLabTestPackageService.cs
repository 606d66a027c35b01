using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Zips a lab test package (its summary as JSON plus every listed file) next to its files and writes
/// the zip's SHA-256 beside it.
/// </summary>
public class SamsungLabTestPackageService : ISamsungLabTestPackageService
{
    public async Task<SamsungLabTestPackageResult> SaveAsync(SamsungLabTestPackage package, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(package.PackageFolder);
        var zipPath = Path.Combine(package.PackageFolder, package.OperationId + "-lab-test-package.zip");
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            var summary = zip.CreateEntry(package.OperationId + "-summary.json");
            await using (var stream = summary.Open())
                await JsonSerializer.SerializeAsync(stream, package, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } }, cancellationToken);
            foreach (var file in package.FilePaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
        }

        await using var read = File.OpenRead(zipPath);
        var sha = Convert.ToHexString(await SHA256.HashDataAsync(read, cancellationToken));
        var shaPath = zipPath + ".sha256";
        await File.WriteAllTextAsync(shaPath, $"{sha}  {Path.GetFileName(zipPath)}{Environment.NewLine}", cancellationToken);
        return new SamsungLabTestPackageResult { Success = true, PackagePath = zipPath, PackageSha256 = sha, Sha256Path = shaPath, CreatedAt = DateTime.Now, Message = "Lab test paketi olusturuldu." };
    }
}
