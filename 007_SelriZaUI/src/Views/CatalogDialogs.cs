/*
 * These are WPF dialogs for maintaining a compatibility catalog, either by editing one entry or by
 * importing a spreadsheet table. Both the entry editor and the mapping window build one grid row
 * per item of CatalogImport.Fields. The editor turns its text boxes into an entry through
 * CatalogImport.Entry. The mapping window pairs each field with a source column or a constant,
 * passes them to CatalogImport.Preview, and opens the preview window. Only a confirmed preview
 * becomes its Result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Linq;
using SelriZa.Compatibility;
namespace SelriZa.UI.Views;

/// <summary>
/// Shared sizing, styling and grid-placement helpers, so the three dialogs look and lay out alike.
/// </summary>
internal static class CatalogDialogLayout {
    /// <summary>
    /// Owner must be non-null because its resources are merged in, which lets these code-built
    /// windows pick up the owner's styles. Height is fixed at 740 whatever width is passed.
    /// </summary>
    public static void Setup(Window window,Window owner,string title,double width=950){window.Owner=owner;window.Title=title;window.Width=width;window.Height=740;window.MinWidth=700;window.MinHeight=500;window.WindowStartupLocation=WindowStartupLocation.CenterOwner;window.Background=new SolidColorBrush(Color.FromRgb(11,17,32));window.Foreground=Brushes.White;window.Resources.MergedDictionaries.Add(owner.Resources);}
    /// <summary>
    /// Returns a left-aligned button with the handler already attached; the caller decides where to
    /// dock it.
    /// </summary>
    public static Button Action(string text,RoutedEventHandler click){var b=new Button{Content=text,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,8,0)};b.Click+=click;return b;}
    /// <summary>
    /// The grid needs enough row and column definitions first; WPF clamps an out-of-range row or
    /// column to the last one.
    /// </summary>
    public static void Cell(Grid grid,UIElement control,int row,int column){Grid.SetRow(control,row);Grid.SetColumn(control,column);grid.Children.Add(control);}
    public static TextBlock Label(string text)=>new(){Text=text,Foreground=Brushes.LightGray,Margin=new Thickness(0,8,12,8),VerticalAlignment=VerticalAlignment.Center};
}

internal sealed class CatalogEntryEditor:Window {
    /// <summary>
    /// Stays null unless save parses successfully; callers should read it only after DialogResult
    /// is true.
    /// </summary>
    public CompatibilityEntry Result {get;private set;}
    /// <summary>
    /// A null entry means creation: Kind comes from kind (Lcd gives "LCD", any other kind "Cam"),
    /// Active is "true" and SourceDate is today as yyyy-MM-dd. Otherwise all values come from
    /// CatalogImport.Values. A field missing from the values gets an empty box. When editing, Id
    /// and Kind are read-only so the record keeps its identity. Save is docked before the grid is
    /// added because a DockPanel's last child fills the remaining space. A parse exception is shown
    /// as a warning and the dialog stays open.
    /// </summary>
    public CatalogEntryEditor(Window owner,CompatibilityEntry entry,PartKind kind){CatalogDialogLayout.Setup(this,owner,entry==null?"Yeni uyumluluk kaydı":"Uyumluluk kaydını düzenle",850);var root=new DockPanel{Margin=new Thickness(18)};var inputs=new System.Collections.Generic.Dictionary<string,TextBox>();var save=CatalogDialogLayout.Action("Kaydet",(_,_)=>{try{Result=CatalogImport.Entry(inputs.ToDictionary(p=>p.Key,p=>p.Value.Text));DialogResult=true;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Kaydı kontrol edin",MessageBoxButton.OK,MessageBoxImage.Warning);}});DockPanel.SetDock(save,Dock.Bottom);root.Children.Add(save);var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(240)});grid.ColumnDefinitions.Add(new ColumnDefinition());var values=entry==null?new System.Collections.Generic.Dictionary<string,string>{["Kind"]=kind==PartKind.Lcd?"LCD":"Cam",["Active"]="true",["SourceDate"]=DateTime.Now.ToString("yyyy-MM-dd")}:CatalogImport.Values(entry);for(int r=0;r<CatalogImport.Fields.Length;r++){var field=CatalogImport.Fields[r];grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});CatalogDialogLayout.Cell(grid,CatalogDialogLayout.Label(field.Label+(field.Required?" *":"")),r,0);var box=new TextBox{Text=values.GetValueOrDefault(field.Key,""),Margin=new Thickness(0,3,0,3)};if(field.Key=="Models"||field.Key=="Conditions"){box.TextWrapping=TextWrapping.Wrap;box.Height=70;box.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;}if(entry!=null&&(field.Key=="Id"||field.Key=="Kind"))box.IsReadOnly=true;inputs[field.Key]=box;CatalogDialogLayout.Cell(grid,box,r,1);}root.Children.Add(new ScrollViewer{Content=grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=root;}
}

internal sealed class CatalogMappingWindow:Window {
    private readonly Grid _grid=new();
    /// <summary>
    /// Column chooser per field key; rebuilt whenever the sheet changes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,ComboBox> _mapping=new();
    /// <summary>
    /// Constant-value box per field key, used when no column is chosen.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,TextBox> _defaults=new();
    private readonly ComboBox _sheets=new(){MinHeight=34,Foreground=Brushes.Black};
    public ImportPreview Result {get;private set;}
    private readonly System.Collections.Generic.IReadOnlyList<ImportTable> _tables;
    private readonly CatalogPackage _current;
    /// <summary>
    /// The SelectionChanged handler is attached before SelectedIndex is set to 0, so that
    /// assignment triggers the first BuildMapping.
    /// </summary>
    public CatalogMappingWindow(Window owner,System.Collections.Generic.IReadOnlyList<ImportTable> tables,CatalogPackage current){CatalogDialogLayout.Setup(this,owner,"Excel / CSV — Sütun eşleştirme");_tables=tables;_current=current;var root=new DockPanel{Margin=new Thickness(18)};var top=new StackPanel();top.Children.Add(new TextBlock{Text="Sayfayı ve alanların karşılıklarını seçin. Sütun seçilmezse sağdaki sabit değer kullanılır. Modelleri | ile ayırın; / model adının parçası olabilir.",Margin=new Thickness(0,0,0,12)});_sheets.ItemsSource=tables.Select(t=>t.Name).ToArray();top.Children.Add(_sheets);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var preview=CatalogDialogLayout.Action("Değişiklik Önizlemesi",Preview);DockPanel.SetDock(preview,Dock.Bottom);root.Children.Add(preview);_grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(245)});_grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});_grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});root.Children.Add(new ScrollViewer{Content=_grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=root;_sheets.SelectionChanged+=(_,_)=>BuildMapping();_sheets.SelectedIndex=0;}
    /// <summary>
    /// AutoMap gives a zero-based header index per field, with -1 for none. Adding 1 skips the
    /// constant-value item at position 0. For example, 2 selects combo item 3, which is
    /// table.Headers[2], and -1 selects the placeholder. Everything is cleared first so rows from
    /// the previous sheet do not remain.
    /// </summary>
    private void BuildMapping(){var table=_tables[_sheets.SelectedIndex];var mapping=CatalogImport.AutoMap(table);_grid.Children.Clear();_grid.RowDefinitions.Clear();_mapping.Clear();_defaults.Clear();for(int r=0;r<CatalogImport.Fields.Length;r++){var field=CatalogImport.Fields[r];_grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});CatalogDialogLayout.Cell(_grid,CatalogDialogLayout.Label(field.Label+(field.Required?" *":"")),r,0);var combo=new ComboBox{ItemsSource=new[]{"— Sabit değer —"}.Concat(table.Headers).ToArray(),SelectedIndex=mapping[field.Key]+1,MinHeight=34,Foreground=Brushes.Black,Margin=new Thickness(0,4,8,4)};var text=new TextBox{Margin=new Thickness(0,4,0,4),ToolTip="Sütun seçilmezse kullanılacak sabit değer"};if(field.Key=="Active")text.Text="true";if(field.Key=="SourceDate")text.Text=DateTime.Now.ToString("yyyy-MM-dd");_mapping[field.Key]=combo;_defaults[field.Key]=text;CatalogDialogLayout.Cell(_grid,combo,r,1);CatalogDialogLayout.Cell(_grid,text,r,2);}}
    /// <summary>
    /// Subtracting 1 undoes the shift in BuildMapping, so the placeholder becomes -1 (use the
    /// constant) and item 3 becomes column 2. Result is set only when the preview window returns
    /// true; any exception from the preview is shown instead of closing the dialog.
    /// </summary>
    private void Preview(object sender,RoutedEventArgs args){try{var preview=CatalogImport.Preview(_tables[_sheets.SelectedIndex],_mapping.ToDictionary(p=>p.Key,p=>p.Value.SelectedIndex-1),_defaults.ToDictionary(p=>p.Key,p=>p.Value.Text),_current);if(new CatalogPreviewWindow(this,preview).ShowDialog()==true){Result=preview;DialogResult=true;}}catch(Exception ex){MessageBox.Show(this,ex.Message,"İçe aktarma",MessageBoxButton.OK,MessageBoxImage.Warning);}}
}

internal sealed class CatalogPreviewWindow:Window {
    /// <summary>
    /// Apply is enabled only with zero errors, at least one entry, and at least one add or update,
    /// so a preview of only unchanged rows cannot be applied. At most the first 100 errors are
    /// listed. Columns bind by property name to the preview entries, and the data grid fills
    /// whatever space the docked summary, button and error box leave.
    /// </summary>
    public CatalogPreviewWindow(Window owner,ImportPreview preview){CatalogDialogLayout.Setup(this,owner,"Katalog değişiklik önizlemesi",1100);var root=new DockPanel{Margin=new Thickness(18)};var summary=new TextBlock{Text=$"{preview.Added} yeni · {preview.Updated} güncellenecek · {preview.Unchanged} aynı · {preview.Errors.Count} hatalı satır\nAynı grup kodu mevcut kaydı günceller. Dosyada olmayan kayıtlar korunur. Pasifleştirme için Aktif=false kullanın.",Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(summary,Dock.Top);root.Children.Add(summary);var apply=CatalogDialogLayout.Action("Listeye Uygula",(_,_)=>DialogResult=true);apply.IsEnabled=preview.Errors.Count==0 && preview.Entries.Count > 0 && preview.Added + preview.Updated > 0;DockPanel.SetDock(apply,Dock.Bottom);root.Children.Add(apply);if(preview.Errors.Count>0){var errors=new TextBox{Text="Hiçbir kayıt yazılmadı. Hataları düzeltip tekrar açın.\n"+string.Join("\n",preview.Errors.Take(100)),IsReadOnly=true,Height=170,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Foreground=Brushes.Salmon};DockPanel.SetDock(errors,Dock.Bottom);root.Children.Add(errors);}var grid=new DataGrid{ItemsSource=preview.Entries,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,Background=new SolidColorBrush(Color.FromRgb(15,23,42)),HeadersVisibility=DataGridHeadersVisibility.Column,EnableRowVirtualization=true};foreach((string h,string p,double w) in new[]{("Kod","Id",120),("Tür","KindLabel",100),("Başlık","Title",200),("Uyumlu modeller","ModelList",320),("Koşullar","Conditions",280),("Kaynak","SourceName",140),("Kaynak URL","SourceUrl",220),("Aktif","Active",65)})grid.Columns.Add(new DataGridTextColumn{Header=h,Binding=new Binding(p),Width=w});root.Children.Add(grid);Content=root;}
}
