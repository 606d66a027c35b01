/*
 * Lists the solution records returned for a license token in a grid, lets the user open one in
 * KnowledgeSolutionEditWindow, and reloads the list when that dialog returns true. Every load
 * first cancels any request still in flight through one shared CancellationTokenSource, and
 * closing the window cancels it too, so only the newest request can finish normally. Responses are
 * wrapped in MySolutionRow, which turns numeric codes into display text and keeps the original
 * response for editing. The refresh and edit buttons are disabled while a load runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views
{
    public partial class KnowledgeMySolutionsWindow : Window
    {
        private readonly KnowledgeApiClient _apiClient = new();
        /// <summary>
        /// Bound to the grid once in the constructor, so clearing and adding items updates the grid
        /// directly.
        /// </summary>
        private readonly ObservableCollection<MySolutionRow> _items = new();
        private readonly string _licenseToken;

        /// <summary>
        /// Replaced on every load; it is null until the first load starts.
        /// </summary>
        private CancellationTokenSource? _requestCancellationTokenSource;

        public KnowledgeMySolutionsWindow(string licenseToken)
        {
            _licenseToken = licenseToken;
            InitializeComponent();
            gridMySolutions.ItemsSource = _items;

            // The first load starts only once the window is shown.
            Loaded += async (_, _) => await LoadMySolutionsAsync();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops a pending load so its await finishes with cancellation after the window is
            // gone.
            _requestCancellationTokenSource?.Cancel();
            _requestCancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadMySolutionsAsync();
        }

        private async void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            await EditSelectedAsync();
        }

        private async void GridMySolutions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await EditSelectedAsync();
        }

        private void GridMySolutions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Edit is allowed only while a row is selected.
            btnEdit.IsEnabled = gridMySolutions.SelectedItem is MySolutionRow;
        }

        private async Task LoadMySolutionsAsync()
        {
            // Resetting first cancels the previous load before this one starts.
            var cancellationToken = ResetRequestCancellation();
            SetBusyState(isBusy: true);
            txtStatus.Text = "Kayıtlar yükleniyor...";

            try
            {
                var rows = await _apiClient.GetMySolutionsAsync(_licenseToken, cancellationToken);
                // The list is cleared only after the fetch succeeds, so after an error or
                // cancellation the previous rows stay visible.
                _items.Clear();

                foreach (var row in rows)
                {
                    _items.Add(MySolutionRow.From(row));
                }

                txtStatus.Text = _items.Count == 0
                    ? "Henüz oluşturduğunuz bir çözüm kaydı bulunmuyor."
                    : $"{_items.Count} kayıt listelendi.";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                txtStatus.Text = "İşlem iptal edildi.";
            }
            catch (KnowledgeApiException ex)
            {
                txtStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
                KnowledgeErrorHandler.Show(this, "Benim Kayıtlarım", ex);
            }
            finally
            {
                // Runs after success, cancellation and API errors alike.
                SetBusyState(isBusy: false);
            }
        }

        private async Task EditSelectedAsync()
        {
            if (gridMySolutions.SelectedItem is not MySolutionRow row)
            {
                return;
            }

            // The dialog receives the original response object, not the display row.
            var editWindow = new KnowledgeSolutionEditWindow(row.Solution, _licenseToken)
            {
                Owner = this
            };

            // A cancelled or closed dialog leaves the list unchanged.
            if (editWindow.ShowDialog() == true)
            {
                await LoadMySolutionsAsync();
            }
        }

        private CancellationToken ResetRequestCancellation()
        {
            // Cancelling before disposing ensures a request still holding the old token sees
            // cancellation.
            _requestCancellationTokenSource?.Cancel();
            _requestCancellationTokenSource?.Dispose();
            _requestCancellationTokenSource = new CancellationTokenSource();
            return _requestCancellationTokenSource.Token;
        }

        private void SetBusyState(bool isBusy)
        {
            btnRefresh.IsEnabled = !isBusy;
            btnEdit.IsEnabled = !isBusy && gridMySolutions.SelectedItem is MySolutionRow;
        }

        /// <summary>
        /// A read-only display row: codes become text once, when the row is built.
        /// </summary>
        private sealed class MySolutionRow
        {
            public static MySolutionRow From(KnowledgeSolutionResponse response)
            {
                return new MySolutionRow
                {
                    Solution = response,
                    Brand = response.Brand,
                    Model = response.Model,
                    IssueTitle = response.IssueTitle,
                    IssueCategory = response.IssueCategory,
                    ApprovalStatusText = FormatApprovalStatus(response.ApprovalStatus),
                    RiskLevelText = FormatRiskLevel(response.RiskLevel),
                    ResultStatusText = FormatResultStatus(response.ResultStatus),
                    CreatedAtText = response.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                };
            }

            /// <summary>
            /// Codes 0 to 4 have labels; any other integer gets the same fallback label as the
            /// other two formatters.
            /// </summary>
            private static string FormatApprovalStatus(int value)
            {
                return value switch
                {
                    0 => "İncelemede",
                    1 => "Onaylandı",
                    2 => "Reddedildi",
                    3 => "Eksik / Hatalı Bilgi",
                    4 => "Pasif",
                    _ => "Bilinmiyor"
                };
            }

            private static string FormatRiskLevel(int value)
            {
                return value switch
                {
                    0 => "Düşük",
                    1 => "Orta",
                    2 => "Yüksek",
                    3 => "Kritik",
                    _ => "Bilinmiyor"
                };
            }

            private static string FormatResultStatus(int value)
            {
                return value switch
                {
                    0 => "Çözüldü",
                    1 => "Kısmen Çözüldü",
                    2 => "Çözülmedi",
                    _ => "Bilinmiyor"
                };
            }

            /// <summary>
            /// Kept so editing can work on the complete record rather than the display fields.
            /// </summary>
            public KnowledgeSolutionResponse Solution { get; init; } = new();

            public string Brand { get; init; } = string.Empty;

            public string Model { get; init; } = string.Empty;

            public string IssueTitle { get; init; } = string.Empty;

            public string IssueCategory { get; init; } = string.Empty;

            public string ApprovalStatusText { get; init; } = string.Empty;

            public string RiskLevelText { get; init; } = string.Empty;

            public string ResultStatusText { get; init; } = string.Empty;

            public string CreatedAtText { get; init; } = string.Empty;
        }
    }
}
