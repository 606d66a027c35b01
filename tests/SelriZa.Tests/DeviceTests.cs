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
    public void Arm64Phone_NamesItsSoc_DecodesTheImeiParcel_AndKeepsItsEmmc()
    {
        var phone = AdbStub.CopyPhone("normal");
        // An ARM64 kernel lists only per-core lines; the chip name then comes from the properties.
        File.WriteAllText(Path.Combine(phone, "fs", "proc", "cpuinfo"), "processor\t: 0\nprocessor\t: 1\n");
        // Without a dumpsys answer the IMEI is decoded from the service call's parcel dump.
        File.Delete(Path.Combine(phone, "commands", "dumpsys_iphonesubinfo"));
        File.WriteAllText(Path.Combine(phone, "commands", "service_call_iphonesubinfo_1"),
            "Result: Parcel(\n  0x00000000: 00000000 0000000f 00350033 00370036 '........3.5.6.7.'\n" +
            "  0x00000010: 00390038 00300031 00350034 00330036 '8.9.1.0.4.5.6.3.'\n" +
            "  0x00000020: 00310032 00000038                   '2.1.8...        ')\n");
        // An eMMC phone whose kernel has SCSI support prints only the header there.
        var props = Path.Combine(phone, "props");
        File.WriteAllText(props, File.ReadAllText(props).Replace("1d84000.ufshc", "7824900.sdhci"));
        Directory.CreateDirectory(Path.Combine(phone, "fs", "proc", "scsi"));
        File.WriteAllText(Path.Combine(phone, "fs", "proc", "scsi", "scsi"), "Attached devices:\n");
        Directory.CreateDirectory(Path.Combine(phone, "fs", "sys", "class", "block", "mmcblk0", "device"));
        File.WriteAllText(Path.Combine(phone, "fs", "sys", "class", "block", "mmcblk0", "device", "type"), "MMC\n");
        AdbStub.Use(phone);

        var info = new AdbReadInfoService().Read("R58M12345AB");

        Assert.Equal("SM7125", info.CpuModel);
        Assert.Equal(("356789104563218", "service call iphonesubinfo"), (info.Imei1, info.ImeiSource));
        Assert.Equal("eMMC", info.StorageType);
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
