/*
 * Handles the knowledge search window's events: search and detail actions, feedback, the create
 * and edit forms, five guide overlays (RSA, ISP, test point, ROM archive, dump), a shared image
 * viewer, image picking for the solution form, and mouse-wheel routing for nested scrollable
 * grids. Most handlers only pick an overlay to show and call a method such as SearchAsync or
 * SearchArchiveAsync. Only one guide overlay is visible at a time: each guide button shows its own
 * and collapses the other four and the image viewer. The viewer is shared by solution, ISP, test
 * point and RSA images. The _showing* flags and the selected entry and index fields decide which
 * image set the previous and next buttons walk, so every opener must set them before showing an
 * image.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class KnowledgeSearchWindow : Window
{
    /// <summary>
    /// The search button and the Enter key in the keyword box both call SearchAsync, so the two
    /// ways of searching behave the same.
    /// </summary>
    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
    }

    private async void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter starts a search, so typing in the box never sends a search for each
        // keystroke.
        if (e.Key != Key.Enter)
        {
            return;
        }

        await SearchAsync();
    }

    private async void BtnOpenDetail_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedDetailAsync();
    }

    private async void BtnEditSelectedSolution_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedSearchSolutionEditAsync();
    }

    private void BtnCloseDetail_Click(object sender, RoutedEventArgs e)
    {
        // Clears the reference to the shown solution as well as hiding the overlay, so the closed
        // detail view keeps no solution attached.
        _detailSolution = null;
        detailOverlay.Visibility = Visibility.Collapsed;
    }

    private async void BtnFeedbackSolved_Click(object sender, RoutedEventArgs e)
    {
        // The three feedback buttons differ only in the KnowledgeFeedbackResult value they pass to
        // SubmitDetailFeedbackAsync.
        await SubmitDetailFeedbackAsync(KnowledgeFeedbackResult.Solved);
    }

    private async void BtnFeedbackPartiallySolved_Click(object sender, RoutedEventArgs e)
    {
        await SubmitDetailFeedbackAsync(KnowledgeFeedbackResult.PartiallySolved);
    }

    private async void BtnFeedbackNotSolved_Click(object sender, RoutedEventArgs e)
    {
        await SubmitDetailFeedbackAsync(KnowledgeFeedbackResult.NotSolved);
    }

    private void BtnCreateSolution_Click(object sender, RoutedEventArgs e)
    {
        OpenCreateForm();
    }

    private async void BtnMySolutions_Click(object sender, RoutedEventArgs e)
    {
        // The overlay is made visible before the list loads, so it is already on screen while
        // LoadMySolutionsAsync runs.
        mySolutionsOverlay.Visibility = Visibility.Visible;
        await LoadMySolutionsAsync();
    }

    private async void BtnRsaGuide_Click(object sender, RoutedEventArgs e)
    {
        // Shows the RSA guide and collapses the other guide overlays and the image viewer, keeping
        // only one guide visible.
        rsaGuideOverlay.Visibility = Visibility.Visible;
        ispGuideOverlay.Visibility = Visibility.Collapsed;
        testPointGuideOverlay.Visibility = Visibility.Collapsed;
        engRomGuideOverlay.Visibility = Visibility.Collapsed;
        dumpGuideOverlay.Visibility = Visibility.Collapsed;
        rsaImageOverlay.Visibility = Visibility.Collapsed;

        // Entries are loaded only while the cached list is empty; later opens just filter the
        // cached entries again. If a load yields no entries, the next open loads again.
        if (_allRsaGuideEntries.Count == 0)
        {
            await LoadRsaGuideAsync();
        }
        else
        {
            ApplyRsaFilter();
        }
    }

    private void BtnIspGuide_Click(object sender, RoutedEventArgs e)
    {
        ispGuideOverlay.Visibility = Visibility.Visible;
        rsaGuideOverlay.Visibility = Visibility.Collapsed;
        testPointGuideOverlay.Visibility = Visibility.Collapsed;
        engRomGuideOverlay.Visibility = Visibility.Collapsed;
        dumpGuideOverlay.Visibility = Visibility.Collapsed;
        rsaImageOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnTestPointGuide_Click(object sender, RoutedEventArgs e)
    {
        testPointGuideOverlay.Visibility = Visibility.Visible;
        rsaGuideOverlay.Visibility = Visibility.Collapsed;
        ispGuideOverlay.Visibility = Visibility.Collapsed;
        engRomGuideOverlay.Visibility = Visibility.Collapsed;
        dumpGuideOverlay.Visibility = Visibility.Collapsed;
        rsaImageOverlay.Visibility = Visibility.Collapsed;
    }

    private async void BtnEngRomGuide_Click(object sender, RoutedEventArgs e)
    {
        // The ROM overlay uses whatever kind _romArchiveKind holds, while the dump overlay always
        // passes ArchiveLinkKind.Dump. The kind is selected before the search runs, so the search
        // matches the selected kind.
        SelectArchiveKind(_romArchiveKind);
        engRomGuideOverlay.Visibility = Visibility.Visible;
        rsaGuideOverlay.Visibility = Visibility.Collapsed;
        ispGuideOverlay.Visibility = Visibility.Collapsed;
        testPointGuideOverlay.Visibility = Visibility.Collapsed;
        dumpGuideOverlay.Visibility = Visibility.Collapsed;
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        await SearchArchiveAsync(_romArchiveKind);
    }

    private async void BtnDumpGuide_Click(object sender, RoutedEventArgs e)
    {
        SelectArchiveKind(ArchiveLinkKind.Dump);
        dumpGuideOverlay.Visibility = Visibility.Visible;
        rsaGuideOverlay.Visibility = Visibility.Collapsed;
        ispGuideOverlay.Visibility = Visibility.Collapsed;
        testPointGuideOverlay.Visibility = Visibility.Collapsed;
        engRomGuideOverlay.Visibility = Visibility.Collapsed;
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        await SearchArchiveAsync(ArchiveLinkKind.Dump);
    }

    private void BtnConfigArchive_Click(object sender, RoutedEventArgs e)
    {
        var configWindow = new UfsEmmcConfigWindow(_licenseToken);
        // Prefers this window as owner and falls back to the application's main window when this
        // one is hidden. Owner is set only when the candidate is visible, because WPF throws if
        // Owner is a window that has never been shown.
        var owner = IsVisible ? this : Application.Current?.MainWindow;
        if (owner?.IsVisible == true)
        {
            configWindow.Owner = owner;
        }

        // ShowDialog blocks here until the configuration window closes.
        configWindow.ShowDialog();
    }

    private async void GridResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedDetailAsync();
    }

    private void GridResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The as cast yields null both when nothing is selected and when the row is of another
        // type, and either case disables both buttons.
        var solution = gridResults.SelectedItem as KnowledgeSearchWindow.KnowledgeSolutionSearchRow;
        var hasSelection = solution is not null;
        btnOpenDetail.IsEnabled = hasSelection;
        // Editing needs a selection plus either the manage-all permission or the row's own CanEdit
        // flag. The ! relies on && skipping the right side when hasSelection is false.
        btnEditSelectedSolution.IsEnabled = hasSelection &&
                                            (_canManageAllSolutions || solution!.CanEdit);
    }

    private void BtnCloseForm_Click(object sender, RoutedEventArgs e)
    {
        // Resets the editing state along with hiding the form, so the next time the form opens it
        // has no earlier solution or search-results origin.
        solutionFormOverlay.Visibility = Visibility.Collapsed;
        _editingSolution = null;
        _editingFromSearchResults = false;
    }

    private void BtnCloseMySolutions_Click(object sender, RoutedEventArgs e)
    {
        mySolutionsOverlay.Visibility = Visibility.Collapsed;
    }

    private async void BtnRefreshMySolutions_Click(object sender, RoutedEventArgs e)
    {
        await LoadMySolutionsAsync();
    }

    private async void BtnEditMySolution_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedMySolutionEditAsync();
    }

    private async void GridMySolutions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedMySolutionEditAsync();
    }

    private void GridMySolutions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Editing from the user's own list needs a selected MySolutionRow and no permission check.
        btnEditMySolution.IsEnabled = gridMySolutions.SelectedItem is KnowledgeSearchWindow.MySolutionRow;
    }

    private async void BtnSaveForm_Click(object sender, RoutedEventArgs e)
    {
        await SaveFormAsync();
    }

    private void BtnCloseRsaGuide_Click(object sender, RoutedEventArgs e)
    {
        // The RSA, ISP and test point close buttons also hide the image viewer, which may be
        // showing an image from that guide. The ROM and dump close buttons hide only their own
        // overlay.
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        rsaGuideOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnCloseIspGuide_Click(object sender, RoutedEventArgs e)
    {
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        ispGuideOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnCloseTestPointGuide_Click(object sender, RoutedEventArgs e)
    {
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        testPointGuideOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnCloseEngRomGuide_Click(object sender, RoutedEventArgs e)
    {
        engRomGuideOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnCloseDumpGuide_Click(object sender, RoutedEventArgs e)
    {
        dumpGuideOverlay.Visibility = Visibility.Collapsed;
    }

    private async void BtnSearchIspGuide_Click(object sender, RoutedEventArgs e)
    {
        await SearchIspGuideAsync();
    }

    private async void BtnSearchTestPointGuide_Click(object sender, RoutedEventArgs e)
    {
        await SearchTestPointGuideAsync();
    }

    private async void BtnSearchEngRom_Click(object sender, RoutedEventArgs e)
    {
        // The Search and Refresh buttons of the ROM archive make the same call.
        await SearchArchiveAsync(_romArchiveKind);
    }

    private async void BtnRefreshEngRom_Click(object sender, RoutedEventArgs e)
    {
        await SearchArchiveAsync(_romArchiveKind);
    }

    private async void BtnSearchDump_Click(object sender, RoutedEventArgs e)
    {
        await SearchArchiveAsync(ArchiveLinkKind.Dump);
    }

    private async void BtnRefreshDump_Click(object sender, RoutedEventArgs e)
    {
        await SearchArchiveAsync(ArchiveLinkKind.Dump);
    }

    private async void IspFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SearchIspGuideAsync();
        }
    }

    private async void TestPointFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SearchTestPointGuideAsync();
        }
    }

    private async void EngRomFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SearchArchiveAsync(_romArchiveKind);
        }
    }

    private async void DumpFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SearchArchiveAsync(ArchiveLinkKind.Dump);
        }
    }

    private void GridIspGuide_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The ISP grid and the test point grid both hold IspPinoutGuideEntry rows.
        btnOpenIspImage.IsEnabled = gridIspGuide.SelectedItem is IspPinoutGuideEntry;
    }

    private void GridTestPointGuide_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        btnOpenTestPointImage.IsEnabled = gridTestPointGuide.SelectedItem is IspPinoutGuideEntry;
    }

    private void GridEngRomArchive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both archive grids share UpdateArchiveControls to update their buttons after a selection
        // change.
        UpdateArchiveControls();
    }

    private void GridDumpArchive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateArchiveControls();
    }

    private void GridIspGuide_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedIspImage();
    }

    private void GridTestPointGuide_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedTestPointImage();
    }

    private void GridEngRomArchive_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedEngRomDrive();
    }

    private void GridDumpArchive_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedDumpLink();
    }

    private void BtnOpenIspImage_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedIspImage();
    }

    private void BtnOpenTestPointImage_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedTestPointImage();
    }

    private void BtnOpenEngRomDrive_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedEngRomDrive();
    }

    private void BtnCopyEngRomLink_Click(object sender, RoutedEventArgs e)
    {
        // Copies only when the selected row is an EngRomArchiveEntry with a non-blank DriveUrl.
        // Otherwise nothing happens and the status text stays as it is.
        if (gridEngRomArchive.SelectedItem is EngRomArchiveEntry entry && !string.IsNullOrWhiteSpace(entry.DriveUrl))
        {
            Clipboard.SetText(entry.DriveUrl);
            txtEngRomStatus.Text = "İndirme bağlantısı kopyalandı.";
        }
    }

    private void BtnOpenDumpLink_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedDumpLink();
    }

    private void BtnCopyDumpLink_Click(object sender, RoutedEventArgs e)
    {
        // Same rule as the ROM copy button, using the dump entry's Url.
        if (gridDumpArchive.SelectedItem is DumpArchiveEntry entry && !string.IsNullOrWhiteSpace(entry.Url))
        {
            Clipboard.SetText(entry.Url);
            txtDumpStatus.Text = "Dump kaynak linki kopyalandi.";
        }
    }

    private async void BtnRefreshRsaGuide_Click(object sender, RoutedEventArgs e)
    {
        // Refresh always reloads by passing forceRefresh: true, while the guide button loads only
        // when the cache is empty.
        await LoadRsaGuideAsync(forceRefresh: true);
    }

    private void BtnApplyRsaFilter_Click(object sender, RoutedEventArgs e)
    {
        ApplyRsaFilter();
    }

    private void RsaFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyRsaFilter();
        }
    }

    private void GridRsaGuide_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        btnOpenRsaImage.IsEnabled = gridRsaGuide.SelectedItem is XiaomiRsaGuideEntry;
    }

    private void GridRsaGuide_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedRsaImage();
    }

    private void BtnOpenRsaImage_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedRsaImage();
    }

    private void BtnCloseRsaImage_Click(object sender, RoutedEventArgs e)
    {
        // Ends any pan in progress on the viewer's scroll viewer before hiding it. Clearing all
        // three mode flags makes previous and next fall back to RSA entry navigation.
        EndRsaImagePan(rsaImageScrollViewer);
        rsaImageOverlay.Visibility = Visibility.Collapsed;
        _showingSolutionImage = false;
        _showingIspImage = false;
        _showingTestPointImage = false;
    }

    private async void BtnPreviousRsaImage_Click(object sender, RoutedEventArgs e)
    {
        // Flags are checked in a fixed order: solution, then ISP, then test point, then RSA. At
        // index 0 the button does nothing, so there is no wrap-around to the last image.
        if (_showingSolutionImage)
        {
            if (_selectedSolutionImageIndex <= 0)
            {
                return;
            }

            _selectedSolutionImageIndex--;
            await ShowSolutionImageAsync(_selectedSolutionImageIndex);
            return;
        }

        if (_showingIspImage)
        {
            // A null entry also stops navigation, because there is no image list to index.
            if (_selectedIspEntry is null || _selectedIspImageIndex <= 0)
            {
                return;
            }

            _selectedIspImageIndex--;
            ShowIspImage(_selectedIspEntry, _selectedIspImageIndex);
            return;
        }

        if (_showingTestPointImage)
        {
            if (_selectedTestPointEntry is null || _selectedTestPointImageIndex <= 0)
            {
                return;
            }

            _selectedTestPointImageIndex--;
            ShowTestPointImage(_selectedTestPointEntry, _selectedTestPointImageIndex);
            return;
        }

        if (_selectedRsaEntry is null || _selectedRsaImageIndex <= 0)
        {
            return;
        }

        _selectedRsaImageIndex--;
        ShowRsaImage(_selectedRsaEntry, _selectedRsaImageIndex);
    }

    private async void BtnNextRsaImage_Click(object sender, RoutedEventArgs e)
    {
        if (_showingSolutionImage)
        {
            // The last valid index is Count - 1. For example, with 3 images and index 2 the button
            // returns. With an empty list the limit is -1, so any index returns.
            if (_selectedSolutionImageIndex >= _activeSolutionImages.Count - 1)
            {
                return;
            }

            _selectedSolutionImageIndex++;
            await ShowSolutionImageAsync(_selectedSolutionImageIndex);
            return;
        }

        if (_showingIspImage)
        {
            // Same upper bound, taken from the selected ISP entry's ImageUrls.
            if (_selectedIspEntry is null || _selectedIspImageIndex >= _selectedIspEntry.ImageUrls.Count - 1)
            {
                return;
            }

            _selectedIspImageIndex++;
            ShowIspImage(_selectedIspEntry, _selectedIspImageIndex);
            return;
        }

        if (_showingTestPointImage)
        {
            if (_selectedTestPointEntry is null || _selectedTestPointImageIndex >= _selectedTestPointEntry.ImageUrls.Count - 1)
            {
                return;
            }

            _selectedTestPointImageIndex++;
            ShowTestPointImage(_selectedTestPointEntry, _selectedTestPointImageIndex);
            return;
        }

        // RSA navigation is the default when no other mode flag is set.
        if (_selectedRsaEntry is null || _selectedRsaImageIndex >= _selectedRsaEntry.ImageUrls.Count - 1)
        {
            return;
        }

        _selectedRsaImageIndex++;
        ShowRsaImage(_selectedRsaEntry, _selectedRsaImageIndex);
    }

    private void BtnZoomOutRsaImage_Click(object sender, RoutedEventArgs e)
    {
        // Zoom moves in steps of 0.25, for example 1 to 0.75 here or 1 to 1.25 with zoom in. Any
        // limit on the range is left to SetRsaImageZoom.
        SetRsaImageZoom(_rsaImageZoom - 0.25);
    }

    private void BtnResetRsaImageZoom_Click(object sender, RoutedEventArgs e)
    {
        // Puts the viewer back at 1, the same zoom each image opens with.
        SetRsaImageZoom(1);
    }

    private void BtnZoomInRsaImage_Click(object sender, RoutedEventArgs e)
    {
        SetRsaImageZoom(_rsaImageZoom + 0.25);
    }

    private void BtnAddSolutionImage_Click(object sender, RoutedEventArgs e)
    {
        using System.Windows.Forms.OpenFileDialog dialog = new()
        {
            Title = "Cozum gorseli sec",
            Filter = "Gorsel dosyalari|*.jpg;*.jpeg;*.png;*.webp|Tum dosyalar|*.*",
            Multiselect = true
        };

        // Failures in showing the dialog or adding files end up in the catch and appear as a
        // warning instead of leaving the handler.
        try
        {
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            foreach (var fileName in dialog.FileNames)
            {
                // The cap of 3 counts images already in the list. For example, with 2 already
                // picked and 3 chosen, the first is added, then a message appears and the rest are
                // dropped.
                if (_selectedFormImages.Count >= 3)
                {
                    MessageBox.Show(this, "En fazla 3 gorsel eklenebilir.", "Akilli Cozum Merkezi", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }

                // A path already in the list, compared without regard to case, is skipped silently
                // and does not use up a slot under the cap.
                if (_selectedFormImages.Any(image => string.Equals(image.FilePath, fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _selectedFormImages.Add(new SelectedKnowledgeImage(fileName));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Gorsel secme penceresi acilamadi: " + ex.Message, "Akilli Cozum Merkezi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnClearSolutionImages_Click(object sender, RoutedEventArgs e)
    {
        // Removes every picked image, annotated ones included.
        _selectedFormImages.Clear();
    }

    private void BtnAnnotateSolutionImage_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern accepts only a FrameworkElement whose DataContext is a
        // SelectedKnowledgeImage, such as a button inside a list item template.
        if (sender is not FrameworkElement { DataContext: SelectedKnowledgeImage image })
        {
            return;
        }

        var window = new KnowledgeImageAnnotationWindow(image.FilePath);
        SetDialogOwner(window);
        // Cancelling, or getting a blank SavedImagePath, leaves the image entry unchanged.
        if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.SavedImagePath))
        {
            return;
        }

        // The entry now points at the annotated copy. Items.Refresh re-renders the list so the new
        // path and annotated flag are displayed.
        image.FilePath = window.SavedImagePath;
        image.IsAnnotated = true;
        listFormImages.Items.Refresh();
    }

    private async void BtnOpenSolutionImage_Click(object sender, RoutedEventArgs e)
    {
        // The click, preview button-up, preview button-down and thumbnail button-up handlers all
        // use this opener and mark the event handled, so it stops routing here.
        await OpenSolutionImageFromSourceAsync(sender);
        e.Handled = true;
    }

    private async void SolutionImageButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        await OpenSolutionImageFromSourceAsync(sender);
        e.Handled = true;
    }

    private async void SolutionImageButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        await OpenSolutionImageFromSourceAsync(sender);
        e.Handled = true;
    }

    private async void SolutionThumbnail_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        await OpenSolutionImageFromSourceAsync(sender);
        e.Handled = true;
    }

    private async Task OpenSolutionImageFromSourceAsync(object source)
    {
        // The clicked element may be a nested part of the template, so the image is looked up from
        // the click source upward.
        var image = ResolveSolutionImageFromClickSource(source as DependencyObject);
        if (image is null)
        {
            return;
        }

        // IndexOf looks for the object itself in _detailImages. If that fails, a match by Id is
        // tried, unless Id is Guid.Empty.
        var index = _detailImages.IndexOf(image);
        if (index < 0 && image.Id != Guid.Empty)
        {
            index = _detailImages.ToList().FindIndex(item => item.Id == image.Id);
        }

        // An image that is not in the current detail list opens nothing.
        if (index < 0)
        {
            return;
        }

        // Switches the viewer into solution mode. The ISP, test point and RSA selections are
        // cleared so previous and next walk only the solution images.
        _showingSolutionImage = true;
        _showingIspImage = false;
        _showingTestPointImage = false;
        _selectedIspEntry = null;
        _selectedTestPointEntry = null;
        // ToList makes a separate list, so navigation runs over a fixed set even if _detailImages
        // changes later.
        _activeSolutionImages = _detailImages.ToList();
        _selectedSolutionImageIndex = index;
        _selectedRsaEntry = null;
        ShowImageOverlayAboveGuides();
        await ShowSolutionImageAsync(_selectedSolutionImageIndex);
        // The zoom is reset after the image is shown, so each newly opened image starts at 1.
        SetRsaImageZoom(1);
    }

    private void ShowImageOverlayAboveGuides()
    {
        // The Z-indexes are fixed: overlays take 50 to 69 and the image viewer 500. This keeps the
        // viewer above any open overlay, whatever their order in the markup.
        rsaImageOverlay.Visibility = Visibility.Visible;
        Panel.SetZIndex(detailOverlay, 50);
        Panel.SetZIndex(mySolutionsOverlay, 55);
        Panel.SetZIndex(solutionFormOverlay, 60);
        Panel.SetZIndex(rsaGuideOverlay, 65);
        Panel.SetZIndex(ispGuideOverlay, 66);
        Panel.SetZIndex(testPointGuideOverlay, 67);
        Panel.SetZIndex(dumpGuideOverlay, 68);
        Panel.SetZIndex(engRomGuideOverlay, 69);
        Panel.SetZIndex(rsaImageOverlay, 500);
        // UpdateLayout forces a layout pass, so BringIntoView and Focus act on the now-visible
        // overlay.
        rsaImageOverlay.UpdateLayout();
        rsaImageOverlay.BringIntoView();
        rsaImageOverlay.Focus();
    }

    private static KnowledgeSolutionImageResponse? ResolveSolutionImageFromClickSource(DependencyObject? source)
    {
        // Walks from the click source up the visual tree. At each level it checks Tag, then a
        // Button's CommandParameter, then DataContext, and the first match wins. A null source or
        // no match yields null.
        while (source is not null)
        {
            if (source is FrameworkElement element && element.Tag is KnowledgeSolutionImageResponse tagImage)
            {
                return tagImage;
            }

            if (source is Button { CommandParameter: KnowledgeSolutionImageResponse commandImage })
            {
                return commandImage;
            }

            if (source is FrameworkElement frameworkElement && frameworkElement.DataContext is KnowledgeSolutionImageResponse dataContextImage)
            {
                return dataContextImage;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject parent)
    {
        // Depth-first, parent-before-children search. It returns the first ScrollViewer found,
        // such as the one inside a grid's template.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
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

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject source)
    {
        // Starts at the parent, so the source itself is never returned even if it is a
        // ScrollViewer.
        var parent = VisualTreeHelper.GetParent(source);
        while (parent is not null)
        {
            if (parent is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    private static void ScrollViewerByWheel(ScrollViewer scrollViewer, int delta)
    {
        // Each wheel event moves a fixed 22 units whatever its size, and a positive delta (wheel
        // up) scrolls up. For example, offset 10 scrolled up gives -12, clamped to 0. With
        // ScrollableHeight 100 at offset 100, scrolling down gives 122, clamped to 100.
        var direction = delta > 0 ? -1 : 1;
        var target = scrollViewer.VerticalOffset + (direction * 22);
        target = Math.Max(0, Math.Min(target, scrollViewer.ScrollableHeight));
        scrollViewer.ScrollToVerticalOffset(target);
    }

    private void ScrollableGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject dependencyObject)
        {
            return;
        }

        // The inner scroll viewer takes the wheel while it can still move that way. At its top or
        // bottom edge the event falls through to the enclosing ScrollViewer, so the page keeps
        // scrolling.
        var scrollViewer = FindDescendantScrollViewer(dependencyObject);
        if (scrollViewer is not null && scrollViewer.ScrollableHeight > 0)
        {
            var canScrollUp = e.Delta > 0 && scrollViewer.VerticalOffset > 0;
            var canScrollDown = e.Delta < 0 && scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;
            if (canScrollUp || canScrollDown)
            {
                ScrollViewerByWheel(scrollViewer, e.Delta);
                e.Handled = true;
                return;
            }
        }

        // The enclosing viewer is searched from the sender upward, and the event is marked handled
        // only if one is found.
        var outerScrollViewer = FindAncestorScrollViewer(dependencyObject);
        if (outerScrollViewer is not null)
        {
            ScrollViewerByWheel(outerScrollViewer, e.Delta);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Modal version: scrolls only the inner viewer and always marks the event handled, even when
    /// nothing moves. The wheel therefore never reaches the content behind the modal overlay.
    /// </summary>
    private void ModalScrollableGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is DependencyObject dependencyObject)
        {
            var scrollViewer = FindDescendantScrollViewer(dependencyObject);
            if (scrollViewer is not null && scrollViewer.ScrollableHeight > 0)
            {
                ScrollViewerByWheel(scrollViewer, e.Delta);
            }
        }

        e.Handled = true;
    }
}
