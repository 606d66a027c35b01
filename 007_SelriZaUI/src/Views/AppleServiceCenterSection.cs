namespace SelriZa.UI.Views;

/// <summary>The part of the Apple service center that is shown.</summary>
public enum AppleServiceCenterSection
{
    HardwarePreAnalysis,
    PanicAnalysis
}
