using System.Diagnostics;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using K4os.Compression.LZ4.Streams;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Plans a flash with the heimdall command-line tool the options name (the window gives Tools\Heimdall beside the program):
/// detect the phone, read its PIT, map every entry of the selected firmware archives to a PIT
/// partition by flash file name, and build the flash arguments. Staging takes the mapped images out
/// of their archives and unpacks LZ4. Nothing is written to the phone here.
/// </summary>
public class HeimdallCliEngineAdapter : IHeimdallCliEngineAdapter
{
    private static readonly Regex PitBlockRegex = new(@"Identifier:\s*(?<id>\d+).*?Partition Name:\s*(?<name>\S+).*?Flash Filename:\s*(?<file>[^\r\n]*)", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly string[] BlockedPartitions = ["USERDATA", "PIT", "EFS", "SEC_EFS"];

    public async Task<HeimdallCliPlanResult> BuildPlanPreviewAsync(HeimdallCliEngineOptions options, SamsungFlashPlan plan, CancellationToken cancellationToken)
    {
        var result = new HeimdallCliPlanResult { HeimdallPath = options.ExecutablePath };
        var version = await RunAsync(options, "version", cancellationToken);
        (result.VersionOk, result.VersionExitCode, result.VersionOutput) = (version.ExitCode == 0, version.ExitCode, version.Output.Trim());
        var detect = await RunAsync(options, "detect", cancellationToken);
        (result.DetectOk, result.DetectExitCode, result.DetectOutput) = (detect.ExitCode == 0, detect.ExitCode, detect.Output.Trim());
        // With a phone attached its PIT is downloaded to the PIT path (replacing the last one);
        // without one, a PIT already at that path is read.
        if (result.DetectOk && !string.IsNullOrWhiteSpace(options.PitPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(options.PitPath)!);
            result.PitDownloadedFromDevice = (await RunAsync(options, $"download-pit --output \"{options.PitPath}\" --no-reboot", cancellationToken)).ExitCode == 0;
        }

        var pit = File.Exists(options.PitPath)
            ? await RunAsync(options, $"print-pit --file \"{options.PitPath}\"", cancellationToken)
            : (ExitCode: -1, Output: string.Empty);
        (result.PrintPitOk, result.PrintPitExitCode) = (pit.ExitCode == 0, pit.ExitCode);
        (result.PitPath, result.PitSizeBytes) = File.Exists(options.PitPath) ? (options.PitPath, new FileInfo(options.PitPath).Length) : (string.Empty, 0L);
        // print-pit from the phone leaves it waiting, so a flash after it needs --resume.
        result.RequiresResumeAfterPitDownload = result.SupportsResumeArgument = result.PitDownloadedFromDevice;
        result.RawOutput = version.Output + Environment.NewLine + detect.Output + Environment.NewLine + pit.Output;
        var mapping = result.Mapping;
        foreach (Match match in PitBlockRegex.Matches(pit.Output))
            mapping.PitEntries.Add(new HeimdallPitEntry { Identifier = int.Parse(match.Groups["id"].Value), PartitionName = match.Groups["name"].Value, FlashFileName = match.Groups["file"].Value.Trim() });
        if (mapping.PitEntries.Count == 0)
            mapping.BlockedReasons.Add(result.DetectOk ? "PIT okunamadi." : "Heimdall cihaz algilamadi.");

        var index = 0;
        foreach (var file in plan.Package.Files.Values)
        {
            await using var archive = File.OpenRead(file.FilePath);
            var reader = new TarReader(archive);
            while (await reader.GetNextEntryAsync(cancellationToken: cancellationToken) is { } entry)
            {
                var flashName = entry.Name.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase) ? entry.Name[..^4] : entry.Name;
                var pitEntry = mapping.PitEntries.FirstOrDefault(x => x.FlashFileName.Equals(flashName, StringComparison.OrdinalIgnoreCase));
                var item = new HeimdallPartitionMappingItem { EntryIndex = index++, Slot = file.Slot, ArchivePath = file.FilePath, ArchiveEntryName = entry.Name, FlashFileName = flashName };
                if (pitEntry is null)
                {
                    item.IsOmitted = true;
                    mapping.Warnings.Add($"{entry.Name}: PIT icinde karsiligi yok, atlandi.");
                }
                else
                {
                    item.IsMapped = true;
                    item.PartitionName = pitEntry.PartitionName;
                    item.Identifier = pitEntry.Identifier;
                    item.HeimdallArgumentName = "--" + pitEntry.PartitionName;
                    if (BlockedPartitions.Contains(pitEntry.PartitionName, StringComparer.OrdinalIgnoreCase))
                    {
                        item.IsBlocked = true;
                        item.BlockedReason = pitEntry.PartitionName + " bu fazda yazilmaz.";
                    }
                }

                mapping.Items.Add(item);
            }
        }

        mapping.IsBlocked = mapping.BlockedReasons.Count > 0;
        mapping.Success = !mapping.IsBlocked && mapping.Items.Any(x => x.IsMapped && !x.IsBlocked);
        mapping.Message = mapping.Success ? $"{mapping.Items.Count(x => x.IsMapped && !x.IsBlocked)} imaj eslesti." : string.Join(" ", mapping.BlockedReasons);
        result.FlashPlanArguments.Add("flash");
        foreach (var item in mapping.Items.Where(x => x.IsMapped && !x.IsBlocked))
            result.FlashPlanArguments.AddRange([item.HeimdallArgumentName, item.FlashFileName]);
        result.FlashPlanArguments.Add("--no-reboot");
        if (result.RequiresResumeAfterPitDownload)
            result.FlashPlanArguments.Add("--resume");
        result.FlashPlanCreated = mapping.Success;
        result.IsBlocked = mapping.IsBlocked;
        result.BlockedReason = string.Join(" ", mapping.BlockedReasons);
        return result;
    }

