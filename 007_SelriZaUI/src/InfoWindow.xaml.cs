/*
 * Code-behind for a window whose close button simply closes it.
 */
using System.Windows;

namespace SelriZa.UI;

public partial class InfoWindow : Window
{
    public InfoWindow()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
