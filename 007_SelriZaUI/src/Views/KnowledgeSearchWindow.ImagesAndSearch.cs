/*
 * Handles the enlarged-image viewer's wheel zoom and right-drag panning, thumbnail loading, and
 * the solution search, detail, feedback and create/edit flows of the knowledge window. Searches
 * fill _results, the detail overlay keeps its record in _detailSolution, and the form keeps its
 * mode in _editingSolution and _editingFromSearchResults, so opening a form must come before
 * SaveFormAsync. Most server calls first take a token from ResetRequestCancellation and wrap the
 * work in SetBusyState(true) and SetBusyState(false). Their cancellation catches react only when
 * that token was cancelled. API errors go through KnowledgeErrorHandler, both as a status line and
 * as a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.UI.Services;
using SelriZa.UI.Models.Knowledge;
using WinForms = System.Windows.Forms;
using WpfMessageBox = System.Windows.MessageBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;

namespace SelriZa.UI.Views;

public partial class KnowledgeSearchWindow : Window
{
    /// <summary>
    /// Reads the image record bound to the thumbnail, picks a URL with GetBestImageUrl and loads
    /// the bitmap; an empty URL leaves the control untouched.
    /// </summary>
    private async void SolutionThumbnail_Loaded(object sender, RoutedEventArgs e)
    {
        // Returns quietly when the sender is not an Image or its DataContext is not a solution
        // image record, so any other binding is ignored.
        if (sender is not Image imageControl || imageControl.DataContext is not KnowledgeSolutionImageResponse image)
        {
            return;
        }

        var imageUrl = GetBestImageUrl(image);
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return;
        }

        try
        {
            // Uses CancellationToken.None instead of the shared request token, so starting a
            // search or opening a detail does not cancel thumbnails that are still loading.
            imageControl.Source = await LoadSolutionBitmapAsync(imageUrl, CancellationToken.None);
        }
        catch
        {
            // Catches every failure and shows no image, because an exception escaping this async
            // void handler would otherwise reach the dispatcher.
            imageControl.Source = null;
        }
    }

    /// <summary>
    /// Each wheel notch moves zoom by a fixed 0.15 whatever the size of Delta, for example 1.0 to
    /// 1.15 on an upward scroll; any limits are left to SetRsaImageZoom.
    /// </summary>
    private void ImgRsaLarge_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        SetRsaImageZoom(_rsaImageZoom + (e.Delta > 0 ? 0.15 : -0.15));
        // Marks the event handled so the surrounding ScrollViewer does not also scroll on the same
        // wheel turn.
        e.Handled = true;
    }

    /// <summary>
    /// Starts a right-button pan by recording the pointer position and both scroll offsets as a
    /// fixed origin, then captures the mouse so moves outside the viewer still arrive.
    /// </summary>
    private void RsaImageScrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        _isRsaImagePanning = true;
        _rsaImagePanStartPoint = e.GetPosition(viewer);
        _rsaImagePanStartHorizontalOffset = viewer.HorizontalOffset;
        _rsaImagePanStartVerticalOffset = viewer.VerticalOffset;
        viewer.Cursor = Cursors.SizeAll;
        viewer.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Ignores moves unless a pan is active and the right button is still down, which covers a
    /// release that was never delivered.
    /// </summary>
    private void RsaImageScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isRsaImagePanning ||
            sender is not ScrollViewer viewer ||
            e.RightButton != MouseButtonState.Pressed)
        {
            return;
        }

        // The delta is measured from the fixed origin, not from the last move, so rounding does
        // not build up over a long drag.
        var delta = e.GetPosition(viewer) - _rsaImagePanStartPoint;
        // Subtracting the delta makes the content follow the cursor: with a start offset of 100
        // and a drag of 40 px to the right, the horizontal offset becomes 60.
        viewer.ScrollToHorizontalOffset(_rsaImagePanStartHorizontalOffset - delta.X);
        viewer.ScrollToVerticalOffset(_rsaImagePanStartVerticalOffset - delta.Y);
        e.Handled = true;
    }

    private void RsaImageScrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndRsaImagePan(sender as ScrollViewer);
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the viewer ends the pan only when the right button is already up; while it is held,
    /// the capture keeps the drag going.
    /// </summary>
    private void RsaImageScrollViewer_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isRsaImagePanning && e.RightButton != MouseButtonState.Pressed)
        {
            EndRsaImagePan(sender as ScrollViewer);
        }
    }

    /// <summary>
    /// Clears the panning flag before the null check, so later moves are ignored even when the
    /// sender was not a ScrollViewer.
    /// </summary>
    private void EndRsaImagePan(ScrollViewer scrollViewer)
    {
        _isRsaImagePanning = false;
        if (scrollViewer == null)
        {
            return;
        }

        // A null cursor drops the SizeAll cursor set when panning began and lets the viewer
        // inherit its cursor again.
        scrollViewer.Cursor = null;
        // Releases the capture only when this viewer holds it.
        if (scrollViewer.IsMouseCaptured)
        {
            scrollViewer.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Runs a fresh search: hides the detail overlay and empties _results before any request, so a
    /// failed search leaves an empty grid, not stale rows.
    /// </summary>
    private async Task SearchAsync()
    {
        var cancellationToken = ResetRequestCancellation();
        detailOverlay.Visibility = Visibility.Collapsed;
        SetBusyState(true);
        txtSearchStatus.Text = "Aranıyor...";
        _results.Clear();

        try
        {
            // Requests pages of 50; SearchAllSolutionsAsync keeps asking for more pages until the
            // results run out.
            var request = BuildSearchRequest(50);

            var solutions = await SearchAllSolutionsAsync(request, cancellationToken);
            foreach (var solution in solutions)
            {
                _results.Add(KnowledgeSolutionSearchRow.From(solution));
            }

            txtSearchStatus.Text = _results.Count == 0
                ? "Kriterlere uygun onaylanmış çözüm kaydı bulunamadı."
                : $"{_results.Count} onaylanmış çözüm kaydı listelendi.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtSearchStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtSearchStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "Akıllı Çözüm Merkezi", ex);
        }
        catch (Exception ex)
        {
            txtSearchStatus.Text = "Arama sırasında hata oluştu.";
            WpfMessageBox.Show(
                this,
                "Arama sırasında hata oluştu: " + ex.Message,
                "Akıllı Çözüm Merkezi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Clears the busy state on every path, including cancellation and errors.
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Builds the filter from the search boxes, each passed through NormalizeFilter, and always
    /// starts at page 1; the search uses a page size of 50 and the management list uses 250.
    /// </summary>
    private KnowledgeSolutionSearchRequest BuildSearchRequest(int pageSize)
    {
        return new KnowledgeSolutionSearchRequest
        {
            Brand = NormalizeFilter(txtBrand.Text),
            Model = NormalizeFilter(txtModel.Text),
            Codename = NormalizeFilter(txtCodename.Text),
            SoftwareVersion = NormalizeFilter(txtSoftwareVersion.Text),
            IssueCategory = NormalizeFilter(txtIssueCategory.Text),
            Keyword = NormalizeFilter(txtKeyword.Text),
            Page = 1,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Collects every page of results into one list with no duplicate Ids, calling the API once per
    /// page and stopping after at most 100 pages, for example 5,000 records at a page size of 50.
    /// </summary>
    private async Task<List<KnowledgeSolutionResponse>> SearchAllSolutionsAsync(
        KnowledgeSolutionSearchRequest request,
        CancellationToken cancellationToken)
    {
        var solutions = new List<KnowledgeSolutionResponse>();
        var knownIds = new HashSet<Guid>();
        // Clamps the page size to at least 1 so the short-page test below still works when the
        // request holds 0 or a negative value.
        var pageSize = Math.Max(1, request.PageSize);

        for (var page = 1; page <= 100; page++)
        {
            // Writes the page number into the caller's request object, which is why it is reset to
            // 1 before returning.
            request.Page = page;
            var results = await _apiClient.SearchSolutionsAsync(request, _licenseToken, cancellationToken);
            var addedCount = 0;
            foreach (var solution in results)
            {
                // HashSet.Add returns false for an Id already seen, so a record that shows up
                // again on a later page is counted only once.
                if (!knownIds.Add(solution.Id))
                {
                    continue;
                }

                solutions.Add(solution);
                addedCount++;
            }

            // Stops on a short page (50, 50 then 12 ends after three calls with 112 records) or on
            // a page that adds nothing new, so a server that keeps returning the same page cannot
            // loop until the 100-page limit.
            if (results.Count < pageSize || addedCount == 0)
            {
                break;
            }
        }

        request.Page = 1;
        return solutions;
    }

    /// <summary>
    /// Shows the selected row's cached solution at once, then replaces it with the server copy; if
    /// that copy cannot be fetched, the cached version stays on screen.
    /// </summary>
    private async Task OpenSelectedDetailAsync()
    {
        if (gridResults.SelectedItem is not KnowledgeSolutionSearchRow row)
        {
            return;
        }

        LoadDetailOverlay(row.Solution);
        detailOverlay.Visibility = Visibility.Visible;
        detailOverlay.BringIntoView();
        detailOverlay.Focus();

        var cancellationToken = ResetRequestCancellation();
        SetBusyState(true);
        txtSearchStatus.Text = "Çözüm detayı yükleniyor...";

        try
        {
            var detail = await _apiClient.GetSolutionByIdAsync(row.Id, _licenseToken, cancellationToken);
            // A null detail keeps the list version, and the status text says so; the early return
            // still runs the finally block.
            if (detail == null)
            {
                txtSearchStatus.Text = "Detay sunucudan doğrulanamadı, listedeki kayıt gösteriliyor.";
                return;
            }

            LoadDetailOverlay(detail);
            detailOverlay.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtSearchStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            // Appends "Listedeki kayıt gösteriliyor." so the finally block can tell that a
            // fallback message is showing.
            txtSearchStatus.Text = KnowledgeErrorHandler.GetMessage(ex) + " Listedeki kayıt gösteriliyor.";
        }
        finally
        {
            SetBusyState(false);
            // Keeps the status line when it contains "gösteriliyor", which both fallback messages
            // above do; otherwise, including after a cancellation, it returns to the result-count
            // text.
            if (!txtSearchStatus.Text.Contains("gösteriliyor", StringComparison.OrdinalIgnoreCase))
            {
                txtSearchStatus.Text = _results.Count == 0
                    ? "Kriterlere uygun onaylanmış çözüm kaydı bulunamadı."
                    : $"{_results.Count} onaylanmış çözüm kaydı listelendi.";
            }
        }
    }

    /// <summary>
    /// Opens the edit form for the selected search row only for users who manage all solutions or
    /// when the row allows editing; the form always loads a freshly fetched record.
    /// </summary>
    private async Task OpenSelectedSearchSolutionEditAsync()
    {
        if (gridResults.SelectedItem is not KnowledgeSolutionSearchRow row ||
            (!_canManageAllSolutions && !row.CanEdit))
        {
            return;
        }

        var cancellationToken = ResetRequestCancellation();
        detailOverlay.Visibility = Visibility.Collapsed;
        SetBusyState(true);
        txtSearchStatus.Text = "Düzenleme bilgisi yükleniyor...";

        try
        {
            var detail = await _apiClient.GetSolutionByIdAsync(row.Id, _licenseToken, cancellationToken);
            if (detail == null)
            {
                WpfMessageBox.Show(
                    this,
                    "Çözüm kaydı bulunamadı veya erişim yetkiniz yok.",
                    "Çözüm Kaydını Düzenle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Passing fromSearchResults true makes a successful save rerun the search, not reload
            // the personal list.
            OpenEditForm(detail, fromSearchResults: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtSearchStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtSearchStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(
                this,
                "Çözüm Kaydını Düzenle",
                ex,
                "Çözüm kaydı bulunamadı veya erişim yetkiniz yok.");
        }
        finally
        {
            SetBusyState(false);
            // The finally block always puts the result-count text back, so an API error is
            // conveyed by the dialog that KnowledgeErrorHandler.Show opens.
            txtSearchStatus.Text = _results.Count == 0
                ? "Kriterlere uygun onaylanmış çözüm kaydı bulunamadı."
                : $"{_results.Count} onaylanmış çözüm kaydı listelendi.";
        }
    }

    /// <summary>
    /// Fills every detail field from one solution and stores it in _detailSolution, the record that
    /// feedback is submitted against.
    /// </summary>
    private void LoadDetailOverlay(KnowledgeSolutionResponse solution)
    {
        _detailSolution = solution;
        // The header joins brand, model and issue title, each passed through DisplayUpper.
        txtDetailHeaderSummary.Text = $"{DisplayUpper(solution.Brand)} {DisplayUpper(solution.Model)} - {DisplayUpper(solution.IssueTitle)}";
        txtDetailBrand.Text = DisplayUpper(solution.Brand);
        txtDetailModel.Text = DisplayUpper(solution.Model);
        txtDetailCodename.Text = DisplayUpper(solution.Codename);
        txtDetailSoftwareVersion.Text = DisplayUpper(solution.SoftwareVersion);
        txtDetailOsVersion.Text = DisplayUpper(solution.OsVersion);
        txtDetailIssueCategory.Text = DisplayUpper(solution.IssueCategory);
        txtDetailIssueTitle.Text = DisplayUpper(solution.IssueTitle);
        txtDetailIssueDescription.Text = DisplayUpper(solution.IssueDescription);
        txtDetailSolutionDescription.Text = DisplayUpper(solution.SolutionDescription);
        txtDetailResultStatus.Text = FormatResultStatus(solution.ResultStatus);
        txtDetailRiskLevel.Text = FormatRiskLevel(solution.RiskLevel);
        txtDetailApprovalStatus.Text = FormatApprovalStatus(solution.ApprovalStatus);
        // Log text is the one field passed through Display, not DisplayUpper.
        txtDetailLogText.Text = Display(solution.LogText);
        txtDetailUsedTool.Text = DisplayUpper(solution.UsedTool);
        txtDetailExtraNote.Text = DisplayUpper(solution.ExtraNote);
        txtDetailCreatedAt.Text = FormatDate(solution.CreatedAt);
        txtDetailUpdatedAt.Text = FormatNullableDate(solution.UpdatedAt);
        UpdateFeedbackPanel(solution);
        // Clears and refills the existing _detailImages collection, not a new one, so it always
        // matches the record just loaded.
        _detailImages.Clear();
        foreach (var image in solution.Images)
        {
            _detailImages.Add(image);
        }
    }

    /// <summary>
    /// Sends the user's feedback for the record in the overlay and does nothing when no detail has
    /// been loaded.
    /// </summary>
    private async Task SubmitDetailFeedbackAsync(KnowledgeFeedbackResult result)
    {
        if (_detailSolution == null)
        {
            return;
        }

        // Only the three feedback buttons are disabled here; the window-wide busy state is not
        // used for feedback.
        var cancellationToken = ResetRequestCancellation();
        SetFeedbackButtonsEnabled(false);
        txtFeedbackStatus.Text = "Geri bildiriminiz gönderiliyor...";

        try
        {
            var updated = await _apiClient.SubmitSolutionFeedbackAsync(
                _detailSolution.Id,
                new KnowledgeSolutionFeedbackRequest { Result = (int)result },
                _licenseToken,
                cancellationToken);
            // Reloads the overlay from the server's updated record so the counts and the button
            // highlight reflect the new vote. This has to come before the next line, because
            // UpdateFeedbackPanel rewrites txtFeedbackStatus.
            LoadDetailOverlay(updated);
            txtFeedbackStatus.Text = "Geri bildiriminiz kaydedildi. Teşekkür ederiz.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtFeedbackStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtFeedbackStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "Geri Bildirim", ex, "Geri bildirim gönderilemedi.");
        }
        finally
        {
            SetFeedbackButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Builds the feedback summary from the server's three counts and its success rate; the rate is
    /// not recalculated here.
    /// </summary>
    private void UpdateFeedbackPanel(KnowledgeSolutionResponse solution)
    {
        var total = solution.SolvedFeedbackCount +
                    solution.PartiallySolvedFeedbackCount +
                    solution.NotSolvedFeedbackCount;
        // A total of zero shows the "no feedback yet" text. Otherwise, counts of 3, 1 and 1 with a
        // rate of 66.666 show "Başarı: %66.7", because the "0.#" format keeps at most one decimal.
        txtFeedbackSummary.Text = total == 0
            ? "Bu çözüm için henüz kullanıcı geri bildirimi yok."
            : $"Çözüldü: {solution.SolvedFeedbackCount} | Kısmen: {solution.PartiallySolvedFeedbackCount} | Çözülmedi: {solution.NotSolvedFeedbackCount} | Başarı: %{solution.SuccessRate:0.#}";
        // MyFeedback is null when the current user has not voted; otherwise it names their choice.
        txtFeedbackStatus.Text = solution.MyFeedback.HasValue
            ? "Sizin seçiminiz: " + FormatFeedbackResult(solution.MyFeedback.Value)
            : "Uyguladıysanız sonucu seçerek diğer kullanıcılara yardımcı olabilirsiniz.";
        HighlightFeedbackButton(solution.MyFeedback);
    }

    private void SetFeedbackButtonsEnabled(bool isEnabled)
    {
        btnFeedbackSolved.IsEnabled = isEnabled;
        btnFeedbackPartiallySolved.IsEnabled = isEnabled;
        btnFeedbackNotSolved.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Each button compares the selection with its own enum value; a null selection leaves all
    /// three in the neutral colors.
    /// </summary>
    private void HighlightFeedbackButton(int? selected)
    {
        ApplyFeedbackButtonState(btnFeedbackSolved, selected == (int)KnowledgeSolutionFeedbackResult.Solved, "#16A34A", "#22C55E");
        ApplyFeedbackButtonState(btnFeedbackPartiallySolved, selected == (int)KnowledgeSolutionFeedbackResult.PartiallySolved, "#B45309", "#F59E0B");
        ApplyFeedbackButtonState(btnFeedbackNotSolved, selected == (int)KnowledgeSolutionFeedbackResult.NotSolved, "#991B1B", "#EF4444");
    }

    /// <summary>
    /// Converts hex color strings to brushes with a new BrushConverter each call; unselected
    /// buttons get #1E293B as background and #334155 as border.
    /// </summary>
    private static void ApplyFeedbackButtonState(Button button, bool isSelected, string selectedBackground, string selectedBorder)
    {
        button.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
            isSelected ? selectedBackground : "#1E293B");
        button.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
            isSelected ? selectedBorder : "#334155");
    }

    /// <summary>
    /// Maps a stored feedback value to its label; any value outside the three known results reads
    /// "Belirtilmemiş".
    /// </summary>
    private static string FormatFeedbackResult(int result)
    {
        return result switch
        {
            (int)KnowledgeSolutionFeedbackResult.Solved => "Çözüldü",
            (int)KnowledgeSolutionFeedbackResult.PartiallySolved => "Kısmen çözüldü",
            (int)KnowledgeSolutionFeedbackResult.NotSolved => "Çözülmedi",
            _ => "Belirtilmemiş"
        };
    }

    /// <summary>
    /// Fills both combo boxes with label and int-value pairs; their order fixes the indexes
    /// OpenCreateForm selects, and their values are what LoadForm assigns to SelectedValue.
    /// </summary>
    private void InitializeFormOptions()
    {
        cmbFormResultStatus.ItemsSource = new[]
        {
            new OptionItem("Çözüldü", (int)KnowledgeSolutionResultStatus.Solved),
            new OptionItem("Kısmen Çözüldü", (int)KnowledgeSolutionResultStatus.PartiallySolved),
            new OptionItem("Çözülmedi", (int)KnowledgeSolutionResultStatus.NotSolved)
        };
        cmbFormRiskLevel.ItemsSource = new[]
        {
            new OptionItem("Düşük", (int)KnowledgeIssueRiskLevel.Low),
            new OptionItem("Orta", (int)KnowledgeIssueRiskLevel.Medium),
            new OptionItem("Yüksek", (int)KnowledgeIssueRiskLevel.High),
            new OptionItem("Kritik", (int)KnowledgeIssueRiskLevel.Critical)
        };
    }

    /// <summary>
    /// Always shows the edit button; for users who manage all solutions it also renames the
    /// personal-records section to "Kayıt Yönetimi".
    /// </summary>
    private void ConfigureManagementMode()
    {
        btnEditSelectedSolution.Visibility = Visibility.Visible;

        if (!_canManageAllSolutions)
        {
            return;
        }

        btnMySolutions.Content = "Kayıt Yönetimi";
        txtMySolutionsTitle.Text = "Kayıt Yönetimi";
        txtMySolutionsSubtitle.Text = "Test kullanıcısı olarak listelenen çözüm kayıtlarını düzenleyin.";
    }

    /// <summary>
    /// Puts the form in create mode: a null _editingSolution sends SaveFormAsync down the create
    /// branch.
    /// </summary>
    private void OpenCreateForm()
    {
        _editingSolution = null;
        _editingFromSearchResults = false;
        txtFormTitle.Text = "Çözüm Ekle";
        txtFormSubtitle.Text = "Arıza teşhisi ve çözüm bilgisini inceleme için gönderin.";
        btnSaveForm.Content = "Kaydet";
        txtFormStatus.Text = string.Empty;
        // ClearForm also empties both image lists, so no images from an earlier edit carry over.
        ClearForm();
        SetExistingImagesVisibility(false);
        // Index 0 of result status is Solved, and index 1 of risk level is Medium ("Orta"), the
        // defaults for a new record.
        cmbFormResultStatus.SelectedIndex = 0;
        cmbFormRiskLevel.SelectedIndex = 1;
        solutionFormOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Puts the form in edit mode for a server record. New image selections are cleared, the
    /// record's existing images are loaded, and fromSearchResults decides which list refreshes
    /// after saving.
    /// </summary>
    private void OpenEditForm(KnowledgeSolutionResponse solution, bool fromSearchResults = false)
    {
        _editingSolution = solution;
        _editingFromSearchResults = fromSearchResults;
        txtFormTitle.Text = "Çözüm Kaydını Düzenle";
        txtFormSubtitle.Text = "Kaydınız güncellendikten sonra tekrar incelemeye gönderilir.";
        btnSaveForm.Content = "Güncelle";
        txtFormStatus.Text = string.Empty;
        _selectedFormImages.Clear();
        LoadForm(solution);
        LoadExistingFormImages(solution.Images);
        SetExistingImagesVisibility(true);
        solutionFormOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Empties every text field and both image lists; the combo selections are left for the caller
    /// to set.
    /// </summary>
    private void ClearForm()
    {
        txtFormBrand.Text = string.Empty;
        txtFormModel.Text = string.Empty;
        txtFormCodename.Text = string.Empty;
        txtFormSoftwareVersion.Text = string.Empty;
        txtFormOsVersion.Text = string.Empty;
        txtFormIssueCategory.Text = string.Empty;
        txtFormIssueTitle.Text = string.Empty;
        txtFormIssueDescription.Text = string.Empty;
        txtFormSolutionDescription.Text = string.Empty;
        txtFormLogText.Text = string.Empty;
        txtFormUsedTool.Text = string.Empty;
        txtFormExtraNote.Text = string.Empty;
        _selectedFormImages.Clear();
        _existingFormImages.Clear();
    }

    /// <summary>
    /// Copies a record into the form, upper-casing the text fields. The log text is copied as it
    /// is, and so is the solution description when SharedArchiveService.IsArchiveSolution reports
    /// an archive record.
    /// </summary>
    private void LoadForm(KnowledgeSolutionResponse solution)
    {
        txtFormBrand.Text = ToUpperText(solution.Brand);
        txtFormModel.Text = ToUpperText(solution.Model);
        txtFormCodename.Text = ToUpperText(solution.Codename);
        txtFormSoftwareVersion.Text = ToUpperText(solution.SoftwareVersion);
        txtFormOsVersion.Text = ToUpperText(solution.OsVersion);
        txtFormIssueCategory.Text = ToUpperText(solution.IssueCategory);
        txtFormIssueTitle.Text = ToUpperText(solution.IssueTitle);
        txtFormIssueDescription.Text = ToUpperText(solution.IssueDescription);
        txtFormSolutionDescription.Text = SharedArchiveService.IsArchiveSolution(solution)
            ? solution.SolutionDescription
            : ToUpperText(solution.SolutionDescription);
        cmbFormResultStatus.SelectedValue = solution.ResultStatus;
        cmbFormRiskLevel.SelectedValue = solution.RiskLevel;
        txtFormLogText.Text = solution.LogText;
        txtFormUsedTool.Text = ToUpperText(solution.UsedTool);
        txtFormExtraNote.Text = ToUpperText(solution.ExtraNote);
    }

    /// <summary>
    /// Saves the form as a new record or an update, chosen by _editingSolution. Required fields are
    /// checked before any request state changes.
    /// </summary>
    private async Task SaveFormAsync()
    {
        if (!ValidateFormRequiredFields())
        {
            WpfMessageBox.Show(
                this,
                "Lütfen zorunlu alanları doldurun.",
                "Akıllı Çözüm Merkezi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var cancellationToken = ResetRequestCancellation();
        SetBusyState(true);
        btnSaveForm.IsEnabled = false;
        txtFormStatus.Text = _editingSolution == null ? "Çözüm gönderiliyor..." : "Güncelleniyor...";

        try
        {
            // Takes the file paths of the newly selected images once, and both branches use this
            // list.
            var selectedImagePaths = _selectedFormImages.Select(image => image.FilePath).ToList();

            if (_editingSolution == null)
            {
                var createRequest = BuildCreateRequest();
                if (selectedImagePaths.Count > 0)
                {
                    txtFormStatus.Text = "Görseller kontrol ediliyor...";
                    // Checks the images against the request's brand and model before the record is
                    // created, so a duplicate image stops the save without leaving a new record
                    // behind.
                    var duplicateResult = await _apiClient.CheckSolutionImagesAsync(
                        createRequest.Brand,
                        createRequest.Model,
                        selectedImagePaths,
                        _licenseToken,
                        cancellationToken);
                    if (duplicateResult.IsDuplicate)
                    {
                        WpfMessageBox.Show(
                            this,
                            duplicateResult.Message,
                            "Aynı Görsel Bulundu",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        txtFormStatus.Text = "Aynı model için bu görsel daha önce kullanılmış.";
                        // Returning here keeps the form open with its input, and the finally block
                        // re-enables the save button.
                        return;
                    }
                }

                // Images are uploaded after creation because the upload needs the new record's Id;
                // if the upload throws, the record already exists and the form stays open showing
                // the error.
                var created = await _apiClient.CreateSolutionAsync(createRequest, _licenseToken, cancellationToken);
                if (selectedImagePaths.Count > 0)
                {
                    txtFormStatus.Text = "Gorseller yukleniyor...";
                    await _apiClient.UploadSolutionImagesAsync(created.Id, selectedImagePaths, _licenseToken, cancellationToken);
                }

                WpfMessageBox.Show(
                    this,
                    "Çözüm kaydınız incelemeye gönderildi. Admin onayından sonra tüm lisanslı kullanıcılar tarafından görüntülenebilir.",
                    "Çözüm Ekle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                var updateRequest = BuildUpdateRequest();
                if (selectedImagePaths.Count > 0)
                {
                    txtFormStatus.Text = "Görseller kontrol ediliyor...";
                    var duplicateResult = await _apiClient.CheckSolutionImagesAsync(
                        updateRequest.Brand,
                        updateRequest.Model,
                        selectedImagePaths,
                        _licenseToken,
                        cancellationToken);
                    if (duplicateResult.IsDuplicate)
                    {
                        WpfMessageBox.Show(
                            this,
                            duplicateResult.Message,
                            "Aynı Görsel Bulundu",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        txtFormStatus.Text = "Aynı model için bu görsel daha önce kullanılmış.";
                        return;
                    }
                }

                // The update branch repeats the duplicate check, then uploads to the Id returned
                // by the update.
                var updated = await _apiClient.UpdateSolutionAsync(_editingSolution.Id, updateRequest, _licenseToken, cancellationToken);
                if (selectedImagePaths.Count > 0)
                {
                    txtFormStatus.Text = "Gorseller yukleniyor...";
                    await _apiClient.UploadSolutionImagesAsync(updated.Id, selectedImagePaths, _licenseToken, cancellationToken);
                }

                WpfMessageBox.Show(
                    this,
                    "Çözüm kaydınız güncellendi ve tekrar incelemeye gönderildi.",
                    "Çözüm Kaydını Düzenle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Only an update reloads a list: the search when the edit started from search
                // results, otherwise the personal or management list. Creating a record reloads
                // neither.
                if (_editingFromSearchResults)
                {
                    await SearchAsync();
                }
                else
                {
                    await LoadMySolutionsAsync();
                }
            }

            // Closing the form and clearing the edit state happen only after every step has
            // succeeded; on cancellation or an API error the form and its mode stay as they were.
            solutionFormOverlay.Visibility = Visibility.Collapsed;
            _editingSolution = null;
            _editingFromSearchResults = false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtFormStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtFormStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "Akıllı Çözüm Merkezi", ex);
        }
        finally
        {
            btnSaveForm.IsEnabled = true;
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Fills _mySolutions. Users who manage all solutions get a single search page of up to 250
    /// records using the current search filters, without the multi-page loop; other users get their
    /// own records.
    /// </summary>
    private async Task LoadMySolutionsAsync()
    {
        var cancellationToken = ResetRequestCancellation();
        SetBusyState(true);
        txtMySolutionsStatus.Text = "Kayıtlar yükleniyor...";

        try
        {
            var solutions = _canManageAllSolutions
                ? await _apiClient.SearchSolutionsAsync(BuildSearchRequest(250), _licenseToken, cancellationToken)
                : await _apiClient.GetMySolutionsAsync(_licenseToken, cancellationToken);
            // The list is cleared only after the request succeeds, so on an error the previous
            // rows stay visible.
            _mySolutions.Clear();
            foreach (var solution in solutions)
            {
                _mySolutions.Add(KnowledgeSearchWindow.MySolutionRow.From(solution));
            }

            txtMySolutionsStatus.Text = _mySolutions.Count == 0
                ? GetMySolutionsEmptyMessage()
                : $"{_mySolutions.Count} kayıt listelendi.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtMySolutionsStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtMySolutionsStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, GetMySolutionsDialogTitle(), ex);
        }
        finally
        {
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Dialog titles follow the same mode split as ConfigureManagementMode.
    /// </summary>
    private string GetMySolutionsDialogTitle()
    {
        return _canManageAllSolutions ? "Kayıt Yönetimi" : "Benim Kayıtlarım";
    }

    /// <summary>
    /// The empty-list message depends on the mode: managers see "no record matches the criteria",
    /// other users see "you have not created a record yet".
    /// </summary>
    private string GetMySolutionsEmptyMessage()
    {
        return _canManageAllSolutions
            ? "Kriterlere uygun çözüm kaydı bulunamadı."
            : "Henüz oluşturduğunuz bir çözüm kaydı bulunmuyor.";
    }
}
