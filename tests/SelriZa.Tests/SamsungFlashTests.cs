using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services.Samsung;

namespace SelriZa.Tests;

/// <summary>The Samsung flash window's services on firmware files the test makes, and the 009 engine as the window starts it.</summary>
public sealed class SamsungFlashTests
{
    /// <summary>A Samsung-style .tar.md5: a tar with the given entries, then the MD5 of those bytes and the tar's name.</summary>
    private static string MakeTarMd5(string folder, string name, params string[] entries)
    {
        using var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            foreach (var entry in entries)
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, entry) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes("image " + entry)) });
        }

        var bytes = tar.ToArray();
        var path = Path.Combine(folder, name + ".tar.md5");
        File.WriteAllBytes(path, [.. bytes, .. Encoding.ASCII.GetBytes($"{Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant()}  {name}.tar\n")]);
        return path;
    }

    [Fact]
    public async Task FirmwareFolder_IsValidatedPlannedAndDryRun_AndADamagedArchiveIsCaught()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-samsung-").FullName;
        MakeTarMd5(folder, "BL_A525FXXU4CVJB_CL1", "sboot.bin.lz4");
        var ap = MakeTarMd5(folder, "AP_A525FXXU4CVJB_CL1", "boot.img.lz4", "super.img.lz4");
        MakeTarMd5(folder, "CP_A525FXXU4CVJB_CP1", "modem.bin.lz4");
        MakeTarMd5(folder, "HOME_CSC_OXM_A525FOXM4CVJB_CL1", "cache.img.lz4");

        var validation = new SamsungFirmwareAnalyzerService().AnalyzeFolder(folder);
        Assert.Empty(validation.BlockingErrors);
        Assert.Equal(4, validation.Package.Files.Count);

        var archive = await new SamsungFirmwareArchiveAnalyzerService().AnalyzeAsync(validation.Package.Files[SamsungFirmwareSlot.AP], CancellationToken.None);
        Assert.True(archive.Md5.WasChecked && archive.Md5.IsValid, archive.Md5.Message);
        Assert.Equal(["boot.img.lz4", "super.img.lz4"], archive.Entries.Select(x => x.Name));

        var plan = new SamsungFlashPlanService().BuildPlan(validation.Package, new SamsungAdvancedFlashOptions { AutoReboot = true });
        var commands = new SamsungFlashCommandPlanBuilder().Build(plan);
        Assert.NotEmpty(commands);
        var dryRun = await new DryRunSamsungFlashEngineAdapter().ExecuteAsync(
            new SamsungFlashExecutionRequest { FlashPlan = plan, Commands = commands, EngineType = SamsungFlashEngineType.DryRun }, CancellationToken.None);
        Assert.True(dryRun.Success, dryRun.Message);
        Assert.True(dryRun.IsDryRun);

        // One flipped byte inside the AP archive no longer matches its MD5 tail.
        var bytes = File.ReadAllBytes(ap);
        bytes[600] ^= 0xFF;
        File.WriteAllBytes(ap, bytes);
        var damaged = await new SamsungFirmwareArchiveAnalyzerService().AnalyzeAsync(validation.Package.Files[SamsungFirmwareSlot.AP], CancellationToken.None);
        Assert.False(damaged.Md5.IsValid);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ExternalAdapter_RunsTheEngine_AndItsFlashStaysLocked()
    {
        var engine = new SamsungExternalEngineOptions
        {
            ExecutablePath = Path.Combine(AppContext.BaseDirectory, "SelriZa.SamsungFlashEngine"),
            CaptureStdout = true,
            CaptureStderr = true,
            TimeoutSeconds = 30
        };
        var adapter = new ExternalSamsungFlashEngineAdapter();
        async Task<SamsungFlashExecutionResult> Smoke(string command)
        {
            engine.Profile = new SamsungExternalEngineProfile { SmokeTestArgument = command };
            return await adapter.ExecuteAsync(new SamsungFlashExecutionRequest { RealFlashMode = SamsungRealFlashMode.SmokeTest, ExternalEngineOptions = engine, EngineType = SamsungFlashEngineType.ExternalEngine }, CancellationToken.None);
        }

        var capabilities = await Smoke("capabilities");
        Assert.Contains("disabled-public", capabilities.StdoutRaw);
        var selfTest = await Smoke("self-test");
        Assert.True(selfTest.Success, selfTest.StdoutRaw + selfTest.StderrRaw);
        Assert.Contains("SELF_TEST_OK", selfTest.StdoutRaw);
        var validate = await Smoke("validate");
        Assert.False(validate.Success);

        var flash = await adapter.ExecuteAsync(new SamsungFlashExecutionRequest { RealFlashMode = SamsungRealFlashMode.ExecuteFlash, ExternalEngineOptions = engine, EngineType = SamsungFlashEngineType.ExternalEngine }, CancellationToken.None);
        Assert.False(flash.Success);
        Assert.Equal("WRITE_DISABLED", flash.LastEngineCode);
        Assert.Empty(flash.StdoutRaw);

        // An engine that writes nothing and keeps running times out instead of holding the caller.
        engine.ExecutablePath = Path.Combine(Directory.CreateTempSubdirectory("selriza-engine-").FullName, "silent-engine");
        File.WriteAllText(engine.ExecutablePath, "#!/bin/sh\nexec sleep 20\n");
        File.SetUnixFileMode(engine.ExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        engine.TimeoutSeconds = 1;
        var silent = await Smoke("--version");
        Assert.True(engine.LastSmokeTestTimedOut);
        Assert.Equal(SamsungFlashAbortReason.ProcessTimeout, silent.AbortReason);
        Directory.Delete(Path.GetDirectoryName(engine.ExecutablePath)!, true);
    }

    [Fact]
    public async Task EngineValidate_ReachesThePreflight_AndABadMd5LeavesTheChecklistOpen()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-samsung-").FullName;
        var ap = MakeTarMd5(folder, "AP_A525FXXU4CVJB_CL1", "boot.img.lz4");
        var csc = MakeTarMd5(folder, "HOME_CSC_OXM_A525FOXM4CVJB_CL1", "cache.img.lz4");
        var package = new SamsungFirmwareAnalyzerService().AnalyzeFolder(folder).Package;
        var plan = new SamsungFlashPlanService().BuildPlan(package, new SamsungAdvancedFlashOptions());
        var device = new SamsungDetectedDevice { IsLikelyDownloadMode = true };
        var checklists = new SamsungFlashSafetyChecklistService();
        async Task<SamsungExternalPreflightResult> Preflight(bool engineValidateOk)
        {
            plan.ArchiveAnalyses.Clear();
            foreach (var file in package.Files.Values)
                plan.ArchiveAnalyses.Add(await new SamsungFirmwareArchiveAnalyzerService().AnalyzeAsync(file, CancellationToken.None));
            var snapshot = checklists.BuildSnapshot(device, plan, checklists.BuildChecklist(device, plan, true), "SM-A525F");
            var options = new SamsungExternalEngineOptions { ExecutablePath = Path.Combine(AppContext.BaseDirectory, "SelriZa.SamsungFlashEngine"), EngineValidateOk = engineValidateOk };
            return new SamsungExternalPreflightService().Validate(options, plan, [], snapshot);
        }

        // The window's validate: the engine's own command on the selected files, as plan-write takes them.
        var validate = EngineProcess.Run("SelriZa.SamsungFlashEngine", "validate", "--json", "--bl", "", "--ap", ap, "--cp", "", "--csc", csc,
            "--mode", "home-csc", "--no-pit", "--no-repartition", "--no-nand-erase", "--no-reboot");
        Assert.Contains("\"code\":\"VALIDATION_OK\"", validate.Output);
        Assert.True((await Preflight(engineValidateOk: validate.ExitCode == 0)).CrossCheckResult!.IsConsistent);
        Assert.False((await Preflight(engineValidateOk: false)).CrossCheckResult!.IsConsistent);

        var bytes = File.ReadAllBytes(ap);
        bytes[600] ^= 0xFF;
        File.WriteAllBytes(ap, bytes);
        var damaged = await Preflight(engineValidateOk: true);
        Assert.False(damaged.CrossCheckResult!.IsConsistent);
        Assert.Contains("Safety checklist eksik.", damaged.BlockedReasons);
        Directory.Delete(folder, true);
    }
}
