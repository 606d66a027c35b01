/*
 * Code-behind for a WPF window that searches a knowledge base of repair solutions and browses
 * shared download archives of two kinds: a ROM kind held in _romArchiveKind, and Dump. The
 * constructor binds observable collections to the grids and builds the grid columns in code, so
 * later changes to a collection show up without rebinding. Edit and delete of archive links are
 * open only to managers. Each archive kind may have one pending server request at a time, tracked
 * in _archiveRequests, and UpdateArchiveControls enables buttons from that state and from
 * _isKnowledgeBusy. Closing the window cancels all pending requests and sets _archivesClosed, so
 * late replies are ignored.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;
using Forms = System.Windows.Forms;

namespace SelriZa.UI.Views;

public partial class KnowledgeSearchWindow : Window
{
    /// <summary>
    /// One service instance serves the whole window and is also handed to the edit dialog, so edits
    /// and deletes go through the same object.
    /// </summary>
    private readonly SharedArchiveService _sharedArchiveService =
        new(null);
    /// <summary>
    /// Entries keyed by id; an edit overwrites the entry stored under its id and a delete removes
    /// it before RenderArchive is called.
    /// </summary>
    private readonly Dictionary<Guid, ArchiveLinkEntry> _sharedArchiveEntries =
        new();
    /// <summary>
    /// Holds at most one pending request per archive kind. A present key means that kind is busy,
    /// which blocks edit and delete and disables its buttons. The stored source is also the
    /// identity that IsCurrentArchiveRequest compares against.
    /// </summary>
    private readonly Dictionary<ArchiveLinkKind, CancellationTokenSource> _archiveRequests =
        new();

    private readonly KnowledgeApiClient _apiClient = new();
    private readonly XiaomiRsaGuideService _rsaGuideService = new();
    private readonly IspPinoutGuideService _ispGuideService = new();
    private readonly TestPointGuideService _testPointGuideService = new();
    private readonly EngRomArchiveService _engRomArchiveService = new();
    private readonly DumpArchiveService _dumpArchiveService = new();
    /// <summary>
    /// Each collection is set as an ItemsSource in the constructor, so grids follow Add and Remove
    /// calls directly.
    /// </summary>
    private readonly ObservableCollection<KnowledgeSolutionSearchRow> _results = new();
    private readonly ObservableCollection<MySolutionRow> _mySolutions = new();
    private readonly ObservableCollection<XiaomiRsaGuideEntry> _rsaGuideEntries = new();
    private readonly ObservableCollection<IspPinoutGuideEntry> _ispGuideEntries = new();
    private readonly ObservableCollection<IspPinoutGuideEntry> _testPointGuideEntries = new();
    private readonly ObservableCollection<EngRomArchiveEntry> _engRomEntries = new();
    private readonly ObservableCollection<DumpArchiveEntry> _dumpEntries = new();
    private readonly ObservableCollection<KnowledgeSolutionImageResponse> _detailImages = new();
    private readonly ObservableCollection<KnowledgeSolutionImageResponse> _existingFormImages = new();
    private readonly ObservableCollection<SelectedKnowledgeImage> _selectedFormImages = new();
    private IReadOnlyList<XiaomiRsaGuideEntry> _allRsaGuideEntries = Array.Empty<XiaomiRsaGuideEntry>();
    private IReadOnlyList<KnowledgeSolutionImageResponse> _activeSolutionImages = Array.Empty<KnowledgeSolutionImageResponse>();
    private double _rsaImageZoom = 1.0;

    /// <summary>
    /// The token and the management flag are stored before InitializeComponent, so any handler
    /// raised while the XAML loads already sees them.
    /// </summary>
    public KnowledgeSearchWindow(string licenseToken, bool canManageAllSolutions = false)
    {
        _licenseToken = licenseToken;
        _canManageAllSolutions = canManageAllSolutions;
        InitializeComponent();
        DisplayLayoutHelper.ApplyAdaptiveWindowSize(
            this,
            preferredWidth: 1240,
            preferredHeight: 760,
            minimumWidth: 760,
            minimumHeight: 520,
            0.96);
        // Columns are built before ItemsSource is assigned, because ConfigureGridColumns turns off
        // auto-generation and clears the column list.
        ConfigureSolutionGrids();
        gridResults.ItemsSource = _results;
        gridMySolutions.ItemsSource = _mySolutions;
        gridRsaGuide.ItemsSource = _rsaGuideEntries;
        gridIspGuide.ItemsSource = _ispGuideEntries;
        gridTestPointGuide.ItemsSource = _testPointGuideEntries;
        gridEngRomArchive.ItemsSource = _engRomEntries;
        gridDumpArchive.ItemsSource = _dumpEntries;
        listDetailImages.ItemsSource = _detailImages;
        listFormImages.ItemsSource = _selectedFormImages;
        listExistingFormImages.ItemsSource = _existingFormImages;
        InitializeFormOptions();
        ConfigureManagementMode();
        RefreshEngRomArchiveStatus(true);
        RefreshDumpArchiveStatus(true);
        ConfigureArchiveNavigation();
    }
        /// <summary>
        /// Opens the edit dialog for the selected shared entry. This only runs for managers, only
        /// when no request of this kind is pending, and only with a selection. A cancelled dialog
        /// or a null CreatedEntry leaves everything unchanged.
        /// </summary>
        private void EditArchiveLink(ArchiveLinkKind kind)
    {
        if (!_canManageAllSolutions ||
            _archiveRequests.ContainsKey(kind))
        {
            return;
        }

        var selected = SelectedSharedArchive(kind);
        if (selected is null)
        {
            return;
        }

        var window = new ArchiveLinkCreateWindow(
            kind,
            _licenseToken,
            _sharedArchiveService,
            selected);
        SetDialogOwner(window);
        if (window.ShowDialog() != true || window.CreatedEntry is null)
        {
            return;
        }

        var entry = window.CreatedEntry;
        // The returned entry replaces the cached one under the same id, so the list picks up the
        // edited values.
        _sharedArchiveEntries[entry.Id] = entry;
        // Every kind other than Dump is treated as the ROM archive and uses the txtEngRom filter
        // boxes.
        if (kind != ArchiveLinkKind.Dump)
        {
            // All other filters are cleared and only the edited model is entered, so the redraw
            // narrows the list to that model.
            txtEngRomBrand.Text = txtEngRomCodename.Text =
                txtEngRomKeyword.Text = string.Empty;
            txtEngRomModel.Text = entry.Model;
        }
        else
        {
            txtDumpBrand.Text = txtDumpCodename.Text = txtDumpKeyword.Text =
                txtDumpMemoryType.Text = txtDumpFileType.Text = string.Empty;
            txtDumpModel.Text = entry.Model;
        }

        RenderArchive(kind);
        SetArchiveStatus(kind, "Kayıt güncellendi. Durum: " + entry.SharingStatus);
        UpdateArchiveControls();
    }
    /// <summary>
    /// Deletes the selected shared entry after a confirmation whose default answer is No. Only
    /// managers can run it, and only while no request of this kind is pending.
    /// </summary>
    private async Task DeleteArchiveLinkAsync(ArchiveLinkKind kind)
    {
        if (!_canManageAllSolutions ||
            _archiveRequests.ContainsKey(kind))
        {
            return;
        }

        var selected = SelectedSharedArchive(kind);
        if (selected is null)
        {
            return;
        }

        var answer = MessageBox.Show(this,
            $"Model: {selected.Model}\nAçıklama: {selected.Description}\nBağlantı: {selected.Url}\n\nBu ortak arşiv kaydı kalıcı olarak silinsin mi?",
            "Arşiv Kaydını Sil", MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // The request times out after 30 seconds. It is registered before the await, so
        // UpdateArchiveControls disables this kind's buttons for the duration of the call.
        var request = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _archiveRequests[kind] = request;
        SetArchiveStatus(kind, "Kayıt sunucudan siliniyor...");
        UpdateArchiveControls();
        try
        {
            await _sharedArchiveService.DeleteAsync(
                selected.Id, _licenseToken, request.Token);
            // If the window closed or the request was replaced while awaiting, the dictionary no
            // longer holds this source and the reply is dropped.
            if (!IsCurrentArchiveRequest(kind, request))
            {
                return;
            }
            _sharedArchiveEntries.Remove(selected.Id);
            // ToList takes a snapshot first, because removing items from an ObservableCollection
            // while enumerating it throws.
            foreach (var row in _results.Where(row => row.Id == selected.Id).ToList())
            {
                _results.Remove(row);
            }

            foreach (var row in _mySolutions
                         .Where(row => row.Solution.Id == selected.Id)
                         .ToList())
            {
                _mySolutions.Remove(row);
            }

            RenderArchive(kind);
            SetArchiveStatus(kind, "Ortak arşiv kaydı kalıcı olarak silindi.");
        }
        catch (OperationCanceledException)
        {
            if (!_archivesClosed)
            {
                SetArchiveStatus(
                    kind,
                    "Silme yanıtı alınamadı. Yenile ile kayıt durumunu kontrol edin.");
            }
        }
        catch (KnowledgeApiException exception)
        {
            if (!_archivesClosed)
            {
                SetArchiveStatus(kind, exception.Message);
            }
        }
        finally
        {
            // Cleanup runs only while the dictionary still holds this exact source. After a close,
            // CancelArchiveRequests has already cancelled, disposed and cleared it.
            if (IsCurrentArchiveRequest(kind, request))
            {
                _archiveRequests.Remove(kind);
                UpdateArchiveControls();
                request.Dispose();
            }
        }
    }
    /// <summary>
    /// Recomputes enabled and visible state of the archive buttons. It is called after every
    /// request change and selection change in the edit and delete paths.
    /// </summary>
    private void UpdateArchiveControls()
    {
        // Returns early while any of these named buttons is still null, which is the case before
        // InitializeComponent has created them.
        if (btnAddEngRom is null ||
            btnAddDump is null ||
            btnOpenEngRomDrive is null ||
            btnOpenDumpLink is null ||
            btnEditEngRom is null ||
            btnDeleteEngRom is null ||
            btnEditDump is null ||
            btnDeleteDump is null)
        {
            return;
        }

        // A kind counts as idle only when no knowledge search is busy and that kind has no pending
        // request. For example, a pending Dump delete disables the Dump buttons but leaves the ROM
        // buttons enabled.
        var romIdle = !_isKnowledgeBusy &&
                      !_archiveRequests.ContainsKey(_romArchiveKind);
        var dumpIdle = !_isKnowledgeBusy &&
                       !_archiveRequests.ContainsKey(ArchiveLinkKind.Dump);
        btnRefreshEngRom.IsEnabled = btnAddEngRom.IsEnabled = btnSearchEngRom.IsEnabled = romIdle;
        btnRefreshDump.IsEnabled = btnAddDump.IsEnabled = btnSearchDump.IsEnabled = dumpIdle;

        var selectedRom = gridEngRomArchive.SelectedItem as EngRomArchiveEntry;
        var selectedDump = gridDumpArchive.SelectedItem as DumpArchiveEntry;
        // Open and copy need an idle kind, a selected row, and a URL that TryGetDownloadUri
        // accepts.
        var hasRomDownload = romIdle &&
                             selectedRom is not null &&
                             SharedArchiveService.TryGetDownloadUri(
                                 selectedRom.DriveUrl,
                                 out _);
        var hasDumpDownload = dumpIdle &&
                              selectedDump is not null &&
                              SharedArchiveService.TryGetDownloadUri(
                                  selectedDump.Url,
                                  out _);
        btnOpenEngRomDrive.IsEnabled = btnCopyEngRomLink.IsEnabled =
            hasRomDownload;
        btnOpenDumpLink.IsEnabled = btnCopyDumpLink.IsEnabled =
            hasDumpDownload;
        foreach (var panel in new[]
        {
            engArchiveCategories,
            dumpArchiveCategories
        })
        {
            // Unlike the buttons, both category panels lock while a request of either kind is
            // pending, because Count covers all kinds.
            panel.IsEnabled = !_isKnowledgeBusy && _archiveRequests.Count == 0;
        }

        // Non-managers never see edit or delete. Managers get them enabled only when the kind is
        // idle and a shared entry is selected.
        var managementVisibility =
            _canManageAllSolutions ? Visibility.Visible : Visibility.Collapsed;
        btnEditEngRom.Visibility = btnDeleteEngRom.Visibility =
            btnEditDump.Visibility = btnDeleteDump.Visibility = managementVisibility;
        btnEditEngRom.IsEnabled = btnDeleteEngRom.IsEnabled =
            romIdle && SelectedSharedArchive(_romArchiveKind) is not null;
        btnEditDump.IsEnabled = btnDeleteDump.IsEnabled =
            dumpIdle && SelectedSharedArchive(ArchiveLinkKind.Dump) is not null;
    }
    private void OpenSelectedEngRomDrive()
    {
        if (gridEngRomArchive.SelectedItem is EngRomArchiveEntry entry)
        {
            OpenArchiveLink(
                entry.DriveUrl,
                ArchiveLinkKinds.Category(_romArchiveKind) + " İndir");
        }
    }

    private void OpenSelectedDumpLink()
    {
        if (gridDumpArchive.SelectedItem is DumpArchiveEntry entry)
        {
            OpenArchiveLink(entry.Url, "UFS/eMMC Dump İndir");
        }
    }

    /// <summary>
    /// The URL is first checked with TryGetDownloadUri; the warning names http/https links. It is
    /// then trimmed and started through the shell, so the system's default handler opens it. Any
    /// failure to start is shown as a warning and not rethrown.
    /// </summary>
    private void OpenArchiveLink(string url, string title)
    {
        if (!SharedArchiveService.TryGetDownloadUri(url, out _))
        {
            MessageBox.Show(this, "Geçerli bir http/https indirme bağlantısı bulunamadı.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url.Trim()) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Bağlantı açılamadı: " + exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets _archivesClosed before cancelling so that pending deletes do not write status after
    /// their catch blocks run. It then cancels and disposes each source and empties the dictionary,
    /// so any later IsCurrentArchiveRequest check returns false.
    /// </summary>
    private void CancelArchiveRequests()
    {
        _archivesClosed = true;
        foreach (var request in _archiveRequests.Values)
        {
            request.Cancel();
            request.Dispose();
        }

        _archiveRequests.Clear();
    }

    private void ConfigureSolutionGrids()
    {
        ConfigureSearchResultsGrid();
        // The widths are pixels, except Arıza Başlığı, whose width of 1 is a star weight that
        // takes the remaining space.
        ConfigureGridColumns(
            gridMySolutions,
            new GridColumnDefinition("Marka", "Brand", 95, false),
            new GridColumnDefinition("Model", "Model", 115, false),
            new GridColumnDefinition("Arıza Başlığı", "IssueTitle", 1, true),
            new GridColumnDefinition("Kategori", "IssueCategory", 135, false),
            new GridColumnDefinition("Onay", "ApprovalStatusText", 135, false),
            new GridColumnDefinition("Risk", "RiskLevelText", 95, false),
            new GridColumnDefinition("Sonuç", "ResultStatusText", 125, false),
            new GridColumnDefinition("Tarih", "CreatedAtText", 140, false));
    }

        /// <summary>
        /// Uses a single template column whose header and cells are each seven-column grids with
        /// matching widths, so header labels line up over the cell values. The fixed columns total
        /// 110+140+170+110+140+150 = 820, so at the 1300 minimum width the star title column gets
        /// 480.
        /// </summary>
        private void ConfigureSearchResultsGrid()
    {
        gridResults.AutoGenerateColumns = false;
        gridResults.HeadersVisibility = DataGridHeadersVisibility.Column;
        gridResults.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        gridResults.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        gridResults.Columns.Clear();

        // The new style is based on the current header style and stretches the header content, so
        // the header grid spans the full column instead of shrinking to its text.
        var headerStyle = new Style(
            typeof(DataGridColumnHeader),
            gridResults.ColumnHeaderStyle);
        headerStyle.Setters.Add(new Setter(
            Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Stretch));
        gridResults.ColumnHeaderStyle = headerStyle;

        gridResults.Columns.Add(new DataGridTemplateColumn
        {
            Header = CreateSearchResultsHeader(),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 1300,
            CellTemplate = CreateSearchResultsRowTemplate()
        });
    }

    private static Grid CreateSearchResultsHeader()
    {
        var header = CreateSearchResultsGridShell();
        AddHeaderText(header, "Marka", 0);
        AddHeaderText(header, "Model", 1);
        AddHeaderText(header, "Arıza Başlığı", 2);
        AddHeaderText(header, "Arıza Kategorisi", 3);
        AddHeaderText(header, "Risk", 4);
        AddHeaderText(header, "Sonuç", 5);
        AddHeaderText(header, "Tarih", 6);
        return header;
    }

    /// <summary>
    /// Builds the cell template from a XAML string. Its column widths must stay equal to those in
    /// CreateSearchResultsGridShell or headers and cells will drift apart. The text colour #E5EDF7
    /// is RGB 229,237,247, the same colour used in CreateGridTextElementStyle.
    /// </summary>
    private static DataTemplate CreateSearchResultsRowTemplate()
    {
        return (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid MinWidth="1300" Height="36">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="110"/>
                        <ColumnDefinition Width="140"/>
                        <ColumnDefinition Width="*"/>
                        <ColumnDefinition Width="170"/>
                        <ColumnDefinition Width="110"/>
                        <ColumnDefinition Width="140"/>
                        <ColumnDefinition Width="150"/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column="0" Text="{Binding Brand}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="1" Text="{Binding Model}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="2" Text="{Binding IssueTitle}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="3" Text="{Binding IssueCategory}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="4" Text="{Binding RiskLevelText}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="5" Text="{Binding ResultStatusText}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Grid.Column="6" Text="{Binding CreatedAtText}" Foreground="#E5EDF7" VerticalAlignment="Center" Margin="8,0" TextTrimming="CharacterEllipsis"/>
                </Grid>
            </DataTemplate>
            """);
    }

    /// <summary>
    /// Creates the header grid. It mirrors the template's 1300 minimum width and seven column
    /// widths, with column 2 as the star column.
    /// </summary>
    private static Grid CreateSearchResultsGridShell()
    {
        var grid = new Grid { MinWidth = 1300 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        return grid;
    }

    /// <summary>
    /// Places one semi-bold, ellipsis-trimmed label in the given column of the header grid.
    /// </summary>
    private static void AddHeaderText(Grid grid, string text, int column)
    {
        var header = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(221, 231, 243)),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(header, column);
        grid.Children.Add(header);
    }
    /// <summary>
    /// Replaces the grid's columns with text columns. Width is a star weight when IsStar is set,
    /// otherwise pixels. A null value or a failed binding shows the placeholder text instead of an
    /// empty cell.
    /// </summary>
    private void ConfigureGridColumns(
        DataGrid grid,
        params GridColumnDefinition[] columns)
    {
        grid.AutoGenerateColumns = false;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        grid.Columns.Clear();

        foreach (var column in columns)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new System.Windows.Data.Binding(column.BindingPath)
                {
                    FallbackValue = "Belirtilmemiş",
                    TargetNullValue = "Belirtilmemiş"
                },
                Width = column.IsStar
                    ? new DataGridLength(column.Width, DataGridLengthUnitType.Star)
                    : new DataGridLength(column.Width),
                ElementStyle = CreateGridTextElementStyle(column.BindingPath)
            });
        }
    }

    /// <summary>
    /// The tooltip binds to the same path as the cell, so text cut off by the ellipsis can still be
    /// read in full.
    /// </summary>
    private static Style CreateGridTextElementStyle(string bindingPath)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(
            TextBlock.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(229, 237, 247))));
        style.Setters.Add(new Setter(
            TextBlock.VerticalAlignmentProperty,
            VerticalAlignment.Center));
        style.Setters.Add(new Setter(
            TextBlock.TextTrimmingProperty,
            TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(
            TextBlock.TextWrappingProperty,
            TextWrapping.NoWrap));
        style.Setters.Add(new Setter(
            TextBlock.MarginProperty,
            new Thickness(8, 0, 8, 0)));
        style.Setters.Add(new Setter(
            TextBlock.ToolTipProperty,
            new System.Windows.Data.Binding(bindingPath)));
        return style;
    }
    /// <summary>
    /// Loaded can be raised more than once for a WPF element, so the flag ensures the first search
    /// starts only once.
    /// </summary>
    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialSearchStarted)
        {
            return;
        }

        _initialSearchStarted = true;
        await SearchAsync();
    }

    /// <summary>
    /// Cancels archive requests before the search token source, so pending deletes see
    /// _archivesClosed set before their cancellation lands.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        CancelArchiveRequests();
        _requestCancellationTokenSource?.Cancel();
        _requestCancellationTokenSource?.Dispose();
        base.OnClosed(e);
    }

    private void BtnPartCompatibility_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // Uses this window as owner when it is shown, otherwise this window's own owner or the
            // main window.
            var owner = IsVisible
                ? this
                : Owner ?? Application.Current?.MainWindow;
            var window = new PartCompatibilityWindow(
                _canManageAllSolutions, null);
            // Owner is assigned only to a visible window, because WPF throws when the owner window
            // has not been shown. Without an owner the dialog still opens.
            if (owner?.IsVisible == true)
            {
                window.Owner = owner;
            }

            window.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message,
                "Parça Uyumluluk Rehberi", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
