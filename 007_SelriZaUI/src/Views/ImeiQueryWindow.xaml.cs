/*
 * Runs an IMEI registration lookup through an embedded WebView2 browser that may only visit
 * addresses accepted by ImeiQueryPage.IsAllowedUrl. The user types the first 14 digits and the
 * window computes the 15th. It then loads the official form, fills it, and either submits it or,
 * when a captcha is visible, copies the captcha image into a native panel for the user to answer.
 * A one-second poll timer and the NavigationCompleted handler both call CheckResultAsync, which
 * reads a JSON snapshot of the page; when a result for the expected IMEI appears, it appends the
 * result to the history store, binds it and calls Finish. Each query carries an id from
 * _operationId that Finish and unload increment, so an awaited continuation that finds a different
 * id drops its work. Flags such as _checking, _navigating, _loadingCaptcha, _refreshingCaptcha and
 * _captchaSubmitting keep overlapping events from running the same step twice.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using SelriZa.UI.Services;
using SelriZa.UI.Services.Imei;

namespace SelriZa.UI.Views;

public partial class ImeiQueryWindow : Window
{
    /// <summary>
    /// Cancelled only in Root_Unloaded. The query and image token sources are linked to it, so
    /// unloading also cancels them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Created stopped. RunQueryAsync starts it and Finish and unload stop it; overlapping ticks
    /// are absorbed by the guards at the top of CheckResultAsync.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    private Microsoft.Web.WebView2.Wpf.WebView2? _browser;
    /// <summary>
    /// Cached browser setup task shared by every query; EnsureBrowserAsync replaces it only after
    /// it faulted or was cancelled.
    /// </summary>
    private Task? _initialization;
    /// <summary>
    /// Token source of the current query, replaced by StartOperation and cancelled by Finish or
    /// unload.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Full 15-digit IMEI that ReadResult must match. Null means no query is active, and the check
    /// and captcha methods then return at once.
    /// </summary>
    private string? _expectedImei;
    /// <summary>
    /// UTC cut-off read by CheckResultAsync: 90 seconds after the form is filled, extended once to
    /// 10 minutes when a captcha is first shown.
    /// </summary>
    private DateTime _deadline;
    /// <summary>
    /// Incremented by StartOperation, Finish and unload. Methods capture it before awaiting and
    /// compare it afterwards to detect a superseded query.
    /// </summary>
    private int _operationId;
    private bool _busy, _checking, _waiting, _manualCaptcha, _navigating, _disposed, _loadingCaptcha, _captchaSubmitting;
    /// <summary>
    /// Data URL of the captcha now on screen. It lets repeated reads skip redrawing an unchanged
    /// image, and a non-null value is required before an answer can be submitted.
    /// </summary>
    private string? _captchaData;
    private ImeiQueryResult? _displayedResult;
    private readonly ImeiQueryHistoryStore _historyStore;
    private bool _historyLoading;
    private bool _refreshingCaptcha;
    /// <summary>
    /// Maps brand/model text to a local image path, or null when none is found; the internal
    /// constructor lets a caller supply its own lookup.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>> _findDeviceImage;
    private CancellationTokenSource? _imageOperation;
    /// <summary>
    /// Bumped by ResetDeviceImage; an image load whose captured value no longer matches discards
    /// its result.
    /// </summary>
    private int _imageRequestId;

    public ImeiQueryWindow() : this(new ImeiQueryHistoryStore(null)) { }

    /// <summary>
    /// Each lookup creates a new DeviceImageLookupService and passes null as its first argument.
    /// </summary>
    public ImeiQueryWindow(ImeiQueryHistoryStore historyStore)
        : this(historyStore, (model, token) => new DeviceImageLookupService().FindImageAsync(null, model, token)) { }

    internal ImeiQueryWindow(
        ImeiQueryHistoryStore historyStore,
        Func<string, CancellationToken, Task<string?>> findDeviceImage)
    {
        _historyStore = historyStore;
        _findDeviceImage = findDeviceImage;
        InitializeComponent();
        HistoryFileText.Text = _historyStore.FilePath;
        // The timer only ticks after RunQueryAsync has armed it, and each tick is one result
        // check.
        _poll.Tick += async (_, _) => await CheckResultAsync();
    }

    private async void History_Click(object sender, RoutedEventArgs e)
    {
        HistoryPanel.Visibility = HistoryPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        if (HistoryPanel.Visibility == Visibility.Visible)
        {
            await LoadHistoryAsync();
            // The window may have unloaded, or the panel may have been closed, during the await,
            // so it is brought into view only if it is still shown.
            if (!_disposed && HistoryPanel.Visibility == Visibility.Visible) HistoryPanel.BringIntoView();
        }
    }

    private async void HistoryRefresh_Click(object sender, RoutedEventArgs e) => await LoadHistoryAsync();

    private void HistoryClose_Click(object sender, RoutedEventArgs e)
        => HistoryPanel.Visibility = Visibility.Collapsed;

    private async Task LoadHistoryAsync()
    {
        // A second request while a read is pending is dropped, not queued. The refresh after a
        // completed query is also skipped if a read is already running.
        if (_historyLoading || _disposed) return;
        _historyLoading = true;
        HistoryStatus.Text = "Kayıtlar yükleniyor...";
        try
        {
            var entries = await _historyStore.ReadAsync();
            // The window may have unloaded while the file was being read.
            if (_disposed) return;
            HistoryGrid.ItemsSource = entries;
            HistoryStatus.Text = entries.Count == 0
                ? "Henüz tamamlanmış sorgu yok."
                : $"{entries.Count} sorgu kaydı • en yeni üstte";
        }
        catch (Exception ex)
        {
            if (_disposed) return;
            HistoryGrid.ItemsSource = null;
            HistoryStatus.Text = "TXT geçmişi okunamadı: " + ex.Message;
        }
        finally { _historyLoading = false; }
    }

    private void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check keeps the handler from failing if it runs before the named button is
        // assigned.
        if (HistoryShowButton is not null)
            HistoryShowButton.IsEnabled = !_busy && HistoryGrid.SelectedItem is ImeiQueryHistoryEntry;
    }

    private void HistoryShow_Click(object sender, RoutedEventArgs e)
    {
        // Viewing history is refused during a query, because BindResult would overwrite the live
        // result area and start a device image load.
        if (_busy || HistoryGrid.SelectedItem is not ImeiQueryHistoryEntry entry) return;
        BindResult(entry.ToResult());
        SetStatus("Geçmiş kaydı görüntüleniyor: " + entry.QueriedAtText);
        ResultImei.BringIntoView();
    }

    private void HistoryCopy_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not ImeiQueryHistoryEntry entry) return;
        try
        {
            Clipboard.SetText(entry.Imei);
            SetStatus("Seçili IMEI kopyalandı.");
        }
        catch (Exception)
        {
            SetStatus("Panoya kopyalanamadı. Tekrar deneyin.");
        }
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.None accepts digits only, so inputs such as "+5", " 5" after trimming inner
        // spaces, or "1,000" fail here. The 1–1000 range in the message is not checked here;
        // CreateSequence reports any bad value through ArgumentException, which is shown as
        // status.
        if (!int.TryParse(SequenceCount.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int count))
        {
            SetStatus("Adet alanına 1–1000 arasında bir sayı girin.");
            return;
        }
        try
        {
            ImeiList.ItemsSource = ImeiQueryPage.CreateSequence(ImeiInput.Text, count);
            ImeiList.SelectedIndex = 0;
            SetStatus($"{count} numara listelendi.");
        }
        catch (ArgumentException ex) { SetStatus(ex.Message); }
    }

    private void ImeiList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first 14 characters of a generated entry go to the input, because the 15th
        // digit is always recomputed by TryCompleteImei. Selection changes during a query leave
        // the input alone.
        if (!_busy && ImeiList.SelectedItem is string imei) ImeiInput.Text = imei[..14];
    }

    private void ImeiList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right-click selects the item under the pointer so the context menu acts on it. A click
        // on empty space clears the selection, and ContextMenuOpening then suppresses the menu.
        if (ItemsControl.ContainerFromElement(ImeiList, e.OriginalSource as DependencyObject) is ListBoxItem item) item.IsSelected = true;
        else ImeiList.SelectedIndex = -1;
    }

    private void ImeiList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        => e.Handled = ImeiList.SelectedItem is not string;

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (ImeiList.SelectedItem is not string imei) return;
        try
        {
            Clipboard.SetText(imei);
            SetStatus("Seçili IMEI kopyalandı.");
        }
        catch (Exception)
        {
            SetStatus("Panoya kopyalanamadı. Tekrar deneyin.");
        }
    }

    private async void Query_Click(object sender, RoutedEventArgs e) => await RunQueryAsync();

    private void Help_Click(object sender, RoutedEventArgs e)
        => HelpPanel.Visibility = HelpPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private void ResetQuery_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        ImeiInput.Clear();
        ImeiList.ItemsSource = null;
        ClearResult();
        ResultStatus.Text = "Henüz sorgu yapılmadı.";
        // ClearResult leaves the "pending" presentation, so this call switches it back to the idle
        // state and also clears the device image.
        UpdateResultPresentation(null);
        SetStatus("Yeni sorgu için hazır.");
        ImeiInput.Focus();
    }

    private void CopyResult_Click(object sender, RoutedEventArgs e)
    {
        if (_displayedResult is null) return;
        try
        {
            // Empty fields are written as an em dash through Display, matching what the result
            // panel shows.
            Clipboard.SetText($"IMEI: {_displayedResult.Imei}\nKayıt Durumu: {_displayedResult.Status}\n" +
                              $"Kaynak: {Display(_displayedResult.Source)}\n" +
                              $"Sorgu Tarihi: {Display(_displayedResult.QueryDate)}\n" +
                              $"Marka / Model: {Display(_displayedResult.BrandModel)}");
            SetStatus("Sorgu bilgileri kopyalandı.");
        }
        catch (Exception)
        {
            SetStatus("Panoya kopyalanamadı. Tekrar deneyin.");
        }
    }

    private void ImeiInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (CompletedImeiText is not null)
        {
            // Shows the completed 15-digit number as soon as the input is a valid 14-digit prefix.
            CompletedImeiText.Text = ImeiQueryPage.TryCompleteImei(ImeiInput.Text, out var imei)
                ? "Tam IMEI: " + imei
                : "Tam IMEI: —";
        }

        if (InputCountText is not null)
            InputCountText.Text = $"{ImeiInput.Text.Length} / 14";
    }

    private async void ImeiInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled so the key is not processed any further after the query starts.
        e.Handled = true;
        await RunQueryAsync();
    }

    /// <summary>
    /// Runs the steps in this order: validate, start the operation, ensure the browser, navigate
    /// fresh, check the form, fill the IMEI, arm polling, then submit or hand over to the captcha
    /// panel. The result itself is detected later by CheckResultAsync, not here.
    /// </summary>
    private async Task RunQueryAsync()
    {
        if (_busy || _disposed) return;
        if (!ImeiQueryPage.TryCompleteImei(ImeiInput.Text, out var imei))
        {
            SetStatus("IMEI'nin ilk 14 rakamını girin; 15. hane otomatik hesaplanır.");
            return;
        }
        // StartOperation runs first so SetBusy disables the inputs and a second Enter or click
        // returns early.
        int id = StartOperation(imei);
        var token = _operation!.Token;
        ClearResult();
        SetStatus("Sorgu hazırlanıyor...");
        try
        {
            // WaitAsync caps the wait at 30 seconds and ties it to the query token. A timeout
            // throws TimeoutException into the general catch, while the setup task keeps running
            // and is reused by the next query unless it failed.
            await EnsureBrowserAsync().WaitAsync(TimeSpan.FromSeconds(30), token);
            token.ThrowIfCancellationRequested();
            await NavigateToFormAsync(token);
            var snapshot = await ReadPageAsync();
            token.ThrowIfCancellationRequested();
            // HasForm is true only when the page has the main form with its IMEI field.
            if (!snapshot.HasForm) throw new InvalidOperationException("Sorgu servisine erişilemedi. Tekrar deneyin.");
            var fill = await _browser!.ExecuteScriptAsync(ImeiQueryPage.FillImeiScript(imei));
            token.ThrowIfCancellationRequested();
            // ExecuteScriptAsync returns the script result as JSON text, so a script value of true
            // arrives as the string "true".
            if (fill != "true") throw new InvalidOperationException("IMEI alanı doldurulamadı.");
            // _waiting is set only after navigation and filling. Until then, the
            // NavigationCompleted handler and CheckResultAsync ignore the page, including the load
            // started by NavigateToFormAsync.
            _waiting = true;
            _deadline = DateTime.UtcNow.AddSeconds(90);
            _poll.Start();
            // When a captcha is visible, nothing is submitted here; the user's answer is sent by
            // SubmitHumanCaptchaAsync.
            if (snapshot.HasCaptcha)
            {
                await ShowManualCaptchaAsync(snapshot.Errors);
                return;
            }
            SetStatus("Sorgu sonucu bekleniyor...");
            var clicked = await _browser.ExecuteScriptAsync("""
                (() => {
                    const form = document.querySelector('form[name="mainForm"]');
                    const button = form?.querySelector('input[type="submit"], button[type="submit"]');
                    if (!button) return false;
                    button.click();
                    return true;
                })()
                """);
            token.ThrowIfCancellationRequested();
            if (clicked != "true") throw new InvalidOperationException("Resmî sorgu düğmesi bulunamadı.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // If Finish already ran for this query, its message is kept and not overwritten.
            // Cancellation is swallowed above for the same reason: Finish or unload has already
            // updated the UI.
            if (!_disposed && id == _operationId) Finish("Sorgu tamamlanamadı: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Replaces the previous token source and resets the waiting and captcha-mode flags. It returns
    /// the new id, which the caller compares after each await through Finish's increment.
    /// </summary>
    private int StartOperation(string imei)
    {
        _operation?.Dispose();
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _expectedImei = imei;
        _waiting = _manualCaptcha = false;
        SetBusy(true);
        return ++_operationId;
    }

    private Task EnsureBrowserAsync()
    {
        // Concurrent callers share one setup task through ??=. A failed or cancelled attempt is
        // discarded so the next query tries again.
        if (_initialization?.IsFaulted == true || _initialization?.IsCanceled == true) _initialization = null;
        return _initialization ??= InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        // The control is hosted before setup finishes, so _browser is non-null during setup. On
        // any failure it is disposed, cleared unless the window has unloaded, and the exception is
        // rethrown so the cached task faults.
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        _browser = browser;
        BrowserHost.Child = browser;
        try
        {
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelriZa", "WebView2", "ImeiQuery");
            // The browser profile lives in its own folder under LocalApplicationData.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            // Checking after each await stops setup when the window unloads mid-way; the throw
            // reaches the catch, which disposes the control.
            _lifetime.Token.ThrowIfCancellationRequested();
            await browser.EnsureCoreWebView2Async(environment);
            _lifetime.Token.ThrowIfCancellationRequested();
            browser.ZoomFactor = 0.85;
            var core = browser.CoreWebView2;
            // With host objects and web messages off, page script has no channel into .NET code.
            // With autofill and password saving off, typed values are not stored in the profile.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Block new windows, downloads and permission requests.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Every navigation is checked, including ones started by page script or form
            // submission. A rejected address is cancelled and, during a query, ends it as failed.
            core.NavigationStarting += (_, e) =>
            {
                if (!ImeiQueryPage.IsAllowedUrl(e.Uri))
                {
                    e.Cancel = true;
                    if (_busy) Finish("Yalnızca resmî IMEI sorgu sayfası bu panelde açılabilir.", true);
                    return;
                }
                // _navigating pauses result checks and captcha refresh while a page loads.
                // Clearing _captchaData and hiding the panel forces the next page's captcha to be
                // read and drawn afresh.
                _navigating = true;
                _captchaData = null;
                CaptchaPanel.Visibility = Visibility.Collapsed;
            };
            core.NavigationCompleted += async (_, e) =>
            {
                _navigating = false;
                // A submitted answer ends in a navigation, so clearing _captchaSubmitting here
                // allows another answer on the page that follows.
                _captchaSubmitting = false;
                if (_disposed || !_waiting) return;
                if (!e.IsSuccess)
                {
                    Finish("Resmî sayfaya bağlanılamadı: " + e.WebErrorStatus, true);
                    return;
                }
                // Checks the freshly loaded page at once instead of waiting for the next poll
                // tick.
                await CheckResultAsync();
            };
        }
        catch
        {
            browser.Dispose();
            if (!_disposed) _browser = null;
            throw;
        }
    }

    private async Task NavigateToFormAsync(CancellationToken token)
    {
        // Start every query from the official page so a stale captcha or result does not
        // influence the next submission.
        var core = _browser!.CoreWebView2;
        // The handler is attached before Navigate so the completion cannot be missed, and removed
        // in finally so later navigations do not touch this task. RunContinuationsAsynchronously
        // keeps the awaiting code from running inside the WebView2 event callback.
        var complete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Complete(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the first completion counts; TrySet ignores any later event.
            if (e.IsSuccess) complete.TrySetResult();
            else complete.TrySetException(new InvalidOperationException("Bağlantı hatası: " + e.WebErrorStatus));
        }
        core.NavigationCompleted += Complete;
        try
        {
            core.Navigate("https://www.turkiye.gov.tr/imei-sorgulama");
            // Gives up after 30 seconds or when the query is cancelled; either way, finally
            // detaches the handler.
            await complete.Task.WaitAsync(TimeSpan.FromSeconds(30), token);
        }
        finally { core.NavigationCompleted -= Complete; }
    }

    private async Task<ImeiPageSnapshot> ReadPageAsync()
    {
        // Only the visible result panel is trusted. Hidden fields from an unrelated official
        // page section must never be mistaken for a valid IMEI result.
        var core = _browser?.CoreWebView2 ?? throw new InvalidOperationException("Tarayıcı hazır değil.");
        // The address is checked both before and after the script, because the page may navigate
        // while the script runs.
        if (!ImeiQueryPage.IsAllowedUrl(core.Source)) throw new InvalidOperationException("Beklenmeyen sayfa adresi.");
        // Collects each dt/dd pair inside the result container into a label-to-text map. A
        // repeated label makes the whole snapshot report an error with no fields, so an ambiguous
        // result is never read. An element counts as visible only if it has client rects, so
        // elements hidden with display:none are ignored for captcha and error detection.
        var json = await core.ExecuteScriptAsync("""
            (() => {
                const visible = el => !!el && el.getClientRects().length > 0;
                const text = el => (el?.innerText || el?.textContent || '').trim();
                const result = document.querySelector('.resultContainer, #resultContainer');
                const fields = {};
                if (result) for (const dt of result.querySelectorAll('dt')) {
                    const dd = dt.nextElementSibling;
                    if (dd?.tagName === 'DD') {
                        const label = text(dt);
                        if (Object.prototype.hasOwnProperty.call(fields, label))
                            return { hasForm: false, hasCaptcha: false, hasResult: true, fields: {}, errors: ['Tekrarlanan sonuç alanı.'] };
                        fields[label] = text(dd);
                    }
                }
                const captcha = Array.from(document.querySelectorAll(
                    'img.captchaImage, img[src*="captcha" i], input[name="captcha_name"], input[name="captcha"], input[id*="captcha" i]:not([type="hidden"]), .g-recaptcha, .h-captcha, .cf-turnstile, iframe[src*="recaptcha"], iframe[src*="hcaptcha"]'
                )).some(visible);
                const errors = Array.from(document.querySelectorAll(
                    '.errorContainer, .errorMessage, .fieldError, .alert-danger, .warningContainer'
                )).filter(visible).map(text).filter(Boolean);
                return { hasForm: !!document.querySelector('form[name="mainForm"] #txtImei'),
                    hasCaptcha: captcha, hasResult: !!result && visible(result), fields, errors };
            })()
            """);
        if (!ImeiQueryPage.IsAllowedUrl(core.Source)) throw new InvalidOperationException("Sorgu sırasında sayfa adresi değişti.");
        return ImeiQueryPage.ReadSnapshot(json);
    }

    private async Task CheckResultAsync()
    {
        // Each flag means another step owns the page at this moment: a check already running, a
        // page loading, or a captcha refresh in progress.
        if (_disposed || !_waiting || _checking || _navigating || _refreshingCaptcha || _expectedImei is null) return;
        int id = _operationId;
        _checking = true;
        try
        {
            // The deadline is checked before reading, so a stuck page ends the query even if every
            // read still succeeds.
            if (DateTime.UtcNow > _deadline)
            {
                Finish("Sorgu zaman aşımına uğradı. Tekrar Sorgula'ya basın.", true);
                return;
            }
            var snapshot = await ReadPageAsync();
            if (_disposed || id != _operationId) return;
            // ReadResult gives null until a result for the expected IMEI is present.
            var result = ImeiQueryPage.ReadResult(snapshot, _expectedImei);
            if (result is not null)
            {
                string? historyError = null;
                // A failed history write does not fail the query; its message is added to the
                // final status.
                try { await _historyStore.AppendAsync(result); }
                catch (Exception ex) { historyError = ex.Message; }
                if (_disposed || id != _operationId) return;
                BindResult(result);
                Finish(historyError is null
                    ? "Sorgu tamamlandı."
                    : "Sorgu tamamlandı; TXT kaydedilemedi: " + historyError);
                // The history list is reloaded only when the panel is open, so the new entry
                // appears there.
                if (HistoryPanel.Visibility == Visibility.Visible) await LoadHistoryAsync();
                return;
            }
            // Without a result, a visible captcha is shown. This also covers a wrong answer, where
            // the form returns with the captcha and an error text.
            if (snapshot.HasCaptcha)
            {
                await ShowManualCaptchaAsync(snapshot.Errors);
                return;
            }
            // Error texts without a captcha end the query. With neither a result nor errors,
            // nothing happens and the next tick tries again.
            if (snapshot.Errors.Length != 0) Finish(string.Join(" ", snapshot.Errors), true);
        }
        catch (Exception ex) { if (!_disposed && id == _operationId) Finish("Sonuç okunamadı: " + ex.Message, true); }
        finally { _checking = false; }
    }

    private async Task ShowManualCaptchaAsync(string[] errors)
    {
        if (_loadingCaptcha || _refreshingCaptcha || _disposed || _expectedImei is null) return;
        int id = _operationId;
        _loadingCaptcha = true;
        try
        {
            // The first captcha of a query switches to manual mode and moves the deadline to 10
            // minutes; later calls keep that deadline.
            if (!_manualCaptcha)
            {
                _manualCaptcha = true;
                _deadline = DateTime.UtcNow.AddMinutes(10);
            }
            await _browser!.ExecuteScriptAsync(ImeiQueryPage.FillImeiScript(_expectedImei));
            // Finds a visible captcha input inside the main form and a visible captcha image, then
            // copies the image through a canvas into a PNG data URL. Images over 1024×512 are
            // rejected. A canvas that throws on drawing or export, for example a cross-origin
            // image, also yields 'unsupported'.
            var json = await _browser.ExecuteScriptAsync("""
                (() => {
                    const visible = el => !!el && el.getClientRects().length > 0;
                    const form = document.querySelector('form[name="mainForm"]');
                    const input = Array.from(form?.querySelectorAll('input[name="captcha_name"], input[name="captcha"], input[id*="captcha" i]:not([type="hidden"])') || []).find(visible);
                    const image = Array.from(document.querySelectorAll('img.captchaImage, img[src*="captcha" i], img[id*="captcha" i]')).find(visible);
                    if (!input || !image) return { state: 'unsupported' };
                    if (!image.complete || !image.naturalWidth) return { state: 'loading' };
                    if (image.naturalWidth > 1024 || image.naturalHeight > 512) return { state: 'unsupported' };
                    try {
                        const canvas = document.createElement('canvas');
                        canvas.width = image.naturalWidth; canvas.height = image.naturalHeight;
                        canvas.getContext('2d').drawImage(image, 0, 0);
                        return { state: 'ready', dataUrl: canvas.toDataURL('image/png') };
                    } catch (_) { return { state: 'unsupported' }; }
                })()
                """);
            if (_disposed || id != _operationId) return;
            var captcha = System.Text.Json.JsonSerializer.Deserialize<ImeiCaptchaImage>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The image has not finished decoding yet; the query keeps waiting, and the next poll
            // tick calls this method again.
            if (captcha?.State == "loading")
            {
                SetStatus("Güvenlik kodu görseli yükleniyor...");
                return;
            }
            // Anything other than a ready PNG data URL of at most 2,000,000 characters throws.
            // RunQueryAsync or CheckResultAsync catch the exception and end the query.
            if (captcha?.State != "ready" || !captcha.DataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                || captcha.DataUrl.Length > 2_000_000)
            {
                throw new InvalidOperationException("Güvenlik kodu görseli alınamadı. Sorguyu tekrar deneyin.");
            }
            // Every poll tick reads the same captcha again. Redrawing only on a changed image
            // keeps the input from being cleared every second while the user types.
            if (_captchaData != captcha.DataUrl)
            {
                var payload = captcha.DataUrl["data:image/png;base64,".Length..];
                using var stream = new MemoryStream(Convert.FromBase64String(payload));
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed at the end of the block. Freeze makes the bitmap immutable.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                CaptchaImage.Source = image;
                _captchaData = captcha.DataUrl;
                CaptchaInput.Clear();
                CaptchaInput.IsEnabled = CaptchaRefreshButton.IsEnabled = CaptchaContinueButton.IsEnabled = true;
                CaptchaPanel.Visibility = Visibility.Visible;
                CaptchaInput.Focus();
            }
            // Shows the page's error texts, such as a rejected answer, under the captcha.
            CaptchaError.Text = string.Join(" ", errors);
            if (_waiting) SetStatus(errors.Length != 0 ? string.Join(" ", errors) : "Güvenlik kodunu girmeniz bekleniyor.");
        }
        finally { _loadingCaptcha = false; }
    }

    private async void CaptchaContinue_Click(object sender, RoutedEventArgs e)
        => await SubmitHumanCaptchaAsync();

    private async void CaptchaRefresh_Click(object sender, RoutedEventArgs e)
        => await RefreshHumanCaptchaAsync();

    /// <summary>
    /// Clears the shown image and _captchaData before clicking, so the following
    /// ShowManualCaptchaAsync always redraws. The script clicks the visible captcha image and
    /// reports true only if its src changed synchronously.
    /// </summary>
    private async Task RefreshHumanCaptchaAsync()
    {
        if (_disposed || !_waiting || !_manualCaptcha || _captchaSubmitting || _refreshingCaptcha || _loadingCaptcha || _navigating)
            return;
        int id = _operationId;
        _refreshingCaptcha = true;
        CaptchaInput.IsEnabled = CaptchaContinueButton.IsEnabled = CaptchaRefreshButton.IsEnabled = false;
        CaptchaInput.Clear();
        CaptchaError.Text = string.Empty;
        CaptchaImage.Source = null;
        _captchaData = null;
        try
        {
            if (!ImeiQueryPage.IsAllowedUrl(_browser?.CoreWebView2?.Source))
                throw new InvalidOperationException("Sorgu oturumu hazır değil.");
            SetStatus("Yeni güvenlik kodu yükleniyor...");
            var refreshed = await _browser!.ExecuteScriptAsync("""
                (() => {
                    const image = Array.from(document.querySelectorAll('img.captchaImage'))
                        .find(el => el.getClientRects().length > 0);
                    if (!image) return false;
                    const previous = image.src;
                    image.click();
                    return image.src !== previous;
                })()
                """);
            if (_disposed || id != _operationId) return;
            if (refreshed != "true")
            {
                // ShowManualCaptchaAsync returns at once while _refreshingCaptcha is set, so the
                // flag is lowered first. The call redraws the unchanged image that was cleared
                // above, and the notice is set afterwards so it replaces the empty error text.
                _refreshingCaptcha = false;
                await ShowManualCaptchaAsync([]);
                CaptchaError.Text = "Yenileme henüz hazır değil. Biraz bekleyip yeniden basın.";
                return;
            }
        }
        catch (Exception ex)
        {
            // A refresh failure ends the whole query.
            if (!_disposed && id == _operationId) Finish(ex.Message, true);
            return;
        }
        finally { _refreshingCaptcha = false; }

        // Runs only on the success path, after finally has cleared the refresh flag.
        if (_disposed || id != _operationId) return;
        try { await ShowManualCaptchaAsync([]); }
        catch (Exception ex)
        {
            if (!_disposed && id == _operationId) Finish(ex.Message, true);
        }
    }

    private async void CaptchaInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SubmitHumanCaptchaAsync();
    }

    private async Task SubmitHumanCaptchaAsync()
    {
        // A captcha must be on screen, since _captchaData is non-null, and no refresh or earlier
        // submission may be in progress.
        if (_disposed || !_waiting || !_manualCaptcha || _captchaSubmitting || _refreshingCaptcha || _captchaData is null) return;
        string answer = CaptchaInput.Text.Trim();
        if (answer.Length == 0)
        {
            CaptchaError.Text = "Görseldeki güvenlik kodunu girin.";
            return;
        }
        int id = _operationId;
        // The flag stays set after a successful submit. The NavigationCompleted handler or Finish
        // clears it, and the controls are re-enabled only when a new captcha image is drawn.
        _captchaSubmitting = true;
        CaptchaInput.IsEnabled = CaptchaContinueButton.IsEnabled = CaptchaRefreshButton.IsEnabled = false;
        CaptchaError.Text = string.Empty;
        try
        {
            if (!ImeiQueryPage.IsAllowedUrl(_browser?.CoreWebView2?.Source))
                throw new InvalidOperationException("Sorgu oturumu hazır değil.");
            // The answer is inserted by FillCaptchaScript, never concatenated into script here.
            var text = await _browser!.ExecuteScriptAsync(ImeiQueryPage.FillCaptchaScript(answer));
            if (_disposed || id != _operationId) return;
            if (text != "true") throw new InvalidOperationException("Güvenlik kodu alanı bulunamadı.");
            SetStatus("Güvenlik kodu gönderiliyor...");
            // Clicking submit starts a navigation. NavigationStarting validates it, and
            // NavigationCompleted then checks the result.
            var clicked = await _browser.ExecuteScriptAsync("""
                (() => {
                    const form = document.querySelector('form[name="mainForm"]');
                    const button = form?.querySelector('input[type="submit"], button[type="submit"]');
                    if (!button) return false;
                    button.click();
                    return true;
                })()
                """);
            if (_disposed || id != _operationId) return;
            if (clicked != "true") throw new InvalidOperationException("Sorgu gönderilemedi.");
        }
        catch (Exception ex) { if (!_disposed && id == _operationId) Finish(ex.Message, true); }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Stop halts a page that is still loading. Finish then invalidates the query id so pending
        // continuations drop their work.
        _browser?.CoreWebView2?.Stop();
        Finish("Sorgu durduruldu.", true);
    }

    /// <summary>
    /// Ends the current query. Incrementing the id first makes every in-flight continuation see a
    /// mismatch. On success, callers bind the result beforehand, so only the failed path changes
    /// the result presentation, which also clears the displayed result and device image.
    /// </summary>
    private void Finish(string message, bool failed = false)
    {
        _operationId++;
        _operation?.Cancel();
        _poll.Stop();
        _waiting = false;
        _expectedImei = null;
        _captchaSubmitting = false;
        _captchaData = null;
        CaptchaInput.Clear();
        CaptchaImage.Source = null;
        CaptchaPanel.Visibility = Visibility.Collapsed;
        SetBusy(false);
        if (failed)
        {
            ResultStatus.Text = "Sonuç alınamadı.";
            UpdateResultPresentation(null, failed: true);
        }
        SetStatus(message);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The cancel button is enabled only while a query runs, and every other query control only
        // while none does.
        QueryButton.IsEnabled = ImeiInput.IsEnabled = !busy;
        ClearButton.IsEnabled = NewQueryButton.IsEnabled = !busy;
        HistoryShowButton.IsEnabled = !busy && HistoryGrid.SelectedItem is ImeiQueryHistoryEntry;
        CancelButton.IsEnabled = busy;
    }

    private void SetStatus(string message)
    {
        // Unchanged messages are skipped, and nothing is written after unload.
        if (_disposed || QueryStatus.Text == message) return;
        QueryStatus.Text = message;
    }

    private void BindResult(ImeiQueryResult result)
    {
        ResultImei.Text = result.Imei;
        ResultStatus.Text = result.Status;
        ResultSource.Text = Display(result.Source);
        ResultDate.Text = Display(result.QueryDate);
        ResultModel.Text = Display(result.BrandModel);
        UpdateResultPresentation(result);
        // The task is not awaited. LoadDeviceImageAsync checks its own request id, so a later
        // result or reset supersedes it.
        _ = LoadDeviceImageAsync(result.BrandModel);
    }

    private void ResetDeviceImage()
    {
        // unchecked allows the counter to wrap; only equality with a captured value matters.
        unchecked { _imageRequestId++; }
        _imageOperation?.Cancel();
        _imageOperation?.Dispose();
        _imageOperation = null;
        DevicePhoto.Source = null;
        DevicePhoto.Visibility = Visibility.Collapsed;
        DevicePhotoPlaceholder.Visibility = Visibility.Visible;
        DevicePhotoStatus.Text = "CİHAZ GÖRSELİ";
        DevicePhoto.ToolTip = null;
    }

    private async Task LoadDeviceImageAsync(string? brandModel)
    {
        ResetDeviceImage();
        if (_disposed) return;
        // An em dash or hyphen counts as no model, the same placeholder Display uses for empty
        // values.
        if (string.IsNullOrWhiteSpace(brandModel) || brandModel.Trim() is "—" or "-")
        {
            DevicePhotoStatus.Text = "Model bilgisi yok";
            return;
        }

        // Captured after ResetDeviceImage has already bumped the counter, so it identifies this
        // load.
        int requestId = _imageRequestId;
        _imageOperation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _imageOperation.Token;
        DevicePhotoStatus.Text = "Görsel aranıyor...";
        try
        {
            var imagePath = await _findDeviceImage(brandModel, token);
            // After the await, the result is used only if the window is open, this load was not
            // cancelled, and no newer reset happened.
            if (_disposed || token.IsCancellationRequested || requestId != _imageRequestId) return;
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                DevicePhotoStatus.Text = "Görsel bulunamadı";
                return;
            }

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 320 pixels wide with no height set keeps the aspect ratio. OnLoad reads
            // the file fully during EndInit.
            image.DecodePixelWidth = 320;
            image.UriSource = new Uri(Path.GetFullPath(imagePath), UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            DevicePhoto.Source = image;
            DevicePhoto.Visibility = Visibility.Visible;
            DevicePhotoPlaceholder.Visibility = Visibility.Collapsed;
            DevicePhotoStatus.Text = "MODEL GÖRSELİ";
            DevicePhoto.ToolTip = brandModel;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!_disposed && !token.IsCancellationRequested && requestId == _imageRequestId)
                DevicePhotoStatus.Text = "Görsel yüklenemedi";
        }
    }

    /// <summary>
    /// Sets the idle, pending or failed texts first, then overrides them for a result. Failed
    /// colours are applied last, so they win. A null result also clears the device image and
    /// disables copying.
    /// </summary>
    private void UpdateResultPresentation(ImeiQueryResult? result, bool pending = false, bool failed = false)
    {
        if (result is null) ResetDeviceImage();
        _displayedResult = result;
        CopyResultButton.IsEnabled = result is not null;

        string panel = "#102D43", accent = "#155487";
        StatusTitle.Text = failed ? "Sorgu Tamamlanamadı" : pending ? "Sorgulanıyor" : "Sorguya Hazır";
        StatusDescription.Text = failed
            ? "Sorgu alanındaki durum bilgisini kontrol edin."
            : pending ? "Cihazın kayıt bilgileri bekleniyor." : "IMEI girerek cihazın kayıt durumunu görüntüleyin.";
        StatusIcon.Text = failed ? "\uE7BA" : "\uE721"; // Warning / Search
        SummaryStatus.Text = failed ? "Sonuç alınamadı" : "Sorgu bekleniyor";
        SummaryDate.Text = SummaryModel.Text = "—";

        if (result is not null)
        {
            StatusTitle.Text = "Sorgu Tamamlandı";
            StatusDescription.Text = "Kayıt bilgileri sorgu sonucundan alındı.";
            StatusIcon.Text = "\uE73E"; // CheckMark
            SummaryStatus.Text = result.Status;
            SummaryDate.Text = Display(result.QueryDate);
            SummaryModel.Text = Display(result.BrandModel);

            // Replaces the dotless ı and dotted İ before upper-casing so the invariant culture
            // gives plain I. For example, "Kayıtlı" becomes "KAYITLI", "Kayıtlı değil" becomes
            // "KAYITLI DEĞIL" and "Kayıt dışı" becomes "KAYIT DIŞI".
            string normalized = result.Status.Trim().Replace('ı', 'i').Replace('İ', 'I').ToUpperInvariant();
            if (normalized is "IMEI NUMARASI KAYITLI" or "KAYITLI")
            {
                panel = "#103B32"; accent = "#00A96D";
                StatusTitle.Text = "Kayıtlı Cihaz";
                StatusDescription.Text = "Bu IMEI numarası kayıtlı olarak bildirildi.";
                SummaryStatus.Text = "Kayıtlı";
            }
            else if (normalized.Contains("KAYIT DIŞI", StringComparison.Ordinal)
                     || normalized.Contains("KAYITLI DEĞIL", StringComparison.Ordinal))
            {
                panel = "#3A2029"; accent = "#A33D50";
                StatusTitle.Text = "Kayıt Durumunu Kontrol Edin";
            }
        }
        if (failed) { panel = "#392E21"; accent = "#9C702D"; }

        StatusBanner.Background = PresentationBrush(panel);
        StatusIconTile.Background = PresentationBrush(accent);
        SummaryStatus.ToolTip = SummaryStatus.Text;
        SummaryDate.ToolTip = SummaryDate.Text;
        SummaryModel.ToolTip = SummaryModel.Text;
    }

    private static System.Windows.Media.SolidColorBrush PresentationBrush(string color)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));

    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Resets the result fields and the captcha panel for a new query and shows the pending
    /// presentation.
    /// </summary>
    private void ClearResult()
    {
        ResultImei.Text = ResultSource.Text = ResultDate.Text = ResultModel.Text = "—";
        ResultStatus.Text = "Sorgu bekleniyor...";
        CaptchaPanel.Visibility = Visibility.Collapsed;
        CaptchaInput.Clear();
        CaptchaImage.Source = null;
        CaptchaError.Text = string.Empty;
        _captchaData = null;
        UpdateResultPresentation(null, pending: true);
    }

    private void Root_Unloaded(object sender, RoutedEventArgs e)
    {
        // Runs once. _disposed is set first so continuations that resume later stop, then the id
        // is bumped and timer, tokens and browser are shut down.
        if (_disposed) return;
        _disposed = true;
        ResetDeviceImage();
        _operationId++;
        _poll.Stop();
        _operation?.Cancel();
        _lifetime.Cancel();
        _browser?.Dispose();
    }
}
