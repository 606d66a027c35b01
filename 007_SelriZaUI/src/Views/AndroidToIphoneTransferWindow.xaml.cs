/*
 * WPF window code-behind whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace SelriZa.UI.Views
{
    public partial class AndroidToIphoneTransferWindow : Window
    {
        public AndroidToIphoneTransferWindow()
        {
            InitializeComponent();
        }
    }
}
