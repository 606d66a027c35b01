/*
 * Drives three device-repair guide tabs (RSA resistor, ISP pinout, test point), a shared image
 * viewer, and the field helpers behind the solution form. Every guide load or search follows the
 * same order: ResetRequestCancellation cancels any earlier request, SetBusyState(true) disables
 * the buttons, the entry collection is cleared and refilled, a count or error goes to the tab's
 * status text, and the finally block re-enables the buttons. All four image sources (RSA, ISP,
 * test point, solution images) draw into one overlay: txtRsaImageTitle/Note/Counter, imgRsaLarge,
 * the previous/next buttons and the zoom transform. The _showing* flags and _selected* entry and
 * index fields record which source and which page the overlay is showing. Form data passes through
 * ValidateFormRequiredFields before BuildCreateRequest or BuildUpdateRequest, which trim and
 * Turkish-uppercase the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class KnowledgeSearchWindow : Window
{
    // ─── RSA Direnç Rehberi ──────────────────────────────────────────────────
    private async Task LoadRsaGuideAsync(bool forceRefresh = false)
    {
        // The full RSA list is fetched once and then kept; later calls only re-filter the cached
        // list. forceRefresh skips the cache, and a fetch that fails leaves the previous cache in
        // place.
        if (!forceRefresh && _allRsaGuideEntries.Count > 0)
        {
            ApplyRsaFilter();
            return;
        }

        // Cancelling first makes a still-running load or search end with its own "cancelled"
        // status rather than overwrite this one's results.
        var cancellationToken = ResetRequestCancellation();
        SetBusyState(isBusy: true);
        txtRsaStatus.Text = "RSA rehberi yükleniyor...";
        // The visible list and selection are cleared before awaiting, so the grid stays empty
        // while loading and also after a failed fetch.
        _rsaGuideEntries.Clear();
        _selectedRsaEntry = null;
        btnOpenRsaImage.IsEnabled = false;

        try
        {
            // The filter runs on the UI thread right after the await, using whatever is in the
            // three filter boxes at that moment.
            _allRsaGuideEntries = await _rsaGuideService.GetEntriesAsync(cancellationToken);
            ApplyRsaFilter();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of this call's own token counts as a user cancel. Any other
            // OperationCanceledException, such as an HTTP timeout, falls through to the general
            // catch below.
            txtRsaStatus.Text = "İşlem iptal edildi.";
        }
        catch (Exception)
        {
            // Every other failure is shown the same way, as a status line plus a warning dialog.
            // The exception details are not shown.
            txtRsaStatus.Text = "RSA rehberi kaynağına ulaşılamadı.";
            MessageBox.Show(
                this,
                "RSA direnç rehberi kaynağına ulaşılamadı. Lütfen internet bağlantınızı " +
                "kontrol edin veya daha sonra tekrar deneyin.",
                "RSA Direnç Rehberi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// Blank filter boxes become null and match everything. Model and codename must each match when
    /// they are given, and the keyword may match any one of model, codename or note. For example,
    /// with model "note" and keyword "k6" entered, an entry with Model "Redmi Note 10" and Codename
    /// "k6p" is kept; one with Model "Mi 11" is dropped.
    /// </summary>
    private void ApplyRsaFilter()
    {
        var modelFilter = NormalizeFilter(txtRsaModel.Text);
        var codenameFilter = NormalizeFilter(txtRsaCodename.Text);
        var keywordFilter = NormalizeFilter(txtRsaKeyword.Text);

        var filtered = _allRsaGuideEntries
            .Where(entry =>
                Contains(entry.Model, modelFilter) &&
                Contains(entry.Codename, codenameFilter) &&
                (keywordFilter is null ||
                 Contains(entry.Model, keywordFilter) ||
                 Contains(entry.Codename, keywordFilter) ||
                 Contains(entry.Note, keywordFilter)));

        // The visible collection is refilled in place rather than replaced, so whatever holds a
        // reference to it sees the new rows.
        _rsaGuideEntries.Clear();
        foreach (var entry in filtered)
        {
            _rsaGuideEntries.Add(entry);
        }

        txtRsaStatus.Text = _rsaGuideEntries.Count == 0
            ? "Kriterlere uygun RSA direnç kaydı bulunamadı."
            : $"{_rsaGuideEntries.Count} RSA direnç kaydı listelendi.";
    }

    /// <summary>
    /// Nothing happens when no row is selected or the entry has no images. The viewer always opens
    /// at the first image and at 100% zoom.
    /// </summary>
    private void OpenSelectedRsaImage()
    {
        if (gridRsaGuide.SelectedItem is not XiaomiRsaGuideEntry entry || entry.ImageUrls.Count == 0)
        {
            return;
        }

        // The RSA viewer is the state in which all three _showing* flags are false.
        _showingSolutionImage = false;
        _showingIspImage = false;
        _showingTestPointImage = false;
        _selectedRsaEntry = entry;
        _selectedRsaImageIndex = 0;
        ShowRsaImage(entry, _selectedRsaImageIndex);
        SetRsaImageZoom(1);
        ShowImageOverlayAboveGuides();
    }

    /// <summary>
    /// At least one of brand, model or keyword must be non-blank. The raw, untrimmed box texts are
    /// passed to the service as they are.
    /// </summary>
    private async Task SearchIspGuideAsync()
    {
        if (string.IsNullOrWhiteSpace(txtIspBrand.Text) &&
            string.IsNullOrWhiteSpace(txtIspModel.Text) &&
            string.IsNullOrWhiteSpace(txtIspKeyword.Text))
        {
            txtIspStatus.Text = "Arama yapmak icin marka, model veya anahtar kelime girin.";
            return;
        }

        var cancellationToken = ResetRequestCancellation();
        SetBusyState(isBusy: true);
        txtIspStatus.Text = "ISP pinout kaynaklari araniyor...";
        _ispGuideEntries.Clear();
        _selectedIspEntry = null;
        btnOpenIspImage.IsEnabled = false;

        try
        {
            // Unlike the RSA guide, ISP results are not cached; every click runs a fresh search.
            var results = await _ispGuideService.SearchAsync(
                txtIspBrand.Text,
                txtIspModel.Text,
                txtIspKeyword.Text,
                cancellationToken);

            foreach (var entry in results)
            {
                _ispGuideEntries.Add(entry);
            }

            txtIspStatus.Text = _ispGuideEntries.Count == 0
                ? "Kriterlere uygun ISP pinout gorseli bulunamadi."
                : $"{_ispGuideEntries.Count} ISP pinout kaydi listelendi.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtIspStatus.Text = "Islem iptal edildi.";
        }
        catch (Exception)
        {
            txtIspStatus.Text = "ISP pinout kaynaklarina ulasilamadi.";
            MessageBox.Show(
                this,
                "ISP pinout kaynaklarina ulasilamadi. Lutfen internet baglantinizi kontrol edin veya daha sonra tekrar deneyin.",
                "ISP Pinout Rehberi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// Mirrors SearchIspGuideAsync field for field, but uses the test point boxes, grid collection
    /// and service.
    /// </summary>
    private async Task SearchTestPointGuideAsync()
    {
        if (string.IsNullOrWhiteSpace(txtTestPointBrand.Text) &&
            string.IsNullOrWhiteSpace(txtTestPointModel.Text) &&
            string.IsNullOrWhiteSpace(txtTestPointKeyword.Text))
        {
            txtTestPointStatus.Text = "Arama yapmak icin marka, model veya anahtar kelime girin.";
            return;
        }

        var cancellationToken = ResetRequestCancellation();
        SetBusyState(isBusy: true);
        txtTestPointStatus.Text = "Test point kaynaklari araniyor...";
        _testPointGuideEntries.Clear();
        _selectedTestPointEntry = null;
        btnOpenTestPointImage.IsEnabled = false;

        try
        {
            var results = await _testPointGuideService.SearchAsync(
                txtTestPointBrand.Text,
                txtTestPointModel.Text,
                txtTestPointKeyword.Text,
                cancellationToken);

            foreach (var entry in results)
            {
                _testPointGuideEntries.Add(entry);
            }

            txtTestPointStatus.Text = _testPointGuideEntries.Count == 0
                ? "Kriterlere uygun test point gorseli bulunamadi."
                : $"{_testPointGuideEntries.Count} test point kaydi listelendi.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtTestPointStatus.Text = "Islem iptal edildi.";
        }
        catch (Exception)
        {
            txtTestPointStatus.Text = "Test point kaynaklarina ulasilamadi.";
            MessageBox.Show(
                this,
                "Test point kaynaklarina ulasilamadi. Lutfen internet baglantinizi kontrol edin veya daha sonra tekrar deneyin.",
                "Test Point Rehberi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// Sets _showingIspImage and clears the RSA and test point selections, so the shared overlay is
    /// tied to this ISP entry only.
    /// </summary>
    private void OpenSelectedIspImage()
    {
        if (gridIspGuide.SelectedItem is not IspPinoutGuideEntry entry || entry.ImageUrls.Count == 0)
        {
            return;
        }

        _showingSolutionImage = false;
        _showingIspImage = true;
        _showingTestPointImage = false;
        _selectedRsaEntry = null;
        _selectedIspEntry = entry;
        _selectedTestPointEntry = null;
        _selectedIspImageIndex = 0;
        ShowIspImage(entry, _selectedIspImageIndex);
        SetRsaImageZoom(1);
        ShowImageOverlayAboveGuides();
    }

    private void OpenSelectedTestPointImage()
    {
        // Test point rows use the same IspPinoutGuideEntry type as the ISP grid; only the grid and
        // the flags set below differ.
        if (gridTestPointGuide.SelectedItem is not IspPinoutGuideEntry entry || entry.ImageUrls.Count == 0)
        {
            return;
        }

        _showingSolutionImage = false;
        _showingIspImage = false;
        _showingTestPointImage = true;
        _selectedRsaEntry = null;
        _selectedIspEntry = null;
        _selectedTestPointEntry = entry;
        _selectedTestPointImageIndex = 0;
        ShowTestPointImage(entry, _selectedTestPointImageIndex);
        SetRsaImageZoom(1);
        ShowImageOverlayAboveGuides();
    }

    /// <summary>
    /// Out-of-range indexes are ignored, so prev/next handlers may pass index ± 1 without checking.
    /// With 3 images at index 2, the counter reads "3 / 3 …", previous is enabled and next is
    /// disabled.
    /// </summary>
    private void ShowRsaImage(XiaomiRsaGuideEntry entry, int imageIndex)
    {
        if (imageIndex < 0 || imageIndex >= entry.ImageUrls.Count)
        {
            return;
        }

        txtRsaImageTitle.Text = Display(entry.Model) + " - " + Display(entry.Codename);
        txtRsaImageNote.Text = Display(entry.Note);
        txtRsaImageCounter.Text = $"{imageIndex + 1} / {entry.ImageUrls.Count} - Kaynak: xiaomitools.com";
        btnPreviousRsaImage.IsEnabled = imageIndex > 0;
        btnNextRsaImage.IsEnabled = imageIndex < entry.ImageUrls.Count - 1;

        // The bitmap is given an absolute URI and WPF fetches it itself. Unlike solution images,
        // no authorization header is sent.
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.Default;
        // new Uri with UriKind.Absolute throws UriFormatException when the stored string is not an
        // absolute URI.
        bitmap.UriSource = new Uri(entry.ImageUrls[imageIndex], UriKind.Absolute);
        bitmap.EndInit();
        imgRsaLarge.Source = bitmap;
        // Scrolling back to the top-left keeps the new image from opening at the previous image's
        // scroll offset.
        ResetRsaImageScrollPosition();
    }

    /// <summary>
    /// Same page and button logic as ShowRsaImage, but the title comes from the entry's Title and
    /// the note names the source site.
    /// </summary>
    private void ShowIspImage(IspPinoutGuideEntry entry, int imageIndex)
    {
        if (imageIndex < 0 || imageIndex >= entry.ImageUrls.Count)
        {
            return;
        }

        txtRsaImageTitle.Text = Display(entry.Title);
        txtRsaImageNote.Text = Display(entry.Model) + " - Kaynak: " + Display(entry.SourceName);
        txtRsaImageCounter.Text = $"{imageIndex + 1} / {entry.ImageUrls.Count}";
        btnPreviousRsaImage.IsEnabled = imageIndex > 0;
        btnNextRsaImage.IsEnabled = imageIndex < entry.ImageUrls.Count - 1;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.Default;
        bitmap.UriSource = new Uri(entry.ImageUrls[imageIndex], UriKind.Absolute);
        bitmap.EndInit();
        imgRsaLarge.Source = bitmap;
        ResetRsaImageScrollPosition();
    }

    /// <summary>
    /// Differs from ShowIspImage only by the "Test Point" marker in the note line.
    /// </summary>
    private void ShowTestPointImage(IspPinoutGuideEntry entry, int imageIndex)
    {
        if (imageIndex < 0 || imageIndex >= entry.ImageUrls.Count)
        {
            return;
        }

        txtRsaImageTitle.Text = Display(entry.Title);
        txtRsaImageNote.Text = Display(entry.Model) + " - Test Point - Kaynak: " + Display(entry.SourceName);
        txtRsaImageCounter.Text = $"{imageIndex + 1} / {entry.ImageUrls.Count}";
        btnPreviousRsaImage.IsEnabled = imageIndex > 0;
        btnNextRsaImage.IsEnabled = imageIndex < entry.ImageUrls.Count - 1;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.Default;
        bitmap.UriSource = new Uri(entry.ImageUrls[imageIndex], UriKind.Absolute);
        bitmap.EndInit();
        imgRsaLarge.Source = bitmap;
        ResetRsaImageScrollPosition();
    }

    /// <summary>
    /// Solution images come from _activeSolutionImages rather than from a grid entry. The previous
    /// image is cleared first, so a slow or failed download never leaves the old picture under the
    /// new counter.
    /// </summary>
    private async Task ShowSolutionImageAsync(int imageIndex)
    {
        if (imageIndex < 0 || imageIndex >= _activeSolutionImages.Count)
        {
            return;
        }

        var image = _activeSolutionImages[imageIndex];
        txtRsaImageTitle.Text = "Cozum Gorseli";
        txtRsaImageNote.Text = image.FileName;
        txtRsaImageCounter.Text = $"{imageIndex + 1} / {_activeSolutionImages.Count}";
        btnPreviousRsaImage.IsEnabled = imageIndex > 0;
        btnNextRsaImage.IsEnabled = imageIndex < _activeSolutionImages.Count - 1;
        imgRsaLarge.Source = null;

        try
        {
            // Uses CancellationToken.None, so starting another request does not stop this
            // download.
            imgRsaLarge.Source = await LoadSolutionBitmapAsync(GetBestImageUrl(image), CancellationToken.None);
            ResetRsaImageScrollPosition();
        }
        catch
        {
            // Any failure, including a non-success HTTP status from EnsureSuccessStatusCode, only
            // changes the note line; the image stays empty.
            txtRsaImageNote.Text = $"{image.FileName} - gorsel yuklenemedi";
        }
    }

    private async Task<System.Windows.Media.Imaging.BitmapImage> LoadSolutionBitmapAsync(
        string imageUrl,
        CancellationToken cancellationToken)
    {
        // When a license token is set, the request carries it as a Bearer token. It is trimmed
        // first, then passed through EncodeBearerToken so that it fits the header's allowed
        // characters.
        using var request = new HttpRequestMessage(HttpMethod.Get, imageUrl);
        if (!string.IsNullOrWhiteSpace(_licenseToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", EncodeBearerToken(_licenseToken.Trim()));
        }

        using var response = await ImageHttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The whole body is read into memory before decoding. OnLoad caching decodes during
        // EndInit, so the MemoryStream can be disposed when the method returns.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        using var stream = new MemoryStream(bytes);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread, so it can be assigned to
        // the Image after the await.
        bitmap.Freeze();
        return bitmap;
    }

    private void LoadExistingFormImages(IEnumerable<KnowledgeSolutionImageResponse> images)
    {
        // Replaces rather than appends, so reopening the form never shows images of an earlier
        // record.
        _existingFormImages.Clear();

        foreach (var image in images)
        {
            _existingFormImages.Add(image);
        }
    }

    private void SetExistingImagesVisibility(bool isVisible)
    {
        var visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        txtExistingImagesTitle.Visibility = visibility;
        listExistingFormImages.Visibility = visibility;
    }

    /// <summary>
    /// Prefers ContentUrl and falls back to Url when ContentUrl is null or whitespace.
    /// </summary>
    private static string GetBestImageUrl(KnowledgeSolutionImageResponse image)
        => string.IsNullOrWhiteSpace(image.ContentUrl) ? image.Url : image.ContentUrl;

    /// <summary>
    /// A token made only of header-safe characters is sent unchanged. Otherwise its UTF-8 bytes are
    /// Base64url-encoded without padding and prefixed "u64.". For example, "ab c" contains a space,
    /// encodes to "YWIgYw==", and is sent as "u64.YWIgYw".
    /// </summary>
    private static string EncodeBearerToken(string token)
    {
        if (IsBearerTokenSafe(token))
        {
            return token;
        }

        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(token))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        return $"u64.{encoded}";
    }

    /// <summary>
    /// Accepts ASCII letters, digits and - . _ ~ + / =. Any other character, such as a space,
    /// Turkish letter or colon, makes the token count as unsafe.
    /// </summary>
    private static bool IsBearerTokenSafe(string token)
        => token.All(c =>
            c is >= 'A' and <= 'Z' or
            >= 'a' and <= 'z' or
            >= '0' and <= '9' or
            '-' or '.' or '_' or '~' or '+' or '/' or '=');

    /// <summary>
    /// Zoom is clamped to 0.5–4.0 and shown as a percentage on the reset button. For example, 1.25
    /// shows "125%", and 5 becomes 4.0 and shows "400%".
    /// </summary>
    private void SetRsaImageZoom(double zoom)
    {
        _rsaImageZoom = Math.Clamp(zoom, 0.5, 4.0);
        rsaImageScaleTransform.ScaleX = _rsaImageZoom;
        rsaImageScaleTransform.ScaleY = _rsaImageZoom;
        // The null checks here and in ResetRsaImageScrollPosition allow calls before the named
        // XAML elements exist.
        if (btnResetRsaImageZoom is not null)
        {
            btnResetRsaImageZoom.Content = $"{Math.Round(_rsaImageZoom * 100):0}%";
        }
    }

    private void ResetRsaImageScrollPosition()
    {
        if (rsaImageScrollViewer is null)
        {
            return;
        }

        rsaImageScrollViewer.ScrollToHorizontalOffset(0);
        rsaImageScrollViewer.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// Loads the full record by id before editing. A null result falls back to the row's own copy,
    /// and only KnowledgeApiException is shown as a dialog.
    /// </summary>
    private async Task OpenSelectedMySolutionEditAsync()
    {
        if (gridMySolutions.SelectedItem is not MySolutionRow selected)
        {
            return;
        }

        var cancellationToken = ResetRequestCancellation();
        SetBusyState(isBusy: true);
        txtMySolutionsStatus.Text = "Kayıt bilgisi yükleniyor...";

        try
        {
            var detailed = await _apiClient.GetSolutionByIdAsync(
                selected.Solution.Id,
                _licenseToken,
                cancellationToken);

            OpenEditForm(detailed ?? selected.Solution, fromSearchResults: false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtMySolutionsStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            KnowledgeErrorHandler.Show(
                this, GetMySolutionsDialogTitle(), ex,
                "Çözüm kaydı bulunamadı veya erişim yetkiniz yok.");
        }
        finally
        {
            SetBusyState(isBusy: false);
            // Runs in every outcome, so the loading or cancel text is replaced by the list count
            // or the empty-list message.
            txtMySolutionsStatus.Text = _mySolutions.Count == 0
                ? GetMySolutionsEmptyMessage()
                : $"{_mySolutions.Count} kayıt listelendi.";
        }
    }

    /// <summary>
    /// Both combo boxes must hold a boxed int. The request builders unbox SelectedValue directly
    /// and rely on this check having passed first.
    /// </summary>
    private bool ValidateFormRequiredFields()
    {
        return HasValue(txtFormBrand.Text) &&
               HasValue(txtFormModel.Text) &&
               HasValue(txtFormIssueCategory.Text) &&
               HasValue(txtFormIssueTitle.Text) &&
               HasValue(txtFormIssueDescription.Text) &&
               HasValue(txtFormSolutionDescription.Text) &&
               cmbFormResultStatus.SelectedValue is int &&
               cmbFormRiskLevel.SelectedValue is int;
    }

    /// <summary>
    /// Call only after ValidateFormRequiredFields returns true; otherwise the int casts throw.
    /// Required text is trimmed and uppercased, blank optional fields become null, and LogText
    /// keeps its original case.
    /// </summary>
    private CreateKnowledgeSolutionRequest BuildCreateRequest()
    {
        return new CreateKnowledgeSolutionRequest
        {
            Brand = RequiredUpper(txtFormBrand.Text),
            Model = RequiredUpper(txtFormModel.Text),
            Codename = OptionalUpper(txtFormCodename.Text),
            SoftwareVersion = OptionalUpper(txtFormSoftwareVersion.Text),
            OsVersion = OptionalUpper(txtFormOsVersion.Text),
            IssueCategory = RequiredUpper(txtFormIssueCategory.Text),
            IssueTitle = RequiredUpper(txtFormIssueTitle.Text),
            IssueDescription = RequiredUpper(txtFormIssueDescription.Text),
            SolutionDescription = RequiredUpper(txtFormSolutionDescription.Text),
            ResultStatus = (int)cmbFormResultStatus.SelectedValue!,
            RiskLevel = (int)cmbFormRiskLevel.SelectedValue!,
            LogText = Optional(txtFormLogText.Text),
            UsedTool = OptionalUpper(txtFormUsedTool.Text),
            ExtraNote = OptionalUpper(txtFormExtraNote.Text)
        };
    }

    /// <summary>
    /// Matches BuildCreateRequest except that archive solutions, as judged by SharedArchiveService,
    /// keep their solution text in its original case with only a trim.
    /// </summary>
    private UpdateKnowledgeSolutionRequest BuildUpdateRequest()
    {
        return new UpdateKnowledgeSolutionRequest
        {
            Brand = RequiredUpper(txtFormBrand.Text),
            Model = RequiredUpper(txtFormModel.Text),
            Codename = OptionalUpper(txtFormCodename.Text),
            SoftwareVersion = OptionalUpper(txtFormSoftwareVersion.Text),
            OsVersion = OptionalUpper(txtFormOsVersion.Text),
            IssueCategory = RequiredUpper(txtFormIssueCategory.Text),
            IssueTitle = RequiredUpper(txtFormIssueTitle.Text),
            IssueDescription = RequiredUpper(txtFormIssueDescription.Text),
            SolutionDescription = SharedArchiveService.IsArchiveSolution(_editingSolution)
                ? txtFormSolutionDescription.Text.Trim()
                : RequiredUpper(txtFormSolutionDescription.Text),
            ResultStatus = (int)cmbFormResultStatus.SelectedValue!,
            RiskLevel = (int)cmbFormRiskLevel.SelectedValue!,
            LogText = Optional(txtFormLogText.Text),
            UsedTool = OptionalUpper(txtFormUsedTool.Text),
            ExtraNote = OptionalUpper(txtFormExtraNote.Text)
        };
    }

    /// <summary>
    /// Cancels and disposes the previous source before creating a new one, so at most one guide or
    /// edit request stays live.
    /// </summary>
    private CancellationToken ResetRequestCancellation()
    {
        _requestCancellationTokenSource?.Cancel();
        _requestCancellationTokenSource?.Dispose();
        _requestCancellationTokenSource = new CancellationTokenSource();

        return _requestCancellationTokenSource.Token;
    }

    /// <summary>
    /// Setting _isKnowledgeBusy first lets UpdateArchiveControls, called last, see the new state.
    /// The open, detail and edit buttons also need a matching grid selection, and editing a search
    /// result additionally needs manage-all rights or the row's CanEdit.
    /// </summary>
    private void SetBusyState(bool isBusy)
    {
        _isKnowledgeBusy = isBusy;

        btnSearch.IsEnabled = !isBusy;
        btnCreateSolution.IsEnabled = !isBusy;
        btnMySolutions.IsEnabled = !isBusy;
        btnRsaGuide.IsEnabled = !isBusy;
        btnIspGuide.IsEnabled = !isBusy;
        btnTestPointGuide.IsEnabled = !isBusy;
        btnEngRomGuide.IsEnabled = !isBusy;
        btnDumpGuide.IsEnabled = !isBusy;
        btnOpenDetail.IsEnabled = !isBusy && gridResults.SelectedItem is KnowledgeSolutionSearchRow;
        btnEditSelectedSolution.IsEnabled = !isBusy
            && gridResults.SelectedItem is KnowledgeSolutionSearchRow selectedSolution
            && (_canManageAllSolutions || selectedSolution.CanEdit);
        btnRefreshMySolutions.IsEnabled = !isBusy;
        btnEditMySolution.IsEnabled = !isBusy && gridMySolutions.SelectedItem is MySolutionRow;

        btnRefreshRsaGuide.IsEnabled = !isBusy;
        btnApplyRsaFilter.IsEnabled = !isBusy;
        btnOpenRsaImage.IsEnabled = !isBusy && gridRsaGuide.SelectedItem is XiaomiRsaGuideEntry;

        btnSearchIspGuide.IsEnabled = !isBusy;
        btnOpenIspImage.IsEnabled = !isBusy && gridIspGuide.SelectedItem is IspPinoutGuideEntry;

        btnSearchTestPointGuide.IsEnabled = !isBusy;
        btnOpenTestPointImage.IsEnabled = !isBusy && gridTestPointGuide.SelectedItem is IspPinoutGuideEntry;

        UpdateArchiveControls();
    }

    /// <summary>
    /// Picks the first active, visible window of the application as owner. A window cannot own
    /// itself, so the dialog is skipped when it is the active one.
    /// </summary>
    private void SetDialogOwner(Window dialog)
    {
        var ownerWindow = System.Windows.Application.Current.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive && window.IsVisible);

        if (ownerWindow is null || ownerWindow == dialog)
        {
            return;
        }

        dialog.Owner = ownerWindow;
    }

    private static string? NormalizeFilter(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Null becomes an empty string, so required values are never null even though they may be
    /// empty.
    /// </summary>
    private static string Required(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static string RequiredUpper(string? value)
    {
        return ToUpperText(Required(value));
    }

    private static string? Optional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? OptionalUpper(string? value)
    {
        var optional = Optional(value);
        return optional is null ? null : ToUpperText(optional);
    }

    private static string Display(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Belirtilmemiş" : value.Trim();
    }

    private static string DisplayUpper(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Belirtilmemiş" : ToUpperText(value);
    }

    /// <summary>
    /// Uppercasing uses TurkishCulture, so "i" becomes "İ"; for example, "xiaomi redmi" becomes
    /// "XİAOMİ REDMİ".
    /// </summary>
    private static string ToUpperText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToUpper(TurkishCulture);
    }

    /// <summary>
    /// A null filter matches anything, while a blank value never matches a non-null filter. The
    /// comparison is culture-aware and case-insensitive, so "note" matches "Redmi Note 10".
    /// </summary>
    private static bool Contains(string value, string? filter)
    {
        return filter is null ||
               (!string.IsNullOrWhiteSpace(value) &&
                value.Contains(filter, StringComparison.CurrentCultureIgnoreCase));
    }

    private static string FormatDate(DateTime value)
    {
        // Converts to local time first, then formats as day.month.year with a 24-hour clock.
        return value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    private static string FormatNullableDate(DateTime? value)
    {
        return value is null ? "Belirtilmemiş" : FormatDate(value.Value);
    }

    /// <summary>
    /// The risk codes 0–3 map to labels, and any other value shows "Bilinmiyor".
    /// </summary>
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

    /// <summary>
    /// The result codes 0–2 map to labels, and any other value shows "Bilinmiyor".
    /// </summary>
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
    /// The approval codes 0–4 map to labels, and any other value shows "Bilinmiyor".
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
}
