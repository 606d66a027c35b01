namespace SelriZa.UI.Models.Samsung;

public enum SamsungRealFlashMode
{
    DryRun,
    ExecuteFlash,
    SmokeTest
}
