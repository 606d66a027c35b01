/*
 * Runs the archive tab of the knowledge search window. A category button selects an archive kind,
 * swaps the guide overlay and starts a load of shared entries for that kind. Loads are tracked per
 * kind in _archiveRequests, and only the newest request for a kind may change the cache, the
 * status text or the controls. Shared entries are cached in _sharedArchiveEntries by Id and merged
 * with local search results in RenderArchive. Every kind except Dump shares one set of filter
 * boxes, one list and one status box, and _romArchiveKind records which of them is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;
namespace SelriZa.UI.Views { public partial class KnowledgeSearchWindow : Window {
private ArchiveLinkKind _romArchiveKind; private bool _isKnowledgeBusy; private bool _archivesClosed; private readonly string _licenseToken; private readonly bool _canManageAllSolutions;
private CancellationTokenSource _requestCancellationTokenSource; private KnowledgeSolutionResponse _editingSolution; private KnowledgeSolutionResponse _detailSolution; private bool _editingFromSearchResults;
private XiaomiRsaGuideEntry _selectedRsaEntry; private IspPinoutGuideEntry _selectedIspEntry; private IspPinoutGuideEntry _selectedTestPointEntry;
private int _selectedRsaImageIndex; private int _selectedIspImageIndex; private int _selectedTestPointImageIndex; private int _selectedSolutionImageIndex;
private bool _showingSolutionImage; private bool _showingIspImage; private bool _showingTestPointImage; private bool _isRsaImagePanning;
private Point _rsaImagePanStartPoint; private double _rsaImagePanStartHorizontalOffset; private double _rsaImagePanStartVerticalOffset; private bool _initialSearchStarted;
/// <summary>
/// Each kind button carries its kind in Tag, which the click handler and the highlight logic read
/// back. The config button has no Tag. Selecting EngRom at the end gives the first highlight.
/// </summary>
private void ConfigureArchiveNavigation() { foreach (var panel in new[]{engArchiveCategories,dumpArchiveCategories}) { panel.Children.Clear(); foreach (var kind in new[]{ArchiveLinkKind.EngRom,ArchiveLinkKind.GlobalRom,ArchiveLinkKind.Dump,ArchiveLinkKind.QcnEfs,ArchiveLinkKind.NvDataNvram,ArchiveLinkKind.XiaomiEngPreloader}) { var button=new Button{Content=ArchiveLinkKinds.Category(kind),Tag=kind,Style=(Style)FindResource("KnowledgeActionButtonStyle"),Margin=new Thickness(0,0,8,8)}; button.Click+=ArchiveCategory_Click; panel.Children.Add(button); } var configButton=new Button{Content="UFS/eMMC Config",Style=(Style)FindResource("KnowledgeActionButtonStyle"),Margin=new Thickness(0,0,8,8)}; configButton.Click+=BtnConfigArchive_Click; panel.Children.Add(configButton); } SelectArchiveKind(ArchiveLinkKind.EngRom); }
/// <summary>
/// Dump never changes _romArchiveKind, so the ROM panel keeps its last kind while dump is shown.
/// Moving to another ROM kind clears the shared ROM filter boxes. The untagged config button always
/// keeps the action style.
/// </summary>
private void SelectArchiveKind(ArchiveLinkKind kind) { if(kind!=ArchiveLinkKind.Dump) { if(_romArchiveKind!=kind) { txtEngRomBrand.Text=txtEngRomModel.Text=txtEngRomCodename.Text=txtEngRomKeyword.Text=string.Empty; } _romArchiveKind=kind; } txtEngRomCategory.Text=txtDumpCategory.Text=ArchiveLinkKinds.Category(kind); btnAddEngRom.Content=btnAddDump.Content="Dosya Ekle"; foreach(var panel in new[]{engArchiveCategories,dumpArchiveCategories}) foreach(Button button in panel.Children) button.Style=(Style)FindResource(button.Tag is ArchiveLinkKind k&&k==kind?"KnowledgePrimaryButtonStyle":"KnowledgeActionButtonStyle"); }
/// <summary>
/// A click is ignored while a load for any kind is still running, so the selection cannot change
/// under that load.
/// </summary>
private async void ArchiveCategory_Click(object sender,RoutedEventArgs e) { if(_isKnowledgeBusy||_archiveRequests.Count>0||sender is not Button {Tag:ArchiveLinkKind kind}) return; SelectArchiveKind(kind); engRomGuideOverlay.Visibility=kind==ArchiveLinkKind.Dump?Visibility.Collapsed:Visibility.Visible; dumpGuideOverlay.Visibility=kind==ArchiveLinkKind.Dump?Visibility.Visible:Visibility.Collapsed; await SearchArchiveAsync(kind); }
/// <summary>
/// Local results appear at once and are then refreshed from the server. A newer call cancels and
/// disposes the older call's source, and the older call then drops its result and skips its
/// cleanup. A clean result replaces every cached entry of this kind, but a Warning result replaces
/// only approved ones. Example: approved A and pending B are cached and A' arrives with a warning,
/// so A is replaced by A' and B stays. API and HTTP failures keep the cache.
/// </summary>
private async Task SearchArchiveAsync(ArchiveLinkKind kind) { if(_archivesClosed) return; if(_archiveRequests.Remove(kind,out var previous)){previous.Cancel();previous.Dispose();} var request=new CancellationTokenSource();_archiveRequests[kind]=request; RenderArchive(kind); SetArchiveStatus(kind,"Ortak arşiv güncelleniyor... Mevcut kayıtlar listelendi."); UpdateArchiveControls(); try{var result=await _sharedArchiveService.LoadAsync(kind,_licenseToken,request.Token,_canManageAllSolutions); if(!IsCurrentArchiveRequest(kind,request))return; foreach(var id in _sharedArchiveEntries.Where(pair=>pair.Value.Kind==kind&&(result.Warning==null||pair.Value.ApprovalStatus==ArchiveLinkApprovalStatus.Approved)).Select(pair=>pair.Key).ToList())_sharedArchiveEntries.Remove(id); foreach(var entry in result.Entries) _sharedArchiveEntries[entry.Id]=entry; RenderArchive(kind); if(result.Warning!=null)SetArchiveStatus(kind,$"{ArchiveCountText(kind)} {result.Warning}");} catch(OperationCanceledException) when(request.IsCancellationRequested){} catch(Exception ex) when (ex is KnowledgeApiException or HttpRequestException) {if(IsCurrentArchiveRequest(kind,request))SetArchiveStatus(kind,$"{ArchiveCountText(kind)} Ortak arşiv güncellenemedi; mevcut kayıtlar korunuyor. {(ex is KnowledgeApiException a?KnowledgeErrorHandler.GetMessage(a):"Sunucuya ulaşılamadı.")}");} finally{if(IsCurrentArchiveRequest(kind,request)){_archiveRequests.Remove(kind);UpdateArchiveControls();request.Dispose();}}}
/// <summary>
/// Returns false once the archives are closed, or when a newer source has replaced this one for the
/// kind.
/// </summary>
private bool IsCurrentArchiveRequest(ArchiveLinkKind kind,CancellationTokenSource request) => !_archivesClosed&&_archiveRequests.TryGetValue(kind,out var current)&&ReferenceEquals(current,request);
/// <summary>
/// A ROM kind is drawn only while it is selected, because every ROM kind fills the same
/// _engRomEntries list. The final Search flag is true only for EngRom, which matches the label
/// naming the internal archive. The dump branch updates only the path label, because the count line
/// is set just after.
/// </summary>
private void RenderArchive(ArchiveLinkKind kind){ if (kind != ArchiveLinkKind.Dump) { if (kind != _romArchiveKind) return; _engRomEntries.Clear(); foreach (var item in _engRomArchiveService.Search(txtEngRomBrand.Text,txtEngRomModel.Text,txtEngRomCodename.Text,txtEngRomKeyword.Text,_sharedArchiveEntries.Values.Where(entry=>entry.Kind==kind).Select(SharedArchiveService.ToEngRom),kind==ArchiveLinkKind.EngRom)) _engRomEntries.Add(item); txtEngRomArchivePath.Text=kind==ArchiveLinkKind.EngRom?"Arşiv: Dahili arşiv + ortak kullanıcı kayıtları":"Arşiv: Ortak kullanıcı kayıtları"; } else { _dumpEntries.Clear(); foreach(var item in _dumpArchiveService.Search(txtDumpBrand.Text,txtDumpModel.Text,txtDumpCodename.Text,txtDumpMemoryType.Text,txtDumpFileType.Text,txtDumpKeyword.Text,_sharedArchiveEntries.Values.Where(entry=>entry.Kind==kind).Select(SharedArchiveService.ToDump))) _dumpEntries.Add(item); RefreshDumpArchiveStatus(false); } SetArchiveStatus(kind,ArchiveCountText(kind)); }
/// <summary>
/// Counts the filtered visible list, not the cache.
/// </summary>
private string ArchiveCountText(ArchiveLinkKind kind) { var count=kind!=ArchiveLinkKind.Dump?_engRomEntries.Count:_dumpEntries.Count; return count==0?"Kriterlere uygun kayıt bulunamadı.":$"{count} kayıt listelendi."; }
/// <summary>
/// A message for a ROM kind that is not shown is dropped, because all ROM kinds share one status
/// box.
/// </summary>
private void SetArchiveStatus(ArchiveLinkKind kind,string message){if(kind!=ArchiveLinkKind.Dump&&kind!=_romArchiveKind)return;if(kind!=ArchiveLinkKind.Dump)txtEngRomStatus.Text=message;else txtDumpStatus.Text=message;}
/// <summary>
/// The count comes from LoadEntries over the internal archive, not from the filtered list.
/// </summary>
private void RefreshEngRomArchiveStatus(bool includeCount=true){txtEngRomArchivePath.Text="Arşiv: "+_engRomArchiveService.GetArchivePath()+" + ortak kullanıcı kayıtları";if(includeCount)txtEngRomStatus.Text=$"{_engRomArchiveService.LoadEntries().Count} dahili ENG ROM kaydı hazır. Ekle ile bağlantı paylaşabilirsiniz.";}
private void RefreshDumpArchiveStatus(bool includeCount=true){txtDumpArchivePath.Text="Arşiv: "+_dumpArchiveService.GetArchivePath()+" + ortak kullanıcı kayıtları";if(includeCount)txtDumpStatus.Text=$"{_dumpArchiveService.LoadEntries().Count} dahili dump/NV kaydı hazır. Ekle ile bağlantı paylaşabilirsiniz.";}
private void BtnAddEngRom_Click(object sender,RoutedEventArgs e)=>AddArchiveLink(_romArchiveKind);
private void BtnAddDump_Click(object sender,RoutedEventArgs e)=>AddArchiveLink(ArchiveLinkKind.Dump);
/// <summary>
/// ROM kinds have no memory or file type, so those starting values are empty. A saved entry goes
/// straight into the cache, and the filters are narrowed to its model so it shows without a reload.
/// </summary>
private void AddArchiveLink(ArchiveLinkKind kind){var dialog=new ArchiveLinkCreateWindow(kind,_licenseToken,_sharedArchiveService,null);if(kind!=ArchiveLinkKind.Dump)dialog.SetInitialValues(txtEngRomBrand.Text,txtEngRomModel.Text,txtEngRomCodename.Text,"","");else dialog.SetInitialValues(txtDumpBrand.Text,txtDumpModel.Text,txtDumpCodename.Text,txtDumpMemoryType.Text,txtDumpFileType.Text);SetDialogOwner(dialog);if(dialog.ShowDialog()!=true||dialog.CreatedEntry is not{} entry)return;_sharedArchiveEntries[entry.Id]=entry;if(kind!=ArchiveLinkKind.Dump){txtEngRomBrand.Text=txtEngRomCodename.Text=txtEngRomKeyword.Text=string.Empty;txtEngRomModel.Text=entry.Model;}else{txtDumpBrand.Text=txtDumpCodename.Text=txtDumpMemoryType.Text=txtDumpFileType.Text=txtDumpKeyword.Text=string.Empty;txtDumpModel.Text=entry.Model;}RenderArchive(kind);SetArchiveStatus(kind,entry.ApprovalStatus==ArchiveLinkApprovalStatus.Approved?"Kaydedildi. Bağlantı ortak arşivde paylaşıldı.":"Kaydedildi. Admin onayından sonra diğer kullanıcıların aramasında görünecek. Durum: "+entry.SharingStatus);UpdateArchiveControls();}
private void BtnEditEngRom_Click(object sender,RoutedEventArgs e)=>EditArchiveLink(_romArchiveKind);
private void BtnEditDump_Click(object sender,RoutedEventArgs e)=>EditArchiveLink(ArchiveLinkKind.Dump);
private async void BtnDeleteEngRom_Click(object sender,RoutedEventArgs e)=>await DeleteArchiveLinkAsync(_romArchiveKind);
private async void BtnDeleteDump_Click(object sender,RoutedEventArgs e)=>await DeleteArchiveLinkAsync(ArchiveLinkKind.Dump);
/// <summary>
/// Returns null when no row is selected, the row has no SharedId, the Id is not cached, or the
/// cached entry is of another kind.
/// </summary>
private ArchiveLinkEntry SelectedSharedArchive(ArchiveLinkKind kind){var id=kind==ArchiveLinkKind.Dump?(gridDumpArchive.SelectedItem as DumpArchiveEntry)?.SharedId:(gridEngRomArchive.SelectedItem as EngRomArchiveEntry)?.SharedId;return id!=null&&_sharedArchiveEntries.TryGetValue(id.Value,out var entry)&&entry.Kind==kind?entry:null;}
}}
