/*
 * A WPF window that lists UFS and eMMC config records from a knowledge API, filtered by storage
 * type, brand, model, version, tool and keyword, and lets the user upload a new config file or
 * save the selected one to disk. Search, upload and download each take a token from
 * ResetCancellation, which cancels whatever request is already running. An earlier request that
 * ends in OperationCanceledException is dropped without a message. SetBusy locks the action
 * buttons while a request runs, and each operation unlocks them in its finally block. A successful
 * upload or download ends with LoadAsync, so the grid is refreshed.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class UfsEmmcConfigWindow : Window
{
    private readonly KnowledgeApiClient _apiClient = new();
    /// <summary>
    /// Bound to the grid once in the constructor. LoadAsync refills this same instance in place, so
    /// the grid stays bound to it.
    /// </summary>
    private readonly ObservableCollection<UfsEmmcConfigResponse> _items = new();
    /// <summary>
    /// Passed to every search, upload and download call.
    /// </summary>
    private readonly string _licenseToken;
    /// <summary>
    /// Holds the source for the request currently running. It is null until the first request and
    /// is replaced by ResetCancellation each time a new request starts.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public UfsEmmcConfigWindow(string licenseToken)
    {
        _licenseToken = licenseToken;
        InitializeComponent();
        DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 1120, 720, 850, 560);
        gridConfigs.ItemsSource = _items;
        // The first search runs once the window is loaded, using whatever initial values the
        // filter fields hold.
        Loaded += async (_, _) => await LoadAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling here means a pending request's cancellation catch absorbs the exception, so
        // no message box appears after the window has closed.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        base.OnClosed(e);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnOpenUpload_Click(object sender, RoutedEventArgs e)
    {
        uploadOverlay.Visibility = Visibility.Visible;
        // The overlay has just switched from Collapsed, so a layout pass is forced before it is
        // brought into view and its first field is focused.
        uploadOverlay.UpdateLayout();
        uploadOverlay.BringIntoView();
        txtBrand.Focus();
    }

    private void BtnCloseUpload_Click(object sender, RoutedEventArgs e)
    {
        uploadOverlay.Visibility = Visibility.Collapsed;
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>
    /// Pressing Enter in any filter box runs the same search as the search button.
    /// </summary>
    private async void Filter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await LoadAsync();
        }
    }

    private void GridConfigs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        btnDownload.IsEnabled = gridConfigs.SelectedItem is UfsEmmcConfigResponse;
    }

    /// <summary>
    /// Double-clicking a row is a shortcut for the download button.
    /// </summary>
    private async void GridConfigs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (gridConfigs.SelectedItem is UfsEmmcConfigResponse)
        {
            await DownloadSelectedAsync();
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first: each child is tested and then searched before its next
    /// sibling. The first ScrollViewer found is returned, or null if there is none.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(System.Windows.DependencyObject parent)
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            var nested = FindDescendantScrollViewer(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    private static void ScrollViewerByWheel(ScrollViewer scrollViewer, int delta)
    {
        // A positive wheel delta (wheel up) moves the view up. Each event moves a fixed 22 units,
        // whatever the size of the delta. For example, offset 10 with delta +120 gives -12, which
        // is clamped to 0.
        var sign = delta > 0 ? -1 : 1;
        var nextOffset = scrollViewer.VerticalOffset + (sign * 22.0);
        nextOffset = Math.Max(0, Math.Min(nextOffset, scrollViewer.ScrollableHeight));
        scrollViewer.ScrollToVerticalOffset(nextOffset);
    }

    private void GridConfigs_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is System.Windows.DependencyObject parent)
        {
            var scrollViewer = FindDescendantScrollViewer(parent);
            if (scrollViewer is not null && scrollViewer.ScrollableHeight > 0)
            {
                ScrollViewerByWheel(scrollViewer, e.Delta);
            }
        }

        // The event is marked handled even when nothing was scrolled, so the grid never applies
        // its own wheel scrolling on top of this.
        e.Handled = true;
    }

    private void BtnSelectFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "UFS / eMMC config dosyası seçin",
            Filter = "Config dosyaları|*.cfg;*.ini;*.zip;*.xml;*.json;*.txt;*.bin;*.ufs;*.emmc|Tüm dosyalar|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            txtFilePath.Text = dialog.FileName;
        }
    }

    private async void BtnUpload_Click(object sender, RoutedEventArgs e)
    {
        // Storage type is read but not required. Codename and note may also be empty.
        var storageType = GetComboText(cmbStorageType);
        var sourceTool = GetComboText(cmbSourceTool);
        if (string.IsNullOrWhiteSpace(txtBrand.Text)
            || string.IsNullOrWhiteSpace(txtModel.Text)
            || string.IsNullOrWhiteSpace(txtStorageVersion.Text)
            || string.IsNullOrWhiteSpace(sourceTool)
            || string.IsNullOrWhiteSpace(txtFilePath.Text))
        {
            MessageBox.Show(this, "Lütfen zorunlu alanları doldurun ve config dosyasını seçin.", "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var token = ResetCancellation();
        SetBusy(true, "Config sunucuya yükleniyor...");
        try
        {
            await _apiClient.UploadConfigAsync(storageType,
                txtBrand.Text.Trim(),
                txtModel.Text.Trim(),
                txtCodename.Text.Trim(),
                txtStorageVersion.Text.Trim(),
                sourceTool,
                txtNote.Text.Trim(),
                txtFilePath.Text,
                _licenseToken,
                token);
            MessageBox.Show(this, "Config dosyası başarıyla arşive eklendi.", "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Information);
            ClearUploadForm();
            uploadOverlay.Visibility = Visibility.Collapsed;
            // LoadAsync resets the cancellation source again and runs its own SetBusy. The finally
            // block below then passes an empty status, so the message written by LoadAsync stays
            // visible.
            await LoadAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (KnowledgeApiException ex)
        {
            KnowledgeErrorHandler.Show(this, "UFS / eMMC Config", ex, "Config dosyası yüklenemedi.");
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Config dosyası yüklenemedi.", "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, string.Empty);
        }
    }

    private async void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        await DownloadSelectedAsync();
    }

    private async System.Threading.Tasks.Task DownloadSelectedAsync()
    {
        if (gridConfigs.SelectedItem is not UfsEmmcConfigResponse selected)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Config dosyasını kaydet",
            FileName = selected.OriginalFileName,
            Filter = "Tüm dosyalar|*.*"
        };

        // If the dialog is cancelled, nothing is reset and no request starts.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var token = ResetCancellation();
        SetBusy(true, "Config indiriliyor...");
        try
        {
            await _apiClient.DownloadConfigAsync(selected.Id, dialog.FileName, _licenseToken, token);
            MessageBox.Show(this, "Config dosyası indirildi.", "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Information);
            // The list is reloaded after a successful download, just as after an upload.
            await LoadAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (KnowledgeApiException ex)
        {
            KnowledgeErrorHandler.Show(this, "UFS / eMMC Config", ex, "Config dosyası indirilemedi.");
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Config dosyası indirilemedi.", "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, string.Empty);
        }
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var token = ResetCancellation();
        SetBusy(true, "Config kayıtları yükleniyor...");
        try
        {
            var storageType = GetComboText(cmbFilterType);
            // The "Tümü" entry is matched exactly and sent as an empty storage type in place of a
            // type filter.
            if (storageType == "Tümü")
            {
                storageType = string.Empty;
            }

            var rows = await _apiClient.SearchConfigsAsync(storageType,
                txtFilterBrand.Text,
                txtFilterModel.Text,
                txtFilterVersion.Text,
                txtFilterTool.Text,
                txtFilterKeyword.Text,
                _licenseToken,
                token);
            // The rows are cleared only after the search succeeds, so on failure the previous rows
            // stay on screen.
            _items.Clear();
            foreach (var row in rows)
            {
                _items.Add(row);
            }

            // For example, three rows give "3 config dosyası listelendi.", and zero rows give the
            // empty-result message.
            txtStatus.Text = rows.Count == 0 ? "Henüz kriterlere uygun config dosyası bulunmuyor." : $"{rows.Count} config dosyası listelendi.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (KnowledgeApiException ex)
        {
            txtStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "UFS / eMMC Config", ex);
        }
        catch (Exception)
        {
            txtStatus.Text = "Config kayıtları yüklenemedi.";
            MessageBox.Show(this, txtStatus.Text, "UFS / eMMC Config", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The current status text is passed back in, so whatever success or error message was
            // set above is kept.
            SetBusy(false, txtStatus.Text);
        }
    }

    /// <summary>
    /// The old source is cancelled before it is disposed, so a request still holding its token sees
    /// the cancellation.
    /// </summary>
    private CancellationToken ResetCancellation()
    {
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        return _cancellation.Token;
    }

    private void SetBusy(bool isBusy, string status)
    {
        btnSearch.IsEnabled = !isBusy;
        btnUpload.IsEnabled = !isBusy;
        // Download stays disabled whenever no row is selected, even after a request finishes.
        btnDownload.IsEnabled = !isBusy && gridConfigs.SelectedItem is UfsEmmcConfigResponse;
        if (!string.IsNullOrWhiteSpace(status))
        {
            txtStatus.Text = status;
        }
    }

    /// <summary>
    /// A selected ComboBoxItem gives its trimmed content. Otherwise the combo's typed text is used,
    /// so an editable combo can supply a value that is not in the list.
    /// </summary>
    private static string GetComboText(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString()?.Trim() ?? string.Empty;
        }

        return comboBox.Text.Trim();
    }

    /// <summary>
    /// Only the text fields are cleared. The storage type and source tool combos keep their
    /// selections for the next upload.
    /// </summary>
    private void ClearUploadForm()
    {
        txtBrand.Clear();
        txtModel.Clear();
        txtCodename.Clear();
        txtStorageVersion.Clear();
        txtNote.Clear();
        txtFilePath.Clear();
    }
}
