/*
 * Shows scanned device apps in three tabs (all, needs review, high risk) and uninstalls the ones
 * the user selects. The constructor takes the scan items and binds them to the tabs. The selection
 * buttons change flags on those shared items. The delete handler uninstalls each selected package
 * in turn through the scan service, updates each row's status as it goes, then writes the combined
 * report to the log callback and rebinds the tabs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelriZa.Core.Models;
using SelriZa.Security.Services;
using SelriZa.UI.ViewModels;

namespace SelriZa.UI.Views
{
    public partial class RiskliUygulamalarWindow : Window
    {
        private readonly DeviceInfo _device;
        /// <summary>
        /// The same item objects appear in all three grids, so a selection or status change made in
        /// one tab shows in the others after a refresh.
        /// </summary>
        private readonly List<ScanResultItem> _items;
        private readonly Action<string>? _logAction;
        private readonly VirusScanService _scanService = new();

        public RiskliUygulamalarWindow(List<ScanResultItem> items, DeviceInfo device, Action<string>? logAction = null)
        {
            InitializeComponent();
            // A null list becomes an empty one, so the window opens with the "no user apps"
            // summary instead of failing.
            _items = items ?? new List<ScanResultItem>();
            _device = device;
            _logAction = logAction;
            BindLayeredLists();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items)
            {
                item.IsSelected = true;
            }

            // Only item flags change here, so the grids just re-read their existing rows; no
            // rebinding is needed.
            RefreshGrids();
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items)
            {
                item.IsSelected = false;
            }

            RefreshGrids();
        }

        private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _items.Where(x => x.IsSelected).ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show("Secili uygulama yok.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"{selected.Count} uygulama icin kaldirma islemi baslatilacak. Emin misiniz?",
                "Onay",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            SetBusy(true);

            // Every selected row first shows the waiting status, including rows that will later
            // fail for having no package.
            foreach (var item in selected)
            {
                item.OperationStatus = "Bekliyor";
            }

            var combinedReport = new CleanupReport
            {
                Title = "Kaldirma raporu"
            };

            try
            {
                for (var i = 0; i < selected.Count; i++)
                {
                    var item = selected[i];

                    // Items without a package name never reach the service; they are marked failed
                    // on the spot and give no report action.
                    if (string.IsNullOrWhiteSpace(item.Package))
                    {
                        item.OperationStatus = "Basarisiz: paket yok";
                        continue;
                    }

                    item.OperationStatus = $"Kaldiriliyor... ({i + 1}/{selected.Count})";
                    txtSummary.Text = $"{i + 1}/{selected.Count} kaldiriliyor: {item.AppName}";
                    RefreshGrids();

                    // Each package is uninstalled in its own call on a worker thread, which keeps
                    // the window responsive. The await returns here, so the grid and summary
                    // updates that follow run where the controls can be touched.
                    var report = await Task.Run(() =>
                        _scanService.UninstallPackages(_device, new[] { item.Package! }));

                    foreach (var action in report.Actions)
                    {
                        combinedReport.Actions.Add(action);
                    }

                    var actionResult = FindActionResult(report, item.Package!);
                    if (actionResult?.Success == true)
                    {
                        // Items that were removed are unselected, so running delete again only
                        // retries the ones that failed.
                        item.IsSelected = false;
                        item.OperationStatus = "Kaldirildi";
                    }
                    else
                    {
                        item.OperationStatus = "Basarisiz: " + ShortenStatus(actionResult?.Detail ?? "Kaldirilamadi");
                    }

                    RefreshGrids();
                }
            }
            finally
            {
                // Controls are unlocked even if an uninstall call throws partway through the loop.
                SetBusy(false);
            }

            foreach (var line in combinedReport.ToLogLines())
            {
                _logAction?.Invoke(line);
            }

            // The tab lists and counts are rebuilt from the same items, and the summary text set
            // during the loop is replaced.
            BindLayeredLists();
            RefreshGrids();

            MessageBox.Show(combinedReport.ToDisplayText(), "Kaldirma Raporu");
        }

        private void SetBusy(bool isBusy)
        {
            gridAll.IsReadOnly = isBusy;
            gridReview.IsReadOnly = isBusy;
            gridHighRisk.IsReadOnly = isBusy;
            btnSelectAll.IsEnabled = !isBusy;
            btnClearSelection.IsEnabled = !isBusy;
            btnDeleteSelected.IsEnabled = !isBusy;
            // When the window stops being busy, the summary keeps whatever text it last had.
            txtSummary.Text = isBusy ? "Secili uygulamalar kaldiriliyor..." : txtSummary.Text;
        }

        private static CleanupActionResult? FindActionResult(CleanupReport report, string packageName)
        {
            // Looks for the action whose target matches the package, ignoring case. If none
            // matches it falls back to the report's first action, and with no actions it returns
            // null, which the caller shows as a failure.
            return report.Actions.FirstOrDefault(x =>
                string.Equals(x.Target, packageName, StringComparison.OrdinalIgnoreCase))
                ?? report.Actions.FirstOrDefault();
        }

        private static string ShortenStatus(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "detay yok";
            }

            text = text.Replace(Environment.NewLine, " ").Trim();
            // Keeps statuses to at most 72 characters: a 100-character detail becomes its first 69
            // characters plus "...", while a 72-character one is kept whole.
            return text.Length <= 72 ? text : text[..69] + "...";
        }

        private void BindLayeredLists()
        {
            // Rows are sorted by app name and then by package, ignoring case, and the review and
            // high-risk lists keep that order.
            var all = _items
                .OrderBy(x => x.AppName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Package, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var review = all
                .Where(IsReviewCandidate)
                .ToList();

            var highRisk = all
                .Where(IsHighRiskCandidate)
                .ToList();

            gridAll.ItemsSource = all;
            gridReview.ItemsSource = review;
            gridHighRisk.ItemsSource = highRisk;

            tabAll.Header = $"Tum User App'ler ({all.Count})";
            tabReview.Header = $"Incelenmesi Gerekenler ({review.Count})";
            tabHighRisk.Header = $"Yuksek Risk ({highRisk.Count})";

            txtSummary.Text = all.Count == 0
                ? "Cihazda listelenecek user app bulunamadi. Sistem uygulamalari tarama sonucuna eklenmez."
                : $"Toplam user app: {all.Count} | Incelenecek: {review.Count} | Guclu aday: {highRisk.Count} | Sistem paketleri haric";
        }

        private void RefreshGrids()
        {
            gridAll.Items.Refresh();
            gridReview.Items.Refresh();
            gridHighRisk.Items.Refresh();
        }

        private bool IsReviewCandidate(ScanResultItem? item)
        {
            if (item == null)
            {
                return false;
            }

            // High-risk items are left out here, so no app appears in both the review and
            // high-risk tabs.
            if (IsHighRiskCandidate(item))
            {
                return false;
            }

            // An app needs review if its risk class is LowConcern or its confidence is Medium or
            // High, with case ignored in each check.
            return string.Equals(item.RiskClass, "LowConcern", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Confidence, "Medium", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Confidence, "High", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsHighRiskCandidate(ScanResultItem? item)
        {
            if (item == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(item.RiskClass))
            {
                return false;
            }

            // Only these six risk classes count as high risk, matched without regard to case; any
            // other class, or a blank one, does not.
            return string.Equals(item.RiskClass, "Adware", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.RiskClass, "FakeUtility", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.RiskClass, "NotificationAbuse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.RiskClass, "OverlayAbuse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.RiskClass, "AccessibilityAbuse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.RiskClass, "SuspiciousSideload", StringComparison.OrdinalIgnoreCase);
        }
    }
}
