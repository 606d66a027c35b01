using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Services;
using SelriZa.UI.Services;

namespace SelriZa.Tests;

[Collection("adb")]
public sealed class DeviceTests
{
    [Fact]
    public void NormalPhone_IsListedRead_AndReportedToBackupFolder()
    {
        AdbStub.Use(AdbStub.PhoneData("normal"));

        var device = Assert.Single(new AdbDeviceService().GetAdbDevices());
        Assert.Equal("R58M12345AB", device.AdbDeviceId);
        Assert.Equal("SM-A525F", device.Model);
        Assert.True(device.HasAdbAccess);

        var info = new AdbReadInfoService().Read(device.AdbDeviceId);
        Assert.Equal("samsung", info.Brand);
        Assert.Equal("13", info.AndroidVersion);
        Assert.Equal("Galaxy A52", info.DeviceName);
        Assert.Contains("87", info.BatteryLevel);
        Assert.Equal("356789104563218", info.Imei1);
        Assert.Equal("Denied", info.RootAccess);

        var backup = Path.Combine(Path.GetTempPath(), "selriza-backup-" + Guid.NewGuid().ToString("N"));
        var reportPath = new SelriZa.UI.Services.DeviceReportService().GenerateReport(device, info, backup);
        Assert.Equal(Path.Combine(backup, "Reports"), Path.GetDirectoryName(reportPath));
        var report = File.ReadAllText(reportPath);
        Assert.Contains("SM-A525F", report);
        Assert.Contains("356789104563218", report);
    }

    [Fact]
    public void PhoneWithMissingProperties_ReadsDashes_AndStillReports()
    {
        AdbStub.Use(AdbStub.PhoneData("sparse"));

        var info = new AdbReadInfoService().Read();
        Assert.Equal("Moto E", info.Model);
        Assert.Equal("-", info.Brand);
        Assert.Equal("-", info.Imei1);
        Assert.Contains("Moto E", info.DeviceName);

        var device = new DeviceInfo { DeviceName = "Moto E", ConnectionType = DeviceConnectionType.Adb };
        var log = DeviceReportFormatter.BuildDeviceReportLogText(device, info, new StorageIdentityResult(), "report.txt");
        Assert.Contains("Moto E", log);
        // The storage health line shows the chip's wear report when it gave one.
        var worn = DeviceReportFormatter.BuildDeviceReportLogText(device, info, new StorageIdentityResult { LifeTimeA = "0x0B", PreEolInfo = "03" }, "report.txt");
        Assert.Contains("Life A 0x0B / B - · Pre-EOL 03", worn);
    }

    [Fact]
    public void NoDevice_ListsNothing_AndReadsNothing()
    {
        AdbStub.Use(null);

        Assert.Empty(new AdbDeviceService().GetAdbDevices());
        Assert.Equal("-", new AdbReadInfoService().Read("R58M12345AB").Model);
        var storage = new StorageIdentityService().ReadAsync().GetAwaiter().GetResult();
        Assert.Contains("ADB üzerinden görünmüyor", storage.Error);
    }

    [Fact]
    public async Task StorageIdentity_ReadsRawCid_AndRatesRisk()
    {
        AdbStub.Use(AdbStub.PhoneData("normal"));

        var result = await new StorageIdentityService().ReadAsync("R58M12345AB");

        Assert.Equal("R58M12345AB", result.DeviceId);
        Assert.Equal(UInt128.Parse("150100514532424D4201A2B3C4D5E6F7", System.Globalization.NumberStyles.HexNumber), result.CidRaw);
        Assert.True(result.MmcTextEvidenceCaptured);
        Assert.Equal("NotFound", result.RawOutputs["RESERVED_A1"].Split('\n').Last());
        Assert.Equal(StorageIdentityRiskLevel.Low, result.RiskLevel);
    }

    [Fact]
    public async Task StorageIdentity_ReadsAnEmmcThroughSysfs_WithItsWearFigures()
    {
        var phone = AdbStub.CopyPhone("normal");
        var chip = Path.Combine(phone, "fs", "sys", "block", "mmcblk0", "device");
        Directory.CreateDirectory(chip);
        foreach (var (name, value) in new[] { ("type", "MMC"), ("name", "TESTCHIP"), ("oemid", "0x0100"), ("manfid", "0x000015"), ("life_time", "0x02 0x01"), ("pre_eol_info", "0x01") })
            File.WriteAllText(Path.Combine(chip, name), value + "\n");
        AdbStub.Use(phone);

        var result = await new StorageIdentityService().ReadAsync("R58M12345AB");

        Assert.Equal(StorageIdentityType.Emmc, result.StorageType);
        Assert.Equal(("0x0100", "TESTCHIP"), (result.Vendor, result.ProductName));
        Assert.Equal(("0x02", "0x01"), (result.LifeTimeA, result.LifeTimeB));
        Assert.Contains("0x02", result.HealthStatus);
    }

    [Fact]
    public void StorageRisk_RanksReadOnlyThenWearThenMissingIdentity()
    {
        var analyzer = new StorageIdentityRiskAnalyzer();
        StorageIdentityRiskLevel Rate(StorageIdentityResult result)
        {
            analyzer.ApplyRisk(result);
            return result.RiskLevel;
        }

        Assert.Equal(StorageIdentityRiskLevel.Critical, Rate(new StorageIdentityResult { IsReadOnly = true, Vendor = "Samsung", Model = "KLUDG4UHDB" }));
        Assert.Equal(StorageIdentityRiskLevel.Critical, Rate(new StorageIdentityResult { LifeTimeA = "0x0B", LifeTimeB = "0x01" }));
        Assert.Equal(StorageIdentityRiskLevel.Medium, Rate(new StorageIdentityResult { LifeTimeA = "0x07", Vendor = "Samsung", Model = "KLUDG4UHDB" }));
        Assert.Equal(StorageIdentityRiskLevel.Medium, Rate(new StorageIdentityResult { Serial = "0x1234" }));
        Assert.Equal(StorageIdentityRiskLevel.None, Rate(new StorageIdentityResult { Vendor = "Samsung", Model = "KLUDG4UHDB", LifeTimeA = "0x01" }));
    }
}
