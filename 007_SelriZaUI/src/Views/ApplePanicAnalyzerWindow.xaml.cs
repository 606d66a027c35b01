/*
 * Code-behind that only loads the window's layout defined in markup.
 */
using System.Windows;

namespace SelriZa.UI.Views;

public partial class ApplePanicAnalyzerWindow : Window
{
    public ApplePanicAnalyzerWindow()
    {
        InitializeComponent();
    }
}
