using System.Diagnostics;
using System.Formats.Tar;
using K4os.Compression.LZ4.Streams;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Builds a rooted AP package: takes init_boot (else boot) out of the AP tar, unpacks LZ4, has the
/// root patch engine (SelriZa.SamsungRootPatchEngine under Tools\SamsungRootPatchEngine with the
/// patch tool's APK beside it, else beside the program) patch it on the phone, and packs the
/// patched image into a new tar for Odin. The original AP is not changed.
/// </summary>
public class SamsungRootPackageBuilderService : ISamsungRootPackageBuilderService
{
    private static readonly string[] BootEntries = ["init_boot.img.lz4", "init_boot.img", "boot.img.lz4", "boot.img"];

    public async Task<SamsungRootPackageBuildResult> BuildAsync(string apPath, CancellationToken cancellationToken)
    {
        var result = new SamsungRootPackageBuildResult { WorkDirectory = Path.Combine(Path.GetTempPath(), "selriza-root-" + Guid.NewGuid().ToString("N")) };
        var name = Path.GetFileNameWithoutExtension(apPath.Replace(".tar.md5", ".tar", StringComparison.OrdinalIgnoreCase));
        var parts = name.Split('_');
        result.BuildCode = parts.Length > 1 ? parts[1] : string.Empty;
        result.ModelCode = result.BuildCode.Length >= 5 ? result.BuildCode[..5] : string.Empty;
        result.PatchEnginePath = new[] { Path.Combine(AppContext.BaseDirectory, "Tools", "SamsungRootPatchEngine"), AppContext.BaseDirectory }
            .SelectMany(folder => new[] { "SelriZa.SamsungRootPatchEngine.exe", "SelriZa.SamsungRootPatchEngine" }.Select(x => Path.Combine(folder, x))).FirstOrDefault(File.Exists) ?? string.Empty;
        if (!File.Exists(apPath))
            return Fail(result, "AP dosyasi bulunamadi.");
        if (result.PatchEnginePath.Length == 0)
            return Fail(result, "Root patch engine programin yaninda bulunamadi.");

        Directory.CreateDirectory(result.WorkDirectory);
        await using (var archive = File.OpenRead(apPath))
        {
            var reader = new TarReader(archive);
            while (await reader.GetNextEntryAsync(cancellationToken: cancellationToken) is { } entry)
            {
                if (!BootEntries.Contains(entry.Name, StringComparer.OrdinalIgnoreCase))
                    continue;
                result.CandidateEntries.Add(entry.Name);
                var target = Path.Combine(result.WorkDirectory, entry.Name);
                await entry.ExtractToFileAsync(target, true, cancellationToken);
            }
        }

        result.SelectedEntryName = BootEntries.FirstOrDefault(x => result.CandidateEntries.Contains(x, StringComparer.OrdinalIgnoreCase)) ?? string.Empty;
        if (result.SelectedEntryName.Length == 0)
            return Fail(result, "AP icinde boot/init_boot imaji yok.");

        var image = Path.Combine(result.WorkDirectory, result.SelectedEntryName);
        if (image.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase))
        {
            var plain = image[..^4];
            await using (var source = LZ4Stream.Decode(File.OpenRead(image)))
            await using (var output = File.Create(plain))
                await source.CopyToAsync(output, cancellationToken);
            image = plain;
        }

        result.ExtractedImagePath = image;
        result.PatchedImagePath = Path.Combine(result.WorkDirectory, "patched-" + Path.GetFileName(image));
        using (var process = Process.Start(new ProcessStartInfo(result.PatchEnginePath) { ArgumentList = { image, result.PatchedImagePath, Path.Combine(result.WorkDirectory, "patch") }, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!)
        {
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0 || !File.Exists(result.PatchedImagePath))
                return Fail(result, $"Root patch engine basarisiz (cikis {process.ExitCode}): {(stderr + await stdout).Trim()}");
        }

        result.OutputPackagePath = Path.Combine(Path.GetDirectoryName(apPath)!, $"{name}_root.tar");
        await using (var output = File.Create(result.OutputPackagePath))
        await using (var writer = new TarWriter(output, TarEntryFormat.Ustar))
            await writer.WriteEntryAsync(result.PatchedImagePath, Path.GetFileName(image), cancellationToken);

        result.Success = true;
        result.Message = "Root paketi olusturuldu: " + result.OutputPackagePath;
        return result;
    }

    private static SamsungRootPackageBuildResult Fail(SamsungRootPackageBuildResult result, string message)
    {
        result.Errors.Add(message);
        result.Message = message;
        return result;
    }
}
