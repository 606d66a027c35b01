/*
 * Dialog that shows a fault summary and a possible area, then lets the user rate the analysis and
 * enter a correction; the caller reads FeedbackResult and the trimmed text properties once the
 * dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelriZa.UI.Views
{
    public partial class AndroidFaultFeedbackWindow : Window
    {
        public AndroidFaultFeedbackWindow(string summaryLine, string possibleArea)
        {
            InitializeComponent();
            txtSummaryLine.Text = string.IsNullOrWhiteSpace(summaryLine) ? "-" : summaryLine;
            txtPossibleArea.Text = string.IsNullOrWhiteSpace(possibleArea) ? "Analiz alani olusmadi." : possibleArea;
        }

        public string FeedbackResult
        {
            get
            {
                // Reads the Tag of the selected ComboBoxItem and falls back to "Unsure" when
                // nothing is selected, the selection is not a ComboBoxItem, or the Tag is null.
                return (cmbFeedbackResult.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Unsure";
            }
        }

        public string CorrectFaultArea => txtCorrectFaultArea.Text.Trim();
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
}
