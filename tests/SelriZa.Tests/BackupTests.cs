using SelriZa.Backup.Services;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Tests;

[Collection("adb")]
public sealed class BackupTests
{
    [Fact]
    public void Backup_StopsOnCancel_AndCountsEveryFileItCouldNotCopy()
    {
        var target = Path.Combine(Directory.CreateTempSubdirectory("selriza-backup-").FullName, "Servis_Telefon");
        Assert.Equal(Path.Combine(Path.GetDirectoryName(target)!, "Galaxy_A52"),
            new BackupPathService().CreateDeviceBackupFolder(Path.GetDirectoryName(target)!, new DeviceInfo { DeviceName = "Galaxy A52" }));
        var files = new List<FileItemInfo>
        {
            new() { DeviceId = "usb#vid_04e8", FileName = "IMG_0001.jpg", RelativePath = "DCIM\\Camera\\IMG_0001.jpg", FullPath = "\\DCIM\\Camera\\IMG_0001.jpg", FileSize = 10, Extension = ".jpg" },
            new() { DeviceId = "usb#vid_04e8", FileName = "VID_0002.mp4", RelativePath = "DCIM\\Camera\\VID_0002.mp4", FullPath = "\\DCIM\\Camera\\VID_0002.mp4", FileSize = 20, Extension = ".mp4" },
        };
        var backup = new BackupService();

        Assert.True(backup.CopyFiles(new List<FileItemInfo>(), target).Success);
        var cancelled = backup.CopyFiles(files, target, new CancellationToken(true));
        Assert.True(cancelled.Cancelled);
        Assert.False(cancelled.Success);

        // The phone is not on this machine's MTP bus, so each file is counted as failed, none lost.
        var unreachable = backup.CopyFiles(files, target);
        Assert.False(unreachable.Success);
        Assert.Equal(2, unreachable.TotalFiles);
        Assert.Equal(unreachable.TotalFiles, unreachable.CopiedFiles + unreachable.FailedFiles + unreachable.SkippedFiles);
    }

    [Fact]
    public void Restore_ReportsProgress_SkipsNonMedia_AndStopsOnCancel()
    {
        AdbStub.Use(AdbStub.PhoneData("normal"));
        var folder = Directory.CreateTempSubdirectory("selriza-restore-").FullName;
        File.WriteAllText(Path.Combine(folder, "contacts.json"), "[{\"name\":\"Ayşe\",\"phone\":\"0532\"}]");
        File.WriteAllText(Path.Combine(folder, "Thumbs.db"), "x");
        var device = new DeviceInfo { DeviceId = "R58M12345AB", AdbDeviceId = "R58M12345AB", Platform = DevicePlatform.Android, ConnectionType = DeviceConnectionType.Adb };
        var log = new List<string>();
        var progress = new List<RestoreProgressInfo>();
        var restore = new RestoreService(log.Add);

        var result = restore.RestoreFiles(device, folder, progress.Add, CancellationToken.None);

        Assert.True(result.IsCompleted);
        Assert.Equal(2, result.SkippedCount);
        Assert.Equal(100, progress.Last().Percent);
        Assert.Contains(log, line => line.Contains("helper", StringComparison.OrdinalIgnoreCase) || line.Contains("Rehber", StringComparison.OrdinalIgnoreCase));
        Assert.True(restore.RestoreFiles(device, folder, null, new CancellationToken(true)).Cancelled);
        Assert.Throws<Exception>(() => restore.RestoreBackup(device, Path.Combine(folder, "missing")));
    }

    [Fact]
    public void Restore_ToIphone_ReportsTheHandOffToAppleDevices()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-restore-apple-").FullName;
        var log = new List<string>();
        var device = new DeviceInfo { DeviceName = "iPhone 12", Platform = DevicePlatform.Apple };

        var result = new RestoreService(log.Add).RestoreFiles(device, folder, null, CancellationToken.None);

        Assert.Contains("Apple Devices", result.Message);
        Assert.DoesNotContain("tamamlandi", result.Message);
        Assert.Contains(result.Message, log);
    }
}
