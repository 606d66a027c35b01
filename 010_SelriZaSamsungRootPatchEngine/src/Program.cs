using System.Diagnostics;
using System.IO.Compression;

namespace SelriZa.SamsungRootPatchEngine;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 3)
        {
            return Fail("Usage: evvara-magisk-patch-native.exe input.img output.img workdir", 64);
        }

        string inputImage = Path.GetFullPath(args[0]);
        string outputImage = Path.GetFullPath(args[1]);
        string workDir = Path.GetFullPath(args[2]);
        if (!File.Exists(inputImage))
        {
            return Fail("Input image not found: " + inputImage, 2);
        }

        Directory.CreateDirectory(workDir);
        string toolDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string apkPath = ResolveMagiskApk(toolDir);
        if (String.IsNullOrWhiteSpace(apkPath))
        {
            return Fail("Magisk APK not found beside native patch engine.", 20);
        }

        AdbContext? adb = await ResolveReadyAdbAsync(toolDir, workDir);
        if (adb is null)
        {
            string adbDiagnostics = await BuildAdbDiagnosticsAsync(toolDir, workDir);
            return Fail("ADB device is not ready. Connect the phone in Android mode, enable USB debugging, and accept the RSA prompt.\n" + adbDiagnostics, 30);
        }

        // This re-checks state for the chosen serial, because that device may have dropped since
        // it was listed.
        ProcessResult state = await RunAdbAsync(adb, "get-state", workDir);
        if (state.ExitCode != 0 || !state.Stdout.Contains("device", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("ADB device is not ready or not authorized: " + FirstVisible(state.Stderr, state.Stdout), 30);
        }

        ProcessResult abiResult = await RunAdbAsync(adb, "shell getprop ro.product.cpu.abi", workDir);
        if (abiResult.ExitCode != 0)
        {
            return Fail("Could not read Android ABI: " + abiResult.Stderr, 30);
        }

        string abi = abiResult.Stdout.Trim();
        string abi32 = MapAbi32(abi);
        string localStage = Path.Combine(workDir, "magisk-stage");
        Directory.CreateDirectory(localStage);
        // This runs before the try block, so a missing APK entry throws before anything is created
        // on the device.
        ExtractMagiskFiles(apkPath, abi, abi32, localStage);

        // The GUID in "N" form is 32 hex digits with no dashes, so each run stages into its own
        // directory on the device.
        string remote = "/data/local/tmp/yskroot_" + Guid.NewGuid().ToString("N");
        // The finally block removes the device directory after a normal return, any Fail return,
        // or an exception thrown by the push and mkdir helpers.
        try
        {
            // No local shell is involved (UseShellExecute is false), so the && chain and the
            // single quotes are handled by the device shell through adb. Any leftover directory is
            // cleared first, and test -d makes the step fail if mkdir silently did nothing.
            await MustRunAdbAsync(adb, $"shell rm -rf {QuoteShell(remote)} && mkdir -p {QuoteShell(remote)} && test -d {QuoteShell(remote)}", workDir);
            await PushAsync(adb, inputImage, remote + "/boot.img", workDir);
            // Every file under magisk-stage is pushed, including files left there by an earlier
            // run that used the same workdir.
            foreach (string file in Directory.EnumerateFiles(localStage, "*", SearchOption.AllDirectories))
            {
                // The device path needs forward slashes. For example, "sub\x.so" becomes
                // "sub/x.so".
                string relative = Path.GetRelativePath(localStage, file).Replace('\\', '/');
                string remotePath = remote + "/" + relative;
                string remoteDir = remotePath[..remotePath.LastIndexOf('/')];
                await MustRunAdbAsync(adb, "shell mkdir -p " + QuoteShell(remoteDir), workDir);
                await PushAsync(adb, file, remotePath, workDir);
            }

            await MustRunAdbAsync(adb, "shell chmod -R 755 " + QuoteShell(remote), workDir);
            // The variables are set only for boot_patch.sh. The 10-minute timeout replaces
            // RunAsync's 60-second default.
            ProcessResult patch = await RunAdbAsync(
                adb,
                "shell cd " + QuoteShell(remote) + " && BOOTMODE=false KEEPVERITY=true KEEPFORCEENCRYPT=true PATCHVBMETAFLAG=false sh ./boot_patch.sh ./boot.img",
                workDir,
                TimeSpan.FromMinutes(10));
            // The log is written before the exit code is checked, so it also exists when the patch
            // fails.
            await File.WriteAllTextAsync(Path.Combine(workDir, "native-magisk-patch.log"), patch.Stdout + Environment.NewLine + patch.Stderr);
            if (patch.ExitCode != 0)
            {
                return Fail("Magisk boot_patch failed: " + FirstVisible(patch.Stderr, patch.Stdout), 50);
            }

            // If new-boot.img is missing or empty, the first non-empty file matching one of the
            // patterns is copied to it. The final [ -s ] sets the exit code when nothing was
            // found.
            ProcessResult exists = await RunAdbAsync(adb,
                "shell cd " + QuoteShell(remote) + " && if [ ! -s new-boot.img ]; then for f in new-*.img magisk_patched*.img patched*.img; do [ -s \"$f\" ] && cp -f \"$f\" new-boot.img && echo \"$f\" && exit 0; done; fi; [ -s new-boot.img ]",
                workDir,
                TimeSpan.FromMinutes(1));
            if (exists.ExitCode != 0)
            {
                ProcessResult listing = await RunAdbAsync(
                    adb,
                    "shell ls -la " + QuoteShell(remote),
                    workDir,
                    TimeSpan.FromSeconds(30));
                await File.WriteAllTextAsync(Path.Combine(workDir, "native-magisk-remote-list.log"), listing.Stdout + Environment.NewLine + listing.Stderr);
                return Fail("Magisk boot_patch completed but patched image was not found. " + FirstVisible(listing.Stdout, listing.Stderr, patch.Stdout), 50);
            }

            string pullDir = Path.Combine(workDir, "patched-pull");
            Directory.CreateDirectory(pullDir);
            ProcessResult pull = await RunAdbAsync(adb, $"pull {remote}/new-boot.img \"{pullDir}\"", workDir, TimeSpan.FromMinutes(3));
            if (pull.ExitCode != 0)
            {
                return Fail("Could not pull patched image: " + FirstVisible(pull.Stderr, pull.Stdout), 50);
            }

            // This confirms the pull actually produced the file, rather than relying on the exit
            // code alone.
            string? patchedLocal = Directory.EnumerateFiles(pullDir, "new-boot.img", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (String.IsNullOrWhiteSpace(patchedLocal) || !File.Exists(patchedLocal))
            {
                return Fail("ADB pull completed but local patched image was not created: " + FirstVisible(pull.Stdout, pull.Stderr), 50);
            }

            File.Copy(patchedLocal, outputImage, overwrite: true);
            // A zero-length copy counts as failure.
            if (!File.Exists(outputImage) || new FileInfo(outputImage).Length == 0)
            {
                return Fail("Patched image was not created.", 50);
            }

            Console.WriteLine("Patched image created: " + outputImage);
            return 0;
        }
        finally
        {
            await RunAdbAsync(adb, "shell rm -rf " + remote, workDir);
        }
    }

    /// <summary>
    /// Both patterns feed a single ordering by write time, so the newest .apk wins whether or not
    /// its name starts with "Magisk-". A file matching both patterns appears twice, which is
    /// harmless.
    /// </summary>
    private static string ResolveMagiskApk(string toolDir)
    {
        return Directory.EnumerateFiles(toolDir, "Magisk-*.apk", SearchOption.TopDirectoryOnly)
            .Concat(Directory.EnumerateFiles(toolDir, "*.apk", SearchOption.TopDirectoryOnly))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault() ?? String.Empty;
    }

    private static IEnumerable<string> ResolveAdbCandidates(string toolDir)
    {
        string upFour = Path.GetFullPath(Path.Combine(toolDir, "..", "..", ".."));
        List<string> candidates = new()
        {
            Path.Combine(upFour, "adb.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "adb.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Android", "platform-tools", "adb.exe")
        };
        string path = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;
        candidates.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => Path.Combine(x, "adb.exe")));
        // Order is kept: the folder three levels up, then the current directory, the SDK, Program
        // Files, and finally PATH. Duplicates are dropped case-insensitively.
        return candidates.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<AdbContext?> ResolveReadyAdbAsync(string toolDir, string workDir)
    {
        // start-server runs for each candidate before listing. The first candidate that reports a
        // ready device wins.
        foreach (string candidate in ResolveAdbCandidates(toolDir))
        {
            await RunAsync(candidate, "start-server", workDir, TimeSpan.FromSeconds(30));
            ProcessResult result = await RunAsync(candidate, "devices -l", workDir, TimeSpan.FromSeconds(30));
            string serial = ParseReadyDeviceSerial(result.Stdout);
            if (!String.IsNullOrWhiteSpace(serial))
            {
                return new AdbContext(candidate, serial);
            }
        }

        return null;
    }

    private static async Task<string> BuildAdbDiagnosticsAsync(string toolDir, string workDir)
    {
        List<string> lines = new();
        foreach (string candidate in ResolveAdbCandidates(toolDir))
        {
            ProcessResult result = await RunAsync(candidate, "devices -l", workDir, TimeSpan.FromSeconds(30));
            lines.Add(candidate);
            lines.Add(String.IsNullOrWhiteSpace(result.Stdout) ? result.Stderr.Trim() : result.Stdout.Trim());
        }

        return lines.Count == 0 ? "adb.exe not found." : String.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// For the line "R58M device usb:1-1", this returns "R58M". Lines whose state is "unauthorized"
    /// or "offline" are skipped, and with several ready devices the first one listed is used.
    /// </summary>
    private static string ParseReadyDeviceSerial(string devicesOutput)
    {
        foreach (string line in devicesOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null separator array splits on any whitespace.
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && String.Equals(parts[1], "device", StringComparison.OrdinalIgnoreCase))
            {
                return parts[0];
            }
        }

        return String.Empty;
    }

    private static void ExtractMagiskFiles(string apkPath, string abi, string abi32, string localStage)
    {
        using ZipArchive apk = ZipFile.OpenRead(apkPath);
        // Every entry except magisk32 is required. A missing one throws FileNotFoundException,
        // which is not caught in Main.
        Extract(apk, "assets/boot_patch.sh", Path.Combine(localStage, "boot_patch.sh"));
        Extract(apk, "assets/util_functions.sh", Path.Combine(localStage, "util_functions.sh"));
        Extract(apk, "assets/stub.apk", Path.Combine(localStage, "stub.apk"));
        Extract(apk, "lib/" + abi + "/libmagiskboot.so", Path.Combine(localStage, "magiskboot"));
        Extract(apk, "lib/" + abi + "/libmagiskinit.so", Path.Combine(localStage, "magiskinit"));
        Extract(apk, "lib/" + abi + "/libinit-ld.so", Path.Combine(localStage, "init-ld"));
        Extract(apk, "lib/" + abi + "/libmagisk.so", Path.Combine(localStage, "magisk"));
        // magisk32 is added only when a distinct 32-bit ABI exists and the APK carries a library
        // for it.
        if (!String.Equals(abi, abi32, StringComparison.OrdinalIgnoreCase) && apk.GetEntry("lib/" + abi32 + "/libmagisk.so") is not null)
        {
            Extract(apk, "lib/" + abi32 + "/libmagisk.so", Path.Combine(localStage, "magisk32"));
        }
    }

    private static void Extract(ZipArchive apk, string entryName, string outputPath)
    {
        ZipArchiveEntry? entry = apk.GetEntry(entryName);
        if (entry is null)
        {
            throw new FileNotFoundException("Magisk APK entry missing: " + entryName);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        entry.ExtractToFile(outputPath, overwrite: true);
    }

    /// <summary>
    /// For example, "arm64-v8a" maps to "armeabi-v7a". Any other ABI maps to itself, which means no
    /// magisk32 is extracted.
    /// </summary>
    private static string MapAbi32(string abi)
    {
        return abi switch
        {
            "arm64-v8a" => "armeabi-v7a",
            "x86_64" => "x86",
            _ => abi
        };
    }

    private static async Task PushAsync(AdbContext adb, string localPath, string remotePath, string workDir)
    {
        string remoteDir = GetRemoteDirectory(remotePath);
        if (!String.IsNullOrWhiteSpace(remoteDir))
        {
            ProcessResult prepare = await RunAdbAsync(adb, "shell mkdir -p " + QuoteShell(remoteDir) + " && test -d " + QuoteShell(remoteDir), workDir, TimeSpan.FromSeconds(30));
            if (prepare.ExitCode != 0)
            {
                throw new InvalidOperationException("ADB remote directory could not be prepared: " + FirstVisible(prepare.Stderr, prepare.Stdout));
            }
        }

        ProcessResult result = await RunAdbAsync(adb, "push \"" + localPath + "\" " + remotePath, workDir, TimeSpan.FromMinutes(3));
        if (result.ExitCode != 0)
        {
            string diagnostics = String.Empty;
            if (!String.IsNullOrWhiteSpace(remoteDir))
            {
                // The parent chain is listed to give permission context to the failure message.
                // 2>&1 routes device errors into stdout.
                ProcessResult dirListing = await RunAdbAsync(adb, "shell ls -ld /data /data/local /data/local/tmp " + QuoteShell(remoteDir) + " 2>&1", workDir, TimeSpan.FromSeconds(30));
                diagnostics = FirstVisible(dirListing.Stdout, dirListing.Stderr);
            }

            throw new InvalidOperationException("ADB push failed: " + FirstVisible(result.Stderr, result.Stdout, diagnostics));
        }
    }

    /// <summary>
    /// "/a/boot.img" gives "/a". "boot.img" and "/boot.img" give an empty string, and then no mkdir
    /// is done.
    /// </summary>
    private static string GetRemoteDirectory(string remotePath)
    {
        int slash = remotePath.LastIndexOf('/');
        if (slash <= 0)
        {
            return String.Empty;
        }

        return remotePath[..slash];
    }

    private static async Task MustRunAdbAsync(AdbContext adb, string arguments, string workDir)
    {
        ProcessResult result = await RunAdbAsync(adb, arguments, workDir);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(FirstVisible(result.Stderr, result.Stdout));
        }
    }

    private static Task<ProcessResult> RunAdbAsync(AdbContext adb, string arguments, string workDir, TimeSpan? timeout = null)
    {
        return RunAsync(adb.Path, "-s " + adb.Serial + " " + arguments, workDir, timeout);
    }

    private static async Task<ProcessResult> RunAsync(string exe, string arguments, string workDir, TimeSpan? timeout = null)
    {
        using Process process = new();
        process.StartInfo.FileName = exe;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.WorkingDirectory = workDir;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.Start();

        using CancellationTokenSource cts = new(timeout ?? TimeSpan.FromSeconds(60));
        // Both streams are read while the process runs, so a full pipe buffer cannot block the
        // child before it exits.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(cts.Token);
        // If the timeout elapses, this throws OperationCanceledException, which propagates to the
        // caller.
        await process.WaitForExitAsync(cts.Token);
        int exitCode = process.ExitCode;
        string stdout = await stdoutTask;
        string stderr = await stderrTask;
        return new ProcessResult(exitCode, stdout, stderr);
    }

    private static string QuoteShell(string value)
    {
        // The value is wrapped in single quotes, and each embedded quote becomes '\''. For
        // example, it's becomes 'it'\''s'.
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private static int Fail(string message, int code)
    {
        Console.Error.WriteLine(message);
        return code;
    }

    private static string FirstVisible(params string[] values)
    {
        // Returns the first non-blank value, trimmed, or an empty string if every value is blank.
        return values.FirstOrDefault(x => !String.IsNullOrWhiteSpace(x))?.Trim() ?? String.Empty;
    }

    private sealed record ProcessResult(int ExitCode, string Stdout, string Stderr);
    private sealed record AdbContext(string Path, string Serial);
}
