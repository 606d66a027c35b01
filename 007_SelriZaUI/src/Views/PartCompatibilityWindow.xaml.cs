/*
 * A WPF window that lists glass and LCD part-compatibility entries from a local catalog store and
 * lets users with management rights edit that catalog. The constructor applies the bundled package
 * to the store and reads a snapshot into _package. Every view change then goes through Filter,
 * which rebuilds the grid and status text and then calls ShowSelected. Refreshes first apply a
 * local package file, then optionally a download from a configured address. Each edit, import or
 * package load becomes an import preview that Commit merges into the store before re-reading the
 * snapshot.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SelriZa.Compatibility;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class PartCompatibilityWindow : Window
{
    /// <summary>
    /// Gates the admin panel, the inactive-entry filter, every Manage action and Commit.
    /// </summary>
    private readonly bool _canManage;
    private readonly CatalogStore _store;
    /// <summary>
    /// _package is the last snapshot read from the store. _ready keeps Filter idle until that first
    /// read, in case control events fire during InitializeComponent. _busy marks a running refresh,
    /// and _closed records that the window has closed.
    /// </summary>
    private CatalogPackage _package = new(); private PartKind _kind; private bool _ready; private bool _busy; private bool _closed;
    /// <summary>
    /// Cancelled in Window_Closed so that a pending download stops with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public PartCompatibilityWindow(bool canManage = false, string? databasePath = null)
    {
        _canManage = canManage;
        _store = new(databasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "Compatibility", "catalog-v1.db"));
        InitializeComponent();
        DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 1280d, 820d, 900d, 600d, 0.96);
        adminPanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        // The bundled package is applied to the store before the first Read, so the grid starts
        // from what the store holds after that step.
        _store.ApplyPackage(CatalogCodec.Bundled());
        _package = _store.Read(); _ready = true; Filter();
        // Passing false applies only the local Data package file and skips any download.
        Loaded += async (_, _) => await RefreshAsync(false);
    }

    private void Filter()
    {
        if (!_ready) return;
        // The selected Id is remembered so the same entry stays selected after the rows are
        // rebuilt. If it drops out of the results, the first row is selected instead.
        string? selected = (gridEntries.SelectedItem as CompatibilityEntry)?.Id;
        // Inactive entries appear only when the user can manage and the checkbox is checked. A
        // null IsChecked counts as unchecked.
        var rows = CatalogCodec.Search(_package.Entries, _kind, txtSearch.Text, _canManage && chkIncludeInactive.IsChecked == true);
        gridEntries.ItemsSource = rows; gridEntries.SelectedItem = rows.FirstOrDefault(e => e.Id == selected) ?? rows.FirstOrDefault();
        // Highlights the button for the current part kind and dims the other one.
        btnGlass.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_kind==PartKind.Glass ? "#155E75" : "#1E293B"));
        btnLcd.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_kind==PartKind.Lcd ? "#155E75" : "#1E293B"));
        txtCategoryNote.Text = _kind==PartKind.Glass
            ? "Cam uyumu ürün ve kesim türüne bağlıdır. Düz, çerçeveli, privacy ve UV camların koşullarını ayrı kontrol edin."
            : "LCD / ekran listesi LCD, OLED ve AMOLED ürünleri kapsar. Tam model, parça kodu, flat revizyonu ve çerçeve koşullarını kontrol edin.";
        // Model names are counted distinctly without regard to case, so rows listing "A1" and "a1"
        // add one model name between them.
        txtCount.Text = rows.Count==0 ? "Sonuç bulunamadı. Model adını veya parça kodunu kontrol edin." : $"{rows.Count} grup / ürün · {rows.SelectMany(e=>e.Models).Distinct(StringComparer.OrdinalIgnoreCase).Count()} model adı";
        // These counts cover active entries in the whole package, not only the filtered rows.
        txtStatus.Text = $"Katalog r{_package.Revision} · {_package.Entries.Count(e=>e.Active && e.Kind==PartKind.Glass)} cam / {_package.Entries.Count(e=>e.Active && e.Kind==PartKind.Lcd)} ekran kaydı"; ShowSelected();
    }
    private void Glass_Click(object sender, RoutedEventArgs e) { _kind = PartKind.Glass; Filter(); }
    private void Lcd_Click(object sender, RoutedEventArgs e) { _kind = PartKind.Lcd; Filter(); }
    private void Search_Changed(object sender, TextChangedEventArgs e) => Filter();
    private void Inactive_Changed(object sender, RoutedEventArgs e) => Filter();
    private void Selection_Changed(object sender, SelectionChangedEventArgs e) => ShowSelected();
    private void ShowSelected()
    {
        // Selection events can arrive before the detail controls exist, so this returns early
        // until they do.
        if (txtDetails is null) return;
        if (gridEntries.SelectedItem is not CompatibilityEntry selected)
        {
            txtDetailTitle.Text = "Bir kayıt seçin";
            txtDetails.Text = "Uyum koşullarını ve desteklenen modelleri görmek için listeden bir kayıt seçin.";
            return;
        }
        txtDetailTitle.Text = selected.Title ?? "Bir kayıt seçin";
        var text = new StringBuilder();
        text.AppendLine("UYUMLU MODELLER").AppendLine(string.Join("\n", selected.Models.Select(m => $"• {m}"))).AppendLine();
        text.AppendLine("UYUM KOŞULLARI").AppendLine(DisplayConditions(selected.Conditions)).AppendLine();
        text.AppendLine("ÜRÜN BİLGİSİ")
            .AppendLine($"Parça kodu: {Empty(selected.PartCode)}")
            .AppendLine($"Cam türü / panel: {Empty(selected.Technology.Replace("Kaynak başlığı: ", "", StringComparison.Ordinal))}")
            .AppendLine($"Çerçeve: {Empty(selected.Frame)}")
            .AppendLine($"Cihaz kodları: {Empty(selected.ModelCodes)}");
        txtDetails.Text = text.ToString();
    }
    /// <summary>
    /// Null, empty or whitespace-only fields show a placeholder instead of a blank.
    /// </summary>
    private static string Empty(string text) => string.IsNullOrWhiteSpace(text) ? "Belirtilmedi" : text;
    private static string DisplayConditions(string text)
    {
        // Each marker cuts the text at its first occurrence, and the second search runs on the
        // already shortened text. For example, "X Referans: a Belge referansı: b" becomes "X". The
        // fixed source phrases below are then rewritten into display wording.
        foreach (string marker in new[] { " Referans:", " Belge referansı:" })
        {
            int position = text.IndexOf(marker, StringComparison.Ordinal);
            if (position >= 0) text = text[..position];
        }
        return text
            .Replace("ürün serisindeki kaynak grubu:", "ürün serisi:", StringComparison.Ordinal)
            .Replace("Diğer EZ Fit / privacy ürünleri için ayrı kaynak gerekir.", "Diğer EZ Fit / privacy ürünlerinin uyumu ayrıca doğrulanmalıdır.", StringComparison.Ordinal)
            .Replace("Bu ürün için kaynak SE 2022 uyumu belirtmiyor.", "Bu ürünün SE 2022 uyumu belirtilmemiştir.", StringComparison.Ordinal)
            .Replace("Kaynak başlığında Hard OLED yazıyor;", "Hard OLED olarak listelenmiştir;", StringComparison.Ordinal)
            .Replace("Kaynak listesi dışında 9C NFC / 10A gibi modeller eklenmedi.", "9C NFC / 10A gibi modeller bu gruba dahil değildir.", StringComparison.Ordinal)
            .Replace("Kaynak kategorisinde bu üç model için listelenen", "Bu üç model için listelenen", StringComparison.Ordinal)
            .Replace("Koruyucu cam alternatifi için kaynak görsel beyanı.", "Koruyucu cam alternatifi.", StringComparison.Ordinal)
            .Replace("09.04.2025 adlı belgedeki ", "", StringComparison.Ordinal)
            .Replace("kaynak satırında belirtilmemiş", "belirtilmemiş", StringComparison.Ordinal);
    }
    private async Task RefreshAsync(bool remote)
    {
        // A refresh that is already running, or a closed window, makes this a no-op. The refresh
        // button and the admin panel stay disabled until the finally block runs.
        if (_busy || _closed) return; _busy=true; btnRefresh.IsEnabled=false; adminPanel.IsEnabled=false;
        // A cancellation after close ends silently. Any other failure except OutOfMemoryException
        // re-reads the store, rebuilds the view and appends the error message to the status. The
        // finally block clears _busy and re-enables the controls only while the window is open.
        try {
            string catalogFile = Path.Combine(AppContext.BaseDirectory, "Data", "compatibility-catalog.json");
            // The local package file is applied on every refresh, before any download.
            if (File.Exists(catalogFile)) _store.ApplyPackage(CatalogUpdate.ReadFile(catalogFile));
            // A null address means no download is attempted, even for a manual refresh.
            string? url = CatalogUpdate.UpdateUrl(Path.Combine(AppContext.BaseDirectory, "Config", "CompatibilitySettings.json"));
            // The window may have closed during the await, so the downloaded package is dropped in
            // that case instead of being applied.
            if (remote && url!=null) { txtStatus.Text="Katalog güncelleniyor..."; var next=await CatalogUpdate.DownloadAsync(url,_lifetime.Token); if (_closed) return; _store.ApplyPackage(next); }
            // Filter rewrites txtStatus, so the refresh result is appended after it.
            _package=_store.Read(); Filter(); if (remote) txtStatus.Text += url==null ? " · Yerel katalog yenilendi." : " · Güncelleme kontrolü tamamlandı.";
        } catch (OperationCanceledException) when (_closed) { return; }
          catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_closed) { _package=_store.Read(); Filter(); txtStatus.Text += " · Güncelleme alınamadı; mevcut liste korunuyor. "+exception.Message; } }
        finally { _busy=false; if (!_closed) { btnRefresh.IsEnabled=true; adminPanel.IsEnabled=true; } }
    }
    /// <summary>
    /// An async void handler, because WPF event signatures return void.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync(true);

    private void Window_Closed(object? sender, EventArgs e) { _closed=true; _lifetime.Cancel(); }

    /// <summary>
    /// Shows any exception except OutOfMemoryException as a warning box owned by this window,
    /// instead of letting it escape the event handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { MessageBox.Show(this,exception.Message,"Parça Uyumluluk Rehberi",MessageBoxButton.OK,MessageBoxImage.Warning); }
    }
    /// <summary>
    /// Management actions do nothing for non-managers or while a refresh holds _busy.
    /// </summary>
    private void Manage(Action action) { if (_canManage && !_busy) Guard(action); }
    private void Commit(ImportPreview preview)
    {
        // Previews that carry errors or no entries are ignored. A merge passes the preview's base
        // revision to the store, then re-reads the snapshot and refreshes the view.
        if (!_canManage || preview.Errors.Count>0 || preview.Entries.Count==0) return;
        _store.Merge(preview.Entries,preview.BaseRevision); _package=_store.Read(); Filter();
    }
    /// <summary>
    /// An Id that matches an existing entry, ignoring case, is rejected with an exception that
    /// Guard shows, so new entries cannot overwrite existing ones.
    /// </summary>
    private void New_Click(object sender,RoutedEventArgs e)=>Manage(()=>{ var dialog=new CatalogEntryEditor(this,null,_kind); if (dialog.ShowDialog()!=true||dialog.Result is null) return; if(_package.Entries.Any(x=>x.Id.Equals(dialog.Result.Id,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Grup kodu mevcut. Seçileni Düzenle işlemini kullanın."); Commit(CatalogImport.PreviewEntries(new[]{dialog.Result},_package));});
    /// <summary>
    /// Editing needs a selected entry. The edited result goes through the same preview and Commit
    /// path as a new entry.
    /// </summary>
    private void Edit_Click(object sender,RoutedEventArgs e)=>Manage(()=>{ if (gridEntries.SelectedItem is not CompatibilityEntry selected) throw new InvalidDataException("Önce düzenlenecek kaydı seçin."); var dialog=new CatalogEntryEditor(this,selected,_kind); if(dialog.ShowDialog()==true&&dialog.Result!=null) Commit(CatalogImport.PreviewEntries(new[]{dialog.Result},_package));});
    /// <summary>
    /// The chosen Excel or CSV file is read first, and the mapping window then turns those rows
    /// into a preview for Commit.
    /// </summary>
    private void Import_Click(object sender,RoutedEventArgs e)=>Manage(()=>{ var open=new Microsoft.Win32.OpenFileDialog{Filter="Excel / CSV|*.xlsx;*.csv",Title="Toptancı uyumluluk listesi"}; if(open.ShowDialog(this)!=true)return; var mapping=new CatalogMappingWindow(this,CatalogImport.Read(open.FileName),_package); if(mapping.ShowDialog()==true&&mapping.Result!=null) Commit(mapping.Result);});
    /// <summary>
    /// An empty entry list gives a template workbook with no data rows.
    /// </summary>
    private void Template_Click(object sender,RoutedEventArgs e)=>Manage(()=>WriteExcel(Array.Empty<CompatibilityEntry>(),"uyumluluk-sablonu.xlsx"));
    private void Excel_Click(object sender,RoutedEventArgs e)=>Manage(()=>WriteExcel(_package.Entries,"uyumluluk-katalogu.xlsx"));
    /// <summary>
    /// The status message changes only when the save dialog is confirmed.
    /// </summary>
    private void WriteExcel(IEnumerable<CompatibilityEntry> entries,string name){var save=new Microsoft.Win32.SaveFileDialog{Filter="Excel|*.xlsx",FileName=name}; if(save.ShowDialog(this)==true){CatalogImport.WriteWorkbook(save.FileName,entries); txtStatus.Text="Excel dosyası kaydedildi: "+save.FileName;}}
    /// <summary>
    /// Exports the current snapshot, whose revision is shown in the status.
    /// </summary>
    private void Export_Click(object sender,RoutedEventArgs e)=>Manage(()=>{var save=new Microsoft.Win32.SaveFileDialog{Filter="EVVARA uyumluluk paketi|*.json",FileName="compatibility-catalog.json"}; if(save.ShowDialog(this)==true){CatalogUpdate.Export(save.FileName,_package); txtStatus.Text=$"r{_package.Revision} paketi kaydedildi. Dağıtım için Data/compatibility-catalog.json veya yapılandırılmış HTTPS adresini kullanın.";}});
    /// <summary>
    /// The entries of a loaded package are previewed against the current snapshot, and they are
    /// committed only after the preview window is confirmed.
    /// </summary>
    private void Package_Click(object sender,RoutedEventArgs e)=>Manage(()=>{ var open=new Microsoft.Win32.OpenFileDialog{Filter="EVVARA uyumluluk paketi|*.json"}; if(open.ShowDialog(this)!=true)return; var preview=CatalogImport.PreviewEntries(CatalogUpdate.ReadFile(open.FileName).Entries,_package); if(new CatalogPreviewWindow(this,preview).ShowDialog()==true) Commit(preview);});
}
