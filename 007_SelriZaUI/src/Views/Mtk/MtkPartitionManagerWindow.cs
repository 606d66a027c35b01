using System.Windows;
using System.Windows.Controls;

namespace SelriZa.UI.Views.Mtk;

/// <summary>
/// The MTK partition manager module. It is switched off in this build (MainWindow's
/// IsMtkPartitionManagerAvailable), so its window only says so.
/// </summary>
public class MtkPartitionManagerWindow : Window
{
    public MtkPartitionManagerWindow()
    {
        Title = "MTK Partition Manager";
        Content = new TextBlock { Text = "MTK Partition Manager bu surumde kapali.", Margin = new Thickness(16) };
    }
}
