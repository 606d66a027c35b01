using SelriZa.UI.Models.Xiaomi;
using SelriZa.UI.Services.Xiaomi;

namespace SelriZa.Tests;

/// <summary>Xiaomi fastboot flashing through the stubs/fastboot stand-in, linked where the program looks for it.</summary>
public sealed class XiaomiFastbootTests
{
    private static string MakePhone(params string[] failingPartitions)
    {
        var phone = Directory.CreateTempSubdirectory("selriza-fastboot-").FullName;
        File.WriteAllText(Path.Combine(phone, "serial"), "f00dcafe\n");
        File.WriteAllText(Path.Combine(phone, "vars"), "product: lavender\nunlocked: yes\ncurrent-slot: \nslot-count: \nanti: 1\n");
        File.WriteAllLines(Path.Combine(phone, "fail"), failingPartitions);
        return phone;
    }

    private static string MakeFirmware(bool withSystem)
    {
        // Fastboot ROM folders carry the device codename in their name, as the analyzer expects.
        // Images are named bare, which the analyzer finds in images/ on any system.
        var folder = Path.Combine(Directory.CreateTempSubdirectory("selriza-miui-").FullName, "lavender_global_images_V12.5.5.0");
        Directory.CreateDirectory(Path.Combine(folder, "images"));
        foreach (var image in withSystem ? new[] { "boot", "system", "vendor" } : new[] { "boot", "vendor" })
            File.WriteAllText(Path.Combine(folder, "images", image + ".img"), image + " image");
        File.WriteAllText(Path.Combine(folder, "flash_all.bat"), string.Join("\r\n",
            "fastboot %* getvar product 2>&1 | findstr /r /c:\"^product: *lavender\" || echo Missmatching image and device",
            "fastboot %* getvar product 2>&1 | findstr /r /c:\"^product: *lavender\" || exit /B 1",
            "fastboot %* flash boot boot.img || @echo \"Flash boot error\" && exit /B 1",
            "fastboot %* flash system system.img || @echo \"Flash system error\" && exit /B 1",
            "fastboot %* flash vendor vendor.img || @echo \"Flash vendor error\" && exit /B 1",
            "fastboot %* reboot"));
        return folder;
    }

    private static async Task<(XiaomiFastbootDeviceInfo Device, string Fastboot)> Attach(string phone)
    {
        var fastboot = Path.Combine(AppContext.BaseDirectory, "Tools", "Fastboot", "fastboot.exe");
        if (!File.Exists(fastboot))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fastboot)!);
            File.CreateSymbolicLink(fastboot, Path.Combine(AdbStub.RepoRoot, "stubs", "fastboot"));
        }

        Environment.SetEnvironmentVariable("FASTBOOT_STUB_PHONE", phone);
        return (await new XiaomiFastbootDeviceService().ScanAsync(CancellationToken.None), fastboot);
    }

    [Fact]
    public async Task FirmwareFolder_IsPlannedAndFlashed_AndAFailingPartitionStopsTheRun()
    {
        var phone = MakePhone();
        var (device, fastboot) = await Attach(phone);
        Assert.True(device.DeviceFound, device.Message);
        Assert.Equal("lavender", device.Product);

        var missing = new XiaomiFastbootAnalyzerService().Analyze(MakeFirmware(withSystem: false), device);
        Assert.Equal(1, missing.MissingImageCount);
        Assert.DoesNotContain(missing.DryRunPlan, item => item.Partition == "system" && item.WillRun);

        var firmware = MakeFirmware(withSystem: true);
        var analysis = new XiaomiFastbootAnalyzerService().Analyze(firmware, device);
        Assert.False(analysis.IsBlocked, analysis.BlockReason);
        Assert.Contains(analysis.DryRunPlan, item => item.Partition == "system" && item.WillRun);

        var runner = new XiaomiFastbootFlashRunner();
        var request = new XiaomiFastbootExecutionRequest { Analysis = analysis, DeviceInfo = device, FastbootPath = fastboot, FirmwareFolder = firmware, FlashAllBatPath = analysis.FlashAllBatPath };
        var flashed = await runner.ExecuteAsync(request, CancellationToken.None);
        Assert.True(flashed.Success, flashed.FailureMessage);
        Assert.Equal("system image", File.ReadAllText(Path.Combine(phone, "flashed", "system")));

        File.WriteAllText(Path.Combine(phone, "fail"), "system\n");
        var failed = await runner.ExecuteAsync(request, CancellationToken.None);
        Assert.False(failed.Success);
        Assert.NotEqual(XiaomiFastbootFailureCode.None, failed.FailureCode);
        Assert.False(string.IsNullOrWhiteSpace(new XiaomiFastbootRecoveryGuideService().BuildGuide(failed.FailureCode)));
    }

    [Fact]
    public async Task UfsCheck_ReadsTheStorageTypeFromGetvarAll()
    {
        var phone = MakePhone();
        File.AppendAllText(Path.Combine(phone, "vars"), "storage-type: ufs\n");
        await Attach(phone);

        var check = await new SelriZa.UI.Services.FastbootUfsChipCheckService().CheckAsync(CancellationToken.None);

        Assert.True(check.DeviceFound, check.Message);
        Assert.Equal("UFS", check.StorageType);
    }
}
