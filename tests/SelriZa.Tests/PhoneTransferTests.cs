using SelriZa.UI.Models.Transfer;
using SelriZa.UI.Services.Transfer;

namespace SelriZa.Tests;

/// <summary>The phone transfer center's pre-check and backup through the adb stand-in.</summary>
[Collection("adb")]
public sealed class PhoneTransferTests
{
    [Fact]
    public async Task PreCheckRefusesTheSamePhoneAsTarget_AndABackupCopiesTheSelectedFolders()
    {
        var phone = AdbStub.CopyPhone("normal");
        var photo = Path.Combine(phone, "fs", "sdcard", "DCIM", "Camera", "IMG_0001.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(photo)!);
        File.WriteAllBytes(photo, new byte[2048]);
        AdbStub.Use(phone);
        var selection = new TransferSelectionOptions { Photos = true };

        var sameTarget = await new AndroidToIphonePreflightService().RunAsync(false, true, true, "R58M12345AB", "R58M12345AB", selection, CancellationToken.None);
        Assert.False(sameTarget.CanContinue);
        Assert.Equal(1, sameTarget.PhotoCount);
        var preparation = new AndroidToIphonePreparationService();
        var folder = Directory.CreateTempSubdirectory("selriza-transfer-").FullName;
        Assert.False((await preparation.PrepareAsync(folder, sameTarget, null, CancellationToken.None)).Success);

        var checkedSource = new AndroidToIphonePreflightResult { SourceSerial = "R58M12345AB", AndroidModel = "Galaxy A52", Selection = selection };
        var backup = await preparation.PrepareAsync(folder, checkedSource, null, CancellationToken.None);
        Assert.True(backup.Success, backup.Message);
        Assert.Equal(2048, new FileInfo(Path.Combine(backup.BackupFolder, "sdcard", "DCIM", "Camera", "IMG_0001.jpg")).Length);
        var report = await preparation.SaveVerificationReportAsync(backup.BackupFolder, contactsVisible: true, mediaVisible: false, filesCopied: true, CancellationToken.None);
        Assert.Contains("Eksik kontrol var", File.ReadAllText(report));
        AdbStub.Use(null);
    }
}
