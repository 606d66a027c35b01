/*
 * Dialog that shows a summary line and a part line, falling back to fixed text when either is
 * blank. After it closes with a submit or cancel result, the caller reads the chosen feedback
 * result, corrected part and note.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelriZa.UI.Views;

public partial class ApplePanicFeedbackWindow : Window
{
    public ApplePanicFeedbackWindow(string summaryLine, string partLine)
    {
        InitializeComponent();
        txtSummaryLine.Text = string.IsNullOrWhiteSpace(summaryLine) ? "-" : summaryLine;
        txtPartLine.Text = string.IsNullOrWhiteSpace(partLine) ? "Dogrulanmis parca adayi bulunamadi." : partLine;
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem; with no selection, a selected item that is not a
    /// ComboBoxItem, or a null Tag, the result is "Unsure".
    /// </summary>
    public string FeedbackResult => (cmbFeedbackResult.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Unsure";

    public string CorrectPart => txtCorrectPart.Text.Trim();

    public string UserNote => txtUserNote.Text.Trim();

    private void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