    public async Task<HeimdallStagingResult> StageMappedImagesAsync(HeimdallCliEngineOptions options, SamsungFlashPlan plan, HeimdallCliPlanResult planResult, CancellationToken cancellationToken, Action<string>? progress = null)
    {
        var result = new HeimdallStagingResult();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "HeimdallStaging", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        result.FinalHeimdallCommandArguments.Add("flash");
        foreach (var group in planResult.Mapping.Items.Where(x => x.IsMapped && !x.IsBlocked).GroupBy(x => x.ArchivePath))
        {
            await using var archive = File.OpenRead(group.Key);
            var reader = new TarReader(archive);
            while (await reader.GetNextEntryAsync(cancellationToken: cancellationToken) is { } entry)
            {
                var item = group.FirstOrDefault(x => x.ArchiveEntryName == entry.Name);
                if (item is null || entry.DataStream is null)
                    continue;
                progress?.Invoke($"{item.PartitionName}: {entry.Name} hazirlaniyor...");
                var target = Path.Combine(folder, item.FlashFileName);
                var lz4 = entry.Name.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase);
                await using (var source = lz4 ? LZ4Stream.Decode(entry.DataStream, leaveOpen: true) : entry.DataStream)
                await using (var output = File.Create(target))
                    await source.CopyToAsync(output, cancellationToken);
                await using var read = File.OpenRead(target);
                result.Files.Add(new HeimdallStagedFile { PartitionName = item.PartitionName, FinalImagePath = target, FinalSizeBytes = read.Length, Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(read, cancellationToken)), WasLz4Decompressed = lz4 });
                result.FinalHeimdallCommandArguments.AddRange([item.HeimdallArgumentName, target]);
            }
        }

        result.FinalHeimdallCommandArguments.Add("--no-reboot");
        result.StagingPath = folder;
        result.DecompressOk = result.Files.Count > 0;
        result.StagingOk = result.DecompressOk && result.Files.Count == planResult.Mapping.Items.Count(x => x.IsMapped && !x.IsBlocked);
        result.FinalSafetyGateOk = result.StagingOk && !planResult.IsBlocked;
        progress?.Invoke($"{result.Files.Count} imaj hazirlandi.");
        return result;
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(HeimdallCliEngineOptions options, string arguments, CancellationToken cancellationToken)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(options.ExecutablePath, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return (process.ExitCode, await output + await error);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (-1, "heimdall calistirilamadi: " + ex.Message);
        }
    }
}
