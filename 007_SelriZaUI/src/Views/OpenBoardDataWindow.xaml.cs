/*
 * Window for comparing a user's own board measurements against reference readings, taken from a
 * board catalog and files supplied by `OpenBoardDataService` or from a local file. The catalog
 * fills a searchable board list. A loaded document becomes `_rows`, shown through a filterable
 * view in the grid. Comparing fills each entered row's result and builds a text report that can be
 * saved. Any edit to a measurement, condition or threshold drops that report. Service and file
 * work runs through `RunBusyAsync`, which disables the window and passes a token that is cancelled
 * when the window closes. Each continuation checks `_closed` before touching controls.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using Microsoft.Win32;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;
using SelriZa.UI.Tools;

namespace SelriZa.UI.Views;

public partial class OpenBoardDataWindow : Window
{
    /// <summary>
    /// Owns the token handed to every busy operation; `OnClosed` cancels and disposes it, so
    /// pending service or file calls stop with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly OpenBoardDataService _service;
    private readonly ObservableCollection<BoardMeasurementRow> _rows = new();
    /// <summary>
    /// Full catalog from the last load; `FilterBoards` narrows it for the combo box without
    /// changing it.
    /// </summary>
    private IReadOnlyList<OpenBoardDataBoard> _boards = Array.Empty<OpenBoardDataBoard>();
    private ICollectionView? _view;
    private OpenBoardDataDocument? _document;
    /// <summary>
    /// Origin label for the loaded document, repeated in the report header.
    /// </summary>
    private string _provenance = string.Empty;
    /// <summary>
    /// Text of the last comparison report. It is null whenever no current comparison exists, and
    /// that blocks report export.
    /// </summary>
    private string? _report;
    private bool _busy, _closed;

    public OpenBoardDataWindow(string deviceModel = "", OpenBoardDataService? service = null)
    {
        // Without an injected service, one is built with both constructor arguments null.
        _service = service ?? new(null, null);
        InitializeComponent();
        DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 1240, 850, 900, 620, 0.96);
        txtDeviceContext.Text = string.IsNullOrWhiteSpace(deviceModel)
            ? "Kartı seçin, referansları yükleyin ve kendi ölçümlerinizi girin."
            : "Analiz ekranındaki model: " + deviceModel + ". Kaynak kartı ayrıca doğrulayın.";
        // Setting the search text here already filters the empty catalog, and the filter runs
        // again with the model text once the catalog arrives.
        txtBoardSearch.Text = deviceModel;
        // The grid binds to the default view rather than to `_rows` directly, so `MatchesFilters`
        // can hide rows without removing them.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = MatchesFilters;
        gridReadings.ItemsSource = _view;
        cmbCondition.ItemsSource = new[] { "Tüm koşullar" };
        cmbCondition.SelectedIndex = 0;
        // The catalog loads only after the window is shown, so status text and the disabled state
        // are visible while it runs.
        Loaded += async (_, _) => await RunBusyAsync(ct => LoadCatalogAsync(ct));
    }

    /// <summary>
    /// `refresh` is passed to the service, which decides whether a cached copy may be used.
    /// </summary>
    private async Task LoadCatalogAsync(CancellationToken cancellationToken, bool refresh = false)
    {
        var result = await _service.GetCatalogAsync(refresh, cancellationToken);
        // The window may have closed during the await; its controls must then not be touched.
        if (_closed) return;
        _boards = result.Boards;
        FilterBoards();
        // `FilterBoards` has just rewritten the status line, so the cache or source note and any
        // warning are appended after the board count.
        txtCatalogStatus.Text += (result.FromCache ? " Çevrimdışı kopya." : " Kaynak listesi alındı.") + " " + result.Warning;
    }

    /// <summary>
    /// Matches boards by a normalized substring of `BoardPath` and tries to keep the current
    /// selection. A single match is auto-selected.
    /// </summary>
    private void FilterBoards()
    {
        // Text-changed events can fire during `InitializeComponent` before the combo box exists.
        if (cmbBoards == null) return;
        string query = Normalize(txtBoardSearch.Text);
        string? selected = (cmbBoards.SelectedItem as OpenBoardDataBoard)?.BoardPath;
        var filtered = _boards.Where(board => Normalize(board.BoardPath).Contains(query, StringComparison.Ordinal)).ToList();
        cmbBoards.ItemsSource = filtered;
        // If the previously selected path is filtered out, the selection becomes null.
        cmbBoards.SelectedItem = filtered.FirstOrDefault(board => board.BoardPath == selected);
        if (filtered.Count == 1) cmbBoards.SelectedIndex = 0;
        if (txtCatalogStatus != null)
            txtCatalogStatus.Text = filtered.Count == 0
                ? "Bu aramada kart bulunamadı. Listeyi yenileyebilir veya Tüm Kartlar ile kaynak kapsamını inceleyebilirsiniz."
                : $"{filtered.Count} kart gösteriliyor / kaynakta {_boards.Count} kart.";
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits, so "SP-A.2" and "spa2" both become
    /// "spa2". An empty query matches every board.
    /// </summary>
    private static string Normalize(string value) =>
        new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private void BoardSearch_Changed(object sender, TextChangedEventArgs e) => FilterBoards();
    /// <summary>
    /// Clearing the search raises `BoardSearch_Changed`, which lists the whole catalog.
    /// </summary>
    private void BtnAllBoards_Click(object sender, RoutedEventArgs e) => txtBoardSearch.Clear();
    private async void BtnRefreshCatalog_Click(object sender, RoutedEventArgs e) =>
        await RunBusyAsync(ct => LoadCatalogAsync(ct, true));

    /// <summary>
    /// Returns true at once when no row has a measurement. Otherwise the user must confirm, with No
    /// as the default button. For example, one filled row plus a No answer cancels the load.
    /// </summary>
    private bool CanReplaceMeasurements() => !_rows.Any(row => !string.IsNullOrWhiteSpace(row.MeasuredText)) ||
        MessageBox.Show(this, "Başka kartı açmak veya kaynağı yenilemek girilmiş ölçümleri temizler. Devam edilsin mi?",
            "Referans Kartını Değiştir", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    private async void BtnLoadBoard_Click(object sender, RoutedEventArgs e)
    {
        if (cmbBoards.SelectedItem is not OpenBoardDataBoard board)
        {
            txtCatalogStatus.Text = "Önce kaynak listesinden kart seçin.";
            return;
        }
        if (!CanReplaceMeasurements()) return;
        await LoadBoardAsync(board.BoardPath, false);
    }

    private async void BtnRefreshBoard_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) { txtCatalogStatus.Text = "Önce bir kart yükleyin."; return; }
        if (!CanReplaceMeasurements()) return;
        await LoadBoardAsync(_document.BoardPath, true);
    }

    /// <summary>
    /// Shared by load and refresh. `ShowDocument` replaces all rows, which is why both callers
    /// confirm first.
    /// </summary>
    private Task LoadBoardAsync(string path, bool refresh) => RunBusyAsync(async ct =>
    {
        var result = await _service.GetBoardAsync(path, refresh, ct);
        if (_closed) return;
        ShowDocument(result.Document, result.FromCache ? "OpenBoardData çevrimdışı kopyası" : "OpenBoardData kaynağı");
        // A service warning takes priority over the cache or source message.
        txtCatalogStatus.Text = result.Warning ??
            (result.FromCache ? "Kaydedilmiş referans açıldı; Kaynağı Yenile ile güncelleyebilirsiniz." : "Referans kaynaktan alındı ve çevrimdışı kullanım için saklandı.");
    });

    private async void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "OpenBoardData V002 dosyası aç",
            Filter = "OpenBoardData (*.obdata;*.txt)|*.obdata;*.txt|Tüm dosyalar|*.*"
        };
        // The confirmation comes after the file is chosen, so cancelling the dialog never prompts.
        if (dialog.ShowDialog(this) != true || !CanReplaceMeasurements()) return;
        await RunBusyAsync(async ct =>
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 8 MB are refused before reading. The exception text reaches the status
            // line through `RunBusyAsync`.
            if (info.Length > 8 * 1024 * 1024) throw new InvalidDataException("Dosya 8 MB sınırını aşıyor.");
            // A local file is parsed with a null second argument, and its document never passes
            // through the service.
            var document = OpenBoardDataParser.ParseDocument(await File.ReadAllTextAsync(dialog.FileName, ct), null);
            if (!_closed)
            {
                ShowDocument(document, "Yerel dosya; kaynağı doğrulanmadı");
                txtCatalogStatus.Text = "Yerel dosya açıldı. Resmî kaynak önbelleğine eklenmedi.";
            }
        });
    }

    /// <summary>
    /// Resets every piece of state that belongs to the previous document: rows, filters, condition
    /// choices, the verification checkbox and the stale report.
    /// </summary>
    private void ShowDocument(OpenBoardDataDocument document, string provenance)
    {
        _document = document; _provenance = provenance; _report = null;
        // Handlers are detached before clearing, so old rows no longer reset the summary or the
        // report.
        foreach (var row in _rows) row.PropertyChanged -= RowChanged;
        _rows.Clear();
        foreach (var reading in document.Readings)
        {
            var row = new BoardMeasurementRow(reading);
            row.PropertyChanged += RowChanged;
            _rows.Add(row);
        }
        // Clearing the net filter and resetting the kind index may raise `Filter_Changed` and
        // `ComparisonInputs_Changed` while rows are being swapped.
        txtNetFilter.Clear();
        cmbKind.SelectedIndex = 0;
        // Index 0 always stands for all conditions. After it come the document's distinct
        // conditions in ordinal order, which `MatchesFilters` relies on.
        cmbCondition.ItemsSource = new[] { "Tüm koşullar" }.Concat(
            document.Readings.Select(reading => reading.Condition).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal)).ToList();
        cmbCondition.SelectedIndex = 0;
        chkConditionsVerified.IsChecked = false;
        txtMeasurementConditions.Clear();
        txtLoadedBoard.Text = $"Yüklü kart: {document.Name} · {document.BoardPath} · {document.Readings.Count} referans · {provenance}";
        txtComparisonSummary.Text = "Ölçümlerinizi girin. Kaynakta prob yönü/revizyon bilgisi yoksa karşılaştırılabilirliği ayrıca doğrulayın." +
            (document.Readings.Any(reading => reading.HasConflict) ? $" {document.Readings.Count(reading => reading.HasConflict)} satırda çelişkili referans var; bu satırlar karşılaştırılmaz." : string.Empty) +
            (document.SkippedLines > 0 ? $" {document.SkippedLines} desteklenmeyen, not/alias veya geçersiz satır karşılaştırmaya alınmadı." : string.Empty);
    }

    /// <summary>
    /// A row shows when all three filters pass: the net filter text appears case-insensitively in
    /// the net name or the note, the kind matches, and the condition matches.
    /// </summary>
    private bool MatchesFilters(object value)
    {
        if (value is not BoardMeasurementRow row) return false;
        var query = txtNetFilter.Text.Trim();
        int kindIndex = cmbKind.SelectedIndex;
        // Index 0 or no selection means any condition.
        string? condition = cmbCondition.SelectedIndex <= 0 ? null : cmbCondition.SelectedItem as string;
        // Kind index 0 means all kinds, and index k selects the enum value k−1.
        return (string.IsNullOrEmpty(query) || row.NetName.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Note.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
            (kindIndex <= 0 || (int)row.Reference.Kind == kindIndex - 1) && (condition == null || row.Condition == condition);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => _view?.Refresh();

    /// <summary>
    /// Only edits to the measured value invalidate the report; other property changes are ignored.
    /// </summary>
    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardMeasurementRow.MeasuredText))
        {
            _report = null;
            txtComparisonSummary.Text = "Ölçüm değişti. Sonuçları güncellemek için Karşılaştır'a basın.";
        }
    }

    /// <summary>
    /// Unlike a measurement edit, a changed condition or threshold also clears every row's result.
    /// It can fire before the summary control exists.
    /// </summary>
    private void ComparisonInputs_Changed(object sender, RoutedEventArgs e)
    {
        _report = null;
        foreach (var row in _rows) row.ClearResult();
        // Can fire during initialization before the summary text box exists.
        if (txtComparisonSummary != null)
            txtComparisonSummary.Text = "Koşul veya eşik değişti. Karşılaştır ile sonuçları güncelleyin.";
    }

    private void BtnCompare_Click(object sender, RoutedEventArgs e)
    {
        // Cell and row edits are committed first, so a value still being typed is included in the
        // comparison.
        gridReadings.CommitEdit(DataGridEditingUnit.Cell, true);
        gridReadings.CommitEdit(DataGridEditingUnit.Row, true);
        if (_document is null) { txtComparisonSummary.Text = "Önce referans kartı yükleyin."; return; }
        if (chkConditionsVerified.IsChecked != true || string.IsNullOrWhiteSpace(txtMeasurementConditions.Text))
        {
            txtComparisonSummary.Text = "Ölçü aleti/prob yönü ve kartın bağlantı-güç durumunu yazın; koşul doğrulama kutusunu işaretleyin.";
            return;
        }
        // The order matters: index 0 is the percentage, and a row's threshold is `values[Kind +
        // 1]`. Kind 0 therefore uses the diode threshold, 1 the voltage threshold and 2 the
        // resistance threshold.
        string[] raw = [txtPercent.Text, txtDiodeAbsolute.Text, txtVoltageAbsolute.Text, txtResistanceAbsolute.Text];
        var values = new decimal[4];
        for (int i = 0; i < raw.Length; i++)
        {
            // A comma is read as a decimal point, so "2,5" parses as 2.5. The percentage must lie
            // in 0–100, so "150" is rejected, and absolute thresholds must lie in 0–1,000,000.
            if (!decimal.TryParse(raw[i].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                values[i] < 0 || values[i] > (i == 0 ? 100 : 1_000_000))
            { txtComparisonSummary.Text = "Geçerli eşikler girin: yüzde 0–100; mutlak eşikler 0–1.000.000."; return; }
        }
        // Targets include filled rows hidden by the grid filters, as the summary text states.
        var targets = _rows.Where(row => !string.IsNullOrWhiteSpace(row.MeasuredText)).ToList();
        if (targets.Count == 0) { txtComparisonSummary.Text = "Ölçümünüz sütununa en az bir değer girin."; return; }
        foreach (var row in targets) row.SetResult(BoardMeasurementComparer.Compare(row.Reference, row.MeasuredText, values[0], values[(int)row.Reference.Kind + 1]));
        int outside = targets.Count(row => row.OutsideTolerance);
        // These counts depend on the exact status strings set by the comparer. A row counted in
        // neither group is treated as within the threshold.
        int unsupported = targets.Count(row => row.Status is "Geçersiz ölçüm" or "Referans yok" or "Çelişkili referans");
        txtComparisonSummary.Text = $"{targets.Count} giriş: {outside} referans farkı, {unsupported} değerlendirilemeyen, {targets.Count - outside - unsupported} seçilen eşikle uyumlu. " +
            "Sonuçlar filtre dışında kalan girilmiş satırları da kapsar. Sapma tek başına entegre arızası anlamına gelmez.";
        // The header records the board, its provenance, the source URI, the condition note and the
        // user thresholds, so a saved report can be read without the window.
        var report = new StringBuilder().AppendLine("SelriZa 1.5.57 · OpenBoardData ölçüm karşılaştırması")
            .AppendLine(DateTimeOffset.Now.ToString("O"))
            .AppendLine("Kart: " + _document.BoardPath).AppendLine("Veri kökeni: " + _provenance)
            .AppendLine("Kaynak: " + OpenBoardDataService.DownloadUri(_document.BoardPath))
            .AppendLine("Contains information from OpenBoardData, available under ODbL 1.0: https://opendatacommons.org/licenses/odbl/1-0/")
            .AppendLine("Koşul / prob notu: " + txtMeasurementConditions.Text.Trim())
            .AppendLine($"Kullanıcı eşikleri (üretici toleransı değildir): %{values[0]}; diyot {values[1]} V; voltaj {values[2]} V; direnç {values[3]} Ω.")
            .AppendLine("Kabul farkı: mutlak eşik veya |referans| × yüzde / 100 değerlerinin büyük olanı.")
            .AppendLine(txtComparisonSummary.Text).AppendLine();
        foreach (var row in targets) report.AppendLine($"{row.NetName} | {row.Condition} | {row.KindLabel} | Referans: {row.ReferenceValue} | Ölçüm: {row.MeasuredText} | {row.Status} | {row.Difference}")
            .AppendLine("  " + row.Explanation)
            .AppendLine("  Kaynak notu: " + row.Note);
        // Saving the report only after every step has finished means any early return leaves
        // `_report` null.
        _report = report.ToString();
    }

    private void BtnExportSource_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null) { txtComparisonSummary.Text = "Önce kart yükleyin."; return; }
        // Slashes in the board path become underscores for the suggested file name.
        SaveText(_document.RawText, _document.BoardPath.Replace('/', '_') + ".obdata", "OpenBoardData|*.obdata");
    }

    private void BtnExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null) { txtComparisonSummary.Text = "Rapor için önce güncel ölçümleri karşılaştırın."; return; }
        SaveText(_report, "SelriZa-OpenBoardData-rapor.txt", "Metin raporu|*.txt");
    }

    /// <summary>
    /// Writes UTF-8. Only IO and access errors are caught and shown; any other exception passes up
    /// to the caller.
    /// </summary>
    private void SaveText(string text, string filename, string filter)
    {
        var dialog = new SaveFileDialog { FileName = filename, Filter = filter };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, text, Encoding.UTF8); txtComparisonSummary.Text = "Dosya kaydedildi."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { txtComparisonSummary.Text = "Dosya kaydedilemedi; hedef klasörü kontrol edin."; }
    }

    /// <summary>
    /// Wraps each asynchronous operation. A cancellation is ignored only after the window has
    /// closed; any other failure shows its message on the status line.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> operation)
    {
        // Disabling the whole window blocks overlapping operations and edits while work is
        // pending.
        IsEnabled = false;
        try { await operation(_lifetime.Token); }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception ex) { txtCatalogStatus.Text = "Bu işlem tamamlanamadı. " + ex.Message; }
        finally { if (!_closed) IsEnabled = true; }
    }

    private void Source_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Only the service's source URI and the fixed license address are opened. Any other link
        // is ignored and left unhandled.
        if (e.Uri.AbsoluteUri != OpenBoardDataService.SourceUri.AbsoluteUri && e.Uri.AbsoluteUri != "https://opendatacommons.org/licenses/odbl/1-0/") return;
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { txtCatalogStatus.Text = "Bağlantı açılamadı."; }
        // Marks the navigation as handled even when opening the link failed.
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    protected override void OnClosed(EventArgs e)
    {
        // `_closed` is set before cancelling, so the `OperationCanceledException` filter in
        // `RunBusyAsync` already sees it.
        _closed = true; _lifetime.Cancel(); _lifetime.Dispose(); base.OnClosed(e);
    }
}
