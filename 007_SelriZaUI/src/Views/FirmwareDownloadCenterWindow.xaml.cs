/*
 * Searches firmware catalogs by brand, downloads a chosen result into an archive folder and keeps
 * a saved download history. A search picks a provider from the selected brand string and fills the
 * result grid; from there the user can download the selected row or open it with the shell. A
 * download may first swap in a mirror URL, then creates a history row, rejects missing or
 * catalog-page URLs, and streams the file while a progress callback updates that row and saves it
 * at throttled points. The nullable cancellation source acts as the "download running" flag that
 * button state, cancel and clear-history checks read; the download handler's finally block resets
 * it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;
using SelriZa.UI.Services.Firmware;

namespace SelriZa.UI.Views;

public partial class FirmwareDownloadCenterWindow : Window
{
    /// <summary>
    /// Providers are created once per window; ResolveProvider picks one per search from the brand
    /// string, and any brand that no check matches, such as "Other", gets _dummyProvider.
    /// </summary>
    private readonly IFirmwareSourceProvider _dummyProvider = new DummyFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _xiaomiProvider = new XiaomiFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _samsungProvider = new SamsungFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _tecnoProvider = new TecnoFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _infinixProvider = new InfinixFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _generalMobileProvider = new GeneralMobileFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _oppoProvider = new OppoFirmwareSourceProvider();
    private readonly IFirmwareSourceProvider _realmeProvider = new RealmeFirmwareSourceProvider();
    private readonly FirmwareArchiveService _archiveService = new();
    private readonly FirmwareDownloadHistoryService _historyService = new();
    private readonly FirmwareDownloadService _downloadService = new();
    private readonly MiFirmBrowserMirrorResolver _miFirmBrowserMirrorResolver = new();
    /// <summary>
    /// A plain list rather than an observable one, so after each search the grid's ItemsSource is
    /// set to null and then back to this list to make it rebind to the new contents.
    /// </summary>
    private readonly List<FirmwareSearchResult> _searchResults = new();
    /// <summary>
    /// Bound to the history grid; new entries go in at index 0, and every persisted upsert saves
    /// the whole list.
    /// </summary>
    private readonly ObservableCollection<FirmwareDownloadHistoryItem> _historyItems = new();
    /// <summary>
    /// Non-null only from the start of a download until that handler's finally block, so other
    /// handlers read non-null as "a download is in progress".
    /// </summary>
    private CancellationTokenSource? _downloadCancellationTokenSource;

    public FirmwareDownloadCenterWindow()
    {
        InitializeComponent();
        InitializeBrands();
        // The grid is bound before LoadHistory so the loaded rows show up through the same
        // collection.
        gridHistory.ItemsSource = _historyItems;
        LoadHistory();
        btnDownloadFirmware.IsEnabled = false;
        btnOpenInBrowser.IsEnabled = false;
        // Both buttons follow the selection: enabled only while a search result row is selected,
        // and Download additionally stays disabled while a download is running.
        gridResults.SelectionChanged += (_, _) =>
        {
            btnDownloadFirmware.IsEnabled = gridResults.SelectedItem is FirmwareSearchResult && _downloadCancellationTokenSource is null;
        };
        gridResults.SelectionChanged += (_, _) =>
        {
            btnOpenInBrowser.IsEnabled = gridResults.SelectedItem is FirmwareSearchResult;
        };
    }

    private void InitializeBrands()
    {
        // These strings must match the Is*Brand checks further down; an entry that matches none of
        // them is searched through the dummy provider.
        cmbBrands.ItemsSource = new[] { "Xiaomi", "Redmi", "POCO", "Samsung", "Tecno", "Infinix", "General Mobile", "Oppo", "Realme", "Other" };
        cmbBrands.SelectedIndex = 0;
    }

    private void LoadHistory()
    {
        // Clearing first means the in-memory list is replaced by the saved entries rather than
        // appended to.
        _historyItems.Clear();
        foreach (var item in _historyService.Load())
        {
            _historyItems.Add(item);
        }

        gridHistory.Items.Refresh();
    }

    private async void BtnSearchFirmware_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the brand becomes "Other", which routes the search to the dummy
        // provider.
        var brand = cmbBrands.SelectedItem as string ?? "Other";
        var query = txtQuery.Text?.Trim() ?? string.Empty;
        var provider = ResolveProvider(brand);

        btnSearchFirmware.IsEnabled = false;
        btnDownloadFirmware.IsEnabled = false;
        txtSearchStatus.Text = "Arama hazirlaniyor...";
        try
        {
            // The search runs with CancellationToken.None and cannot be cancelled; the Search
            // button stays disabled until it returns or throws.
            var results = await provider.SearchAsync(brand, query, CancellationToken.None);
            _searchResults.Clear();
            _searchResults.AddRange(results);

            // The list instance never changes, so without the null assignment the grid would not
            // pick up the new contents.
            gridResults.ItemsSource = null;
            gridResults.ItemsSource = _searchResults;
            // With 3 results the status reads "3 sonuc bulundu."; with none, GetNoResultMessage
            // chooses text by brand group.
            txtSearchStatus.Text = _searchResults.Count == 0
                ? GetNoResultMessage(brand)
                : $"{_searchResults.Count} sonuc bulundu.";
        }
        catch (Exception ex)
        {
            txtSearchStatus.Text = GetSearchErrorMessage(brand);
            MessageBox.Show(this, ex.Message, "Firmware Indirme Merkezi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnSearchFirmware.IsEnabled = true;
            // Re-evaluated because rebinding may leave no row selected and a download may be
            // running.
            btnDownloadFirmware.IsEnabled = gridResults.SelectedItem is FirmwareSearchResult && _downloadCancellationTokenSource is null;
            btnOpenInBrowser.IsEnabled = gridResults.SelectedItem is FirmwareSearchResult;
        }
    }

    private async void BtnDownloadFirmware_Click(object sender, RoutedEventArgs e)
    {
        if (gridResults.SelectedItem is not FirmwareSearchResult selected)
        {
            return;
        }

        // Cancel stays disabled while the link is resolved and checked, and is enabled only once
        // the URL guards below have passed.
        btnDownloadFirmware.IsEnabled = false;
        btnCancelDownload.IsEnabled = false;
        txtSearchStatus.Text = "Indirme linki dogrulaniyor...";
        FirmwareDownloadHistoryItem? historyItem = null;
        try
        {
            // Assigning the source marks the download as active, so later selection changes keep
            // the Download button disabled.
            _downloadCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _downloadCancellationTokenSource.Token;
            // This may replace the selection with a copy carrying a mirror URL, and every later
            // use of selected sees that copy.
            selected = await ResolvePreferredDownloadAsync(selected, cancellationToken);
            // The folder name prefers Model and falls back to Codename; an empty Region becomes
            // "Global" and an empty Version becomes "Unknown".
            var modelFolder = !string.IsNullOrWhiteSpace(selected.Model) ? selected.Model : selected.Codename;
            var downloadDirectory = _archiveService.EnsureArchiveDirectory(selected.Brand, modelFolder, string.IsNullOrWhiteSpace(selected.Region) ? "Global" : selected.Region,
                string.IsNullOrWhiteSpace(selected.Version) ? "Unknown" : selected.Version);

            historyItem = _downloadService.CreateHistoryItem(selected, downloadDirectory);
            // When there is no URL, the row is first saved as "Ready" and is then turned into
            // "Failed" just below.
            historyItem.Status = string.IsNullOrWhiteSpace(selected.DownloadUrl) ? "Ready" : "Pending";
            historyItem.ProgressPercent = 0;
            historyItem.ProgressText = "Hazirlaniyor";
            UpsertHistoryItem(historyItem, persist: true);

            if (string.IsNullOrWhiteSpace(selected.DownloadUrl))
            {
                historyItem.Status = "Failed";
                historyItem.ErrorMessage = "Indirme linki bulunamadi.";
                UpsertHistoryItem(historyItem, persist: true);
                txtSearchStatus.Text = "Indirme basarisiz: Indirme linki bulunamadi.";
                return;
            }

            // Rejects a URL that points at a catalog page instead of a file: catalog-host URLs for
            // one brand, and non-archive URLs for the limited public brands.
            if (RequiresCatalogOnlyDownloadGuard(selected.Brand, selected.DownloadUrl))
            {
                historyItem.Status = "Failed";
                historyItem.ErrorMessage = "Dogrudan dosya indirme linki alinamadi.";
                UpsertHistoryItem(historyItem, persist: true);
                txtSearchStatus.Text = "Indirme basarisiz: Dogrudan dosya indirme linki alinamadi.";
                return;
            }

            historyItem.Status = "Pending";
            historyItem.ErrorMessage = string.Empty;
            historyItem.ProgressText = "Link kontrolu";
            UpsertHistoryItem(historyItem, persist: true);
            btnCancelDownload.IsEnabled = true;

            // Throttle state for saving: time and byte count at the last save, with -1 meaning
            // nothing has been saved yet.
            var lastPersist = Stopwatch.StartNew();
            var lastPersistBytes = -1L;
            // Progress<T> created on the UI thread posts its callbacks back to that thread, which
            // is why the handler can touch controls directly.
            var progress = new Progress<FirmwareDownloadProgress>(value =>
            {
                // Percent is treated as a fraction and clamped to 0..100: 0.437 gives 43.7 and 1.2
                // gives 100; without a percentage it stays 0.
                var percent = value.HasPercentage ? Math.Max(0, Math.Min(100, value.Percent * 100d)) : 0;
                historyItem.ProgressPercent = percent;
                historyItem.ProgressText = BuildProgressText(value, percent);
                if (!string.IsNullOrWhiteSpace(value.FilePath))
                {
                    historyItem.FilePath = value.FilePath;
                }

                // An unknown phase without a percentage shows the byte count as the status, e.g.
                // 52428800 bytes gives "50.0 MB".
                historyItem.Status = value.Phase switch
                {
                    "Validating" => "Validating",
                    "Started" => "Downloading",
                    "Completed" => "Completed",
                    _ => value.HasPercentage ? "Downloading" : $"{FormatMegabytes(value.BytesReceived)} MB",
                };
                txtSearchStatus.Text = BuildUiStatusText(value, percent);
                gridHistory.Items.Refresh();

                // Saves on every phase marker, on the first callback, after 32 MiB more data or
                // after 5 s. Example: last save at 10 MiB, a callback at 40 MiB within 2 s is
                // skipped, while one at 42 MiB is saved.
                if (value.Phase == "Completed" || value.Phase == "Started" || value.Phase == "Validating" ||
                    lastPersistBytes < 0 || value.BytesReceived - lastPersistBytes >= 32L * 1024L * 1024L || lastPersist.ElapsedMilliseconds >= 5000)
                {
                    lastPersistBytes = value.BytesReceived;
                    lastPersist.Restart();
                    UpsertHistoryItem(historyItem, persist: true);
                }
            });

            // An empty FileName falls back to "firmware.bin"; the returned path, not the requested
            // name, is what gets recorded.
            var outputFile = await _downloadService.DownloadAsync(
                selected.DownloadUrl,
                downloadDirectory,
                string.IsNullOrWhiteSpace(selected.FileName) ? "firmware.bin" : selected.FileName,
                progress,
                cancellationToken);

            // The final state is written here whatever the last progress callback reported.
            historyItem.FilePath = outputFile;
            historyItem.Status = "Completed";
            historyItem.ProgressPercent = 100;
            historyItem.ProgressText = "100%";
            historyItem.CompletedAt = DateTimeOffset.Now;
            historyItem.ErrorMessage = string.Empty;
            UpsertHistoryItem(historyItem, persist: true);
            txtSearchStatus.Text = "Indirme tamamlandi.";
        }
        catch (OperationCanceledException)
        {
            txtSearchStatus.Text = "Indirme iptal edildi.";
            if (historyItem is not null)
            {
                historyItem.Status = "Cancelled";
                historyItem.ProgressPercent = 0;
                historyItem.ErrorMessage = "Indirme iptal edildi.";
                historyItem.ProgressText = "Iptal edildi";
                UpsertHistoryItem(historyItem, persist: true);
            }
        }
        catch (Exception ex)
        {
            txtSearchStatus.Text = "Indirme basarisiz: " + BuildShortErrorMessage(ex);
            if (historyItem is not null)
            {
                historyItem.Status = "Failed";
                historyItem.ProgressPercent = 0;
                historyItem.ErrorMessage = BuildShortErrorMessage(ex);
                historyItem.ProgressText = "Hata";
                UpsertHistoryItem(historyItem, persist: true);
            }
            // The status line gets the short message, while the dialog shows the full exception
            // text.
            MessageBox.Show(this, ex.Message, "Firmware Indirme Merkezi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Nulling the source ends the "running" state that the selection handler and
            // clear-history check read.
            _downloadCancellationTokenSource?.Dispose();
            _downloadCancellationTokenSource = null;
            btnCancelDownload.IsEnabled = false;
            // The source was just set to null, so only the selection decides here.
            btnDownloadFirmware.IsEnabled = gridResults.SelectedItem is FirmwareSearchResult;
        }
    }

    /// <summary>
    /// Only a result with source "MiFirm" and a metadata URL goes through the mirror resolver. An
    /// empty answer or any exception, cancellation included, returns the original selection
    /// unchanged.
    /// </summary>
    private async Task<FirmwareSearchResult> ResolvePreferredDownloadAsync(FirmwareSearchResult selected, CancellationToken cancellationToken)
    {
        if (!string.Equals(selected.SourceName, "MiFirm", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(selected.MetadataUrl))
        {
            return selected;
        }

        txtSearchStatus.Text = "MiFirm hizli indirme sunucusu cozuluyor...";

        try
        {
            var resolved = await _miFirmBrowserMirrorResolver.ResolveAsync(selected.MetadataUrl, cancellationToken);
            if (string.IsNullOrWhiteSpace(resolved))
            {
                return selected;
            }

            // A new object copies every field and replaces DownloadUrl, so the row shown in the
            // results grid keeps its original URL.
            return new FirmwareSearchResult
            {
                Brand = selected.Brand,
                Model = selected.Model,
                Codename = selected.Codename,
                Region = selected.Region,
                Version = selected.Version,
                AndroidVersion = selected.AndroidVersion,
                RomType = selected.RomType,
                FileSize = selected.FileSize,
                ReleaseDate = selected.ReleaseDate,
                DownloadUrl = resolved,
                MetadataUrl = selected.MetadataUrl,
                SourceName = "MiFirm",
                FileName = selected.FileName
            };
        }
        catch
        {
            return selected;
        }
    }

    /// <summary>
    /// Opens the selection's page or file URL in the default shell handler, using the same
    /// selection rule as the Download button.
    /// </summary>
    private void BtnOpenInBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (gridResults.SelectedItem is not FirmwareSearchResult selected)
        {
            return;
        }

        var targetUrl = GetBrowserDownloadUrl(selected);
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            txtSearchStatus.Text = "Tarayicida acilacak indirme sayfasi bulunamadi.";
            MessageBox.Show(this, "Tarayicida acilacak indirme sayfasi bulunamadi.", "Firmware Indirme Merkezi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with its registered handler instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = targetUrl,
                UseShellExecute = true,
            });

            txtSearchStatus.Text = string.Equals(selected.SourceName, "MiFirm", StringComparison.OrdinalIgnoreCase)
                ? "MiFirm hizli indirme sayfasi tarayicida acildi."
                : "Indirme linki tarayicida acildi.";
        }
        catch (Exception ex)
        {
            txtSearchStatus.Text = "Tarayicida acma basarisiz.";
            MessageBox.Show(this, BuildShortErrorMessage(ex), "Firmware Indirme Merkezi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Cancel only signals the token; the download handler's catch and finally blocks update the
    /// row and reset the state.
    /// </summary>
    private void BtnCancelDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadCancellationTokenSource is null || _downloadCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        _downloadCancellationTokenSource.Cancel();
        btnCancelDownload.IsEnabled = false;
        txtSearchStatus.Text = "Indirme iptal ediliyor...";
    }

    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // A source that has already been cancelled but not yet cleared does not block clearing.
        if (_downloadCancellationTokenSource is not null && !_downloadCancellationTokenSource.IsCancellationRequested)
        {
            txtSearchStatus.Text = "Aktif indirme varken gecmis temizlenemez.";
            return;
        }

        if (MessageBox.Show(
                this,
                "Indirme gecmisi temizlensin mi?",
                "Firmware Indirme Merkezi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Clears both the saved store and the bound list so they stay in step.
        _historyService.Clear();
        _historyItems.Clear();
        gridHistory.Items.Refresh();
        txtSearchStatus.Text = "Indirme gecmisi temizlendi.";
    }

    /// <summary>
    /// Matches on Id, ignoring case, and replaces that entry in place; an unseen Id is inserted at
    /// the top. Example: repeated progress updates for one download keep a single row in the
    /// history.
    /// </summary>
    private void UpsertHistoryItem(FirmwareDownloadHistoryItem item, bool persist)
    {
        var existingIndex = -1;
        for (var index = 0; index < _historyItems.Count; index++)
        {
            if (string.Equals(_historyItems[index].Id, item.Id, StringComparison.OrdinalIgnoreCase))
            {
                existingIndex = index;
                break;
            }
        }

        if (existingIndex >= 0)
        {
            _historyItems[existingIndex] = item;
        }
        else
        {
            _historyItems.Insert(0, item);
        }
        // The refresh makes the grid re-read the values of rows whose properties changed in place.
        gridHistory.Items.Refresh();

        if (persist)
        {
            // Saves a snapshot of the whole list on every call, which is why the progress handler
            // throttles persisted calls.
            _historyService.Save(_historyItems.ToList());
        }
    }

    /// <summary>
    /// Every check compares the brand string ignoring case, and each matches a different set of
    /// strings, so at most one branch applies.
    /// </summary>
    private IFirmwareSourceProvider ResolveProvider(string brand)
    {
        if (IsXiaomiFamily(brand))
        {
            return _xiaomiProvider;
        }

        if (IsSamsungBrand(brand))
        {
            return _samsungProvider;
        }

        if (IsTecnoBrand(brand))
        {
            return _tecnoProvider;
        }

        if (IsInfinixBrand(brand))
        {
            return _infinixProvider;
        }

        if (IsGeneralMobileBrand(brand))
        {
            return _generalMobileProvider;
        }

        if (IsOppoBrand(brand))
        {
            return _oppoProvider;
        }

        if (IsRealmeBrand(brand))
        {
            return _realmeProvider;
        }

        return _dummyProvider;
    }

    private static bool IsXiaomiFamily(string brand)
    {
        return string.Equals(brand, "Xiaomi", StringComparison.OrdinalIgnoreCase)
               || string.Equals(brand, "Redmi", StringComparison.OrdinalIgnoreCase)
               || string.Equals(brand, "POCO", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetNoResultMessage(string brand)
    {
        // The two groups with full provider support get a plain "no results" message; the rest get
        // text about a limited or pending source.
        if (IsXiaomiFamily(brand) || IsSamsungBrand(brand))
        {
            return "Sonuc bulunamadi.";
        }

        return IsLimitedPublicBrand(brand)
            ? "Bu marka icin kaynak kisitli veya sonuc bulunamadi."
            : "Bu marka icin kaynak entegrasyonu sonraki fazda eklenecek.";
    }

    private static string GetSearchErrorMessage(string brand)
    {
        if (IsXiaomiFamily(brand))
        {
            return "Xiaomi firmware kaynagina ulasilamadi.";
        }

        if (IsSamsungBrand(brand))
        {
            return "Samsung firmware kaynagina ulasilamadi.";
        }

        if (IsLimitedPublicBrand(brand))
        {
            return "Firmware kaynagina ulasilamadi.";
        }

        return "Arama sirasinda hata olustu.";
    }

    private static bool IsSamsungBrand(string brand)
    {
        return string.Equals(brand, "Samsung", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTecnoBrand(string brand)
    {
        return string.Equals(brand, "Tecno", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsInfinixBrand(string brand)
    {
        return string.Equals(brand, "Infinix", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGeneralMobileBrand(string brand)
    {
        return string.Equals(brand, "General Mobile", StringComparison.OrdinalIgnoreCase)
               || string.Equals(brand, "GeneralMobile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This group drives both the no-result and error wording and the stricter direct-file URL
    /// guard.
    /// </summary>
    private static bool IsLimitedPublicBrand(string brand)
    {
        return IsTecnoBrand(brand) || IsInfinixBrand(brand) || IsGeneralMobileBrand(brand) || IsOppoBrand(brand) || IsRealmeBrand(brand);
    }

    private static bool IsOppoBrand(string brand)
    {
        return string.Equals(brand, "Oppo", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRealmeBrand(string brand)
    {
        return string.Equals(brand, "realme", StringComparison.OrdinalIgnoreCase)
               || string.Equals(brand, "Realme", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An InvalidOperationException's message is shown as-is; every other exception type is reduced
    /// to fixed text.
    /// </summary>
    private static string BuildShortErrorMessage(Exception ex)
    {
        if (ex is InvalidOperationException)
        {
            return ex.Message;
        }

        if (ex is HttpRequestException)
        {
            return "Indirme baglantisina ulasilamadi.";
        }

        if (ex is TaskCanceledException or OperationCanceledException)
        {
            return "Indirme iptal edildi.";
        }

        return "Indirme sirasinda hata olustu.";
    }

    /// <summary>
    /// A "MiFirm" result with a metadata URL opens that page; otherwise the download URL is used,
    /// or empty when there is none.
    /// </summary>
    private static string GetBrowserDownloadUrl(FirmwareSearchResult selected)
    {
        if (selected is null)
        {
            return string.Empty;
        }

        if (string.Equals(selected.SourceName, "MiFirm", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(selected.MetadataUrl))
        {
            return selected.MetadataUrl;
        }

        return !string.IsNullOrWhiteSpace(selected.DownloadUrl)
            ? selected.DownloadUrl
            : string.Empty;
    }

    /// <summary>
    /// Bytes to MiB with one decimal, formatted in the current culture: 1572864 gives "1.5", and
    /// zero or negative gives "0.0".
    /// </summary>
    private static string FormatMegabytes(long bytesReceived)
    {
        return bytesReceived <= 0
            ? "0.0"
            : (bytesReceived / 1024d / 1024d).ToString("F1");
    }

    /// <summary>
    /// Builds the history-row progress cell. Example: 0.5 % of 20 MiB gives "&lt;1% / 20.0 MB";
    /// 43.7 % gives "44% / ..." because F0 rounds.
    /// </summary>
    private static string BuildProgressText(FirmwareDownloadProgress value, double percent)
    {
        if (value.Phase == "Validating")
        {
            return "Link kontrolu";
        }

        if (value.Phase == "Started" && value.TotalBytes.HasValue && value.TotalBytes.Value > 0)
        {
            // At start with a known total, the cell shows a zero baseline before any bytes have
            // arrived.
            return "0% / 0.0 MB";
        }

        if (value.Phase == "Completed")
        {
            return "100%";
        }

        var mb = FormatMegabytes(value.BytesReceived) + " MB";
        if (!value.HasPercentage)
        {
            return mb;
        }

        return percent < 1d
            ? "<1% / " + mb
            : $"{percent:F0}% / {mb}";
    }

    /// <summary>
    /// Same phase order as BuildProgressText, but with longer text for the window's status line.
    /// </summary>
    private static string BuildUiStatusText(FirmwareDownloadProgress value, double percent)
    {
        if (value.Phase == "Validating")
        {
            return "Indirme linki dogrulaniyor...";
        }

        if (value.Phase == "Started")
        {
            return value.TotalBytes.HasValue && value.TotalBytes.Value > 0
                ? "Indirme basladi... 0.0 MB"
                : "Indirme basladi...";
        }

        if (value.Phase == "Completed")
        {
            return "Indirme tamamlandi.";
        }

        var mb = FormatMegabytes(value.BytesReceived) + " MB";
        if (!value.HasPercentage)
        {
            return mb + " indirildi...";
        }

        return percent < 1d
            ? "Indiriliyor... <1% / " + mb
            : $"Indiriliyor... %{percent:F0} / " + mb;
    }

    /// <summary>
    /// Returns true to block a download. Example: a limited-brand URL ending in ".html" is blocked,
    /// while one ending in ".zip" passes.
    /// </summary>
    private static bool RequiresCatalogOnlyDownloadGuard(string brand, string url)
    {
        if (IsSamsungBrand(brand) && IsSamFwCatalogUrl(url))
        {
            return true;
        }

        if (IsLimitedPublicBrand(brand) && !LooksLikeDirectDownloadUrl(url))
        {
            return true;
        }

        return false;
    }

    private static bool IsSamFwCatalogUrl(string url)
    {
        // Only an exact host match counts, so a subdomain of that host is not treated as a catalog
        // URL.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               string.Equals(uri.Host, "samfw.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks only the file extension at the end of the URL path, so a query string is ignored.
    /// Example: ".../fw.zip?t=1" passes and ".../page" fails.
    /// </summary>
    private static bool LooksLikeDirectDownloadUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // A relative or malformed URL has already returned false above, so only absolute URIs
        // reach the extension check.
        var path = uri.AbsolutePath ?? string.Empty;
        return path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".img", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".ofp", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".pac", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".ozip", StringComparison.OrdinalIgnoreCase);
    }
}
