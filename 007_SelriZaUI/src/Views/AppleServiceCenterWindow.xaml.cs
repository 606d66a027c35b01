/*
 * Window hosting two views, hardware pre-analysis and panic analysis, and showing one at a time.
 * The constructor and both section buttons all go through SelectSection. SelectSection collapses
 * the inactive view and restyles both buttons so only the active one uses the highlight colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelriZa.UI.Views;

public partial class AppleServiceCenterWindow : Window
{
    public AppleServiceCenterWindow(
        AppleServiceCenterSection initialSection = AppleServiceCenterSection.HardwarePreAnalysis)
    {
        InitializeComponent();
        SelectSection(initialSection);
    }

    private void BtnHardwareSection_Click(object sender, RoutedEventArgs e)
    {
        SelectSection(AppleServiceCenterSection.HardwarePreAnalysis);
    }

    private void BtnPanicSection_Click(object sender, RoutedEventArgs e)
    {
        SelectSection(AppleServiceCenterSection.PanicAnalysis);
    }

    /// <summary>
    /// A section value other than the two handled here leaves both views collapsed and both buttons
    /// in the inactive style.
    /// </summary>
    private void SelectSection(AppleServiceCenterSection section)
    {
        var showHardware = section == AppleServiceCenterSection.HardwarePreAnalysis;
        var showPanic = section == AppleServiceCenterSection.PanicAnalysis;

        hardwareView.Visibility = showHardware ? Visibility.Visible : Visibility.Collapsed;
        panicView.Visibility = showPanic ? Visibility.Visible : Visibility.Collapsed;

        ApplyButtonState(btnHardwareSection, showHardware);
        ApplyButtonState(btnPanicSection, showPanic);
    }

    private static void ApplyButtonState(Button button, bool isActive)
    {
        // New brushes are created on every call: one fill and border pair for active, another for
        // inactive, and white text in both states.
        button.Background = isActive
            ? new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB))
            : new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B));
        button.BorderBrush = isActive
            ? new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA))
            : new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
        button.Foreground = Brushes.White;
    }
}
