/*
 * A WPF dialog that gets Android evidence, either by reading a connected device over ADB or by
 * importing a bugreport file, shows the resulting snapshot and hands it back through Result and
 * DialogResult. Every read or import path sets Result through ShowSnapshot, which also fills the
 * text panes and sets the status. Only one operation runs at a time, tracked by _operation. Apply
 * is enabled only when the snapshot has an identity and either its model matches the form model or
 * the device model is accepted.
 */
using Microsoft.Win32;
using SelriZa.Android.Models;
using SelriZa.Android.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SelriZa.UI.Views;

public partial class AndroidAdbEvidenceWindow : Window
{
    public AndroidAdbSnapshot? Result { get; private set; }
    /// <summary>
    /// True when the checkbox is checked or the form model is blank, so an empty form model always
    /// accepts the device's own model.
    /// </summary>
    public bool UseDeviceModel => chkUseModel.IsChecked == true || string.IsNullOrWhiteSpace(_formModel);

    private readonly AndroidAdbEvidenceCollector _collector = new();
    private readonly string _formModel;
    /// <summary>
    /// Non-null while a list, read or import is running; each handler returns early while it is
    /// set, and Cancel_Click cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set on Closing so that awaited continuations stop writing to controls once the window is
    /// closing.
    /// </summary>
    private bool _closed;

    public AndroidAdbEvidenceWindow(string formModel, AndroidAdbSnapshot? existing = null)
    {
        InitializeComponent();
        _formModel = formModel;

        // Shows a previously collected snapshot right away, so Apply can be enabled without a new
        // read.
        if (existing is not null)
            ShowSnapshot(existing);

        Closing += (_, _) =>
        {
            _closed = true;
            _operation?.Cancel();
        };
    }

    private void SetBusy(bool value)
    {
        cmbDevices.IsEnabled = chkUseModel.IsEnabled = btnDetach.IsEnabled = btnImport.IsEnabled =
            btnRead.IsEnabled = btnRefresh.IsEnabled = !value;
        btnCancel.IsEnabled = value;
        // Export needs an idle window and a result.
        btnExport.IsEnabled = !value && Result is not null;
        UpdateApply();
    }

    private void UpdateApply()
    {
        // Returns early while btnApply is not yet assigned, for example if the checkbox event
        // fires during InitializeComponent.
        if (btnApply is null)
            return;

        // While an operation runs, Apply stays disabled even if an older Result exists.
        btnApply.IsEnabled = _operation is null && Result?.HasIdentity == true &&
            (UseDeviceModel || AndroidAdbEvidenceAnalyzer.MatchesModel(Result, _formModel));
    }

    private void UseModel_Changed(object sender, RoutedEventArgs e) => UpdateApply();

    private void ClearCandidate()
    {
        // Drops the earlier snapshot so that a failed or cancelled read cannot leave it
        // applicable.
        Result = null;
        chkUseModel.IsChecked = false;
        txtIdentity.Text = "Yeni kayıt bekleniyor; önceki görüntülenen kayıt temizlendi.";
        txtFindings.Text = txtRaw.Text = "";
        btnExport.IsEnabled = false;
        UpdateApply();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null)
            return;

        _operation = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            var read = await _collector.ListDevicesAsync(_operation.Token);
            if (_closed)
                return;

            var devices = AndroidAdbEvidenceCollector.ParseDevices(read.Output);
            cmbDevices.ItemsSource = devices;

            // If exactly one device can be read, it is preselected; with one readable device and
            // one unreadable device, the readable one is chosen.
            var readable = devices.Where(d => d.CanRead).ToArray();
            if (readable.Length == 1)
                cmbDevices.SelectedItem = readable[0];

            txtStatus.Text = read.Status != AndroidReadStatus.Read
                ? "ADB cihaz listesi okunamadı: " + read.Error
                : devices.Count == 0
                    ? "Cihaz bulunamadı. Kablo, sürücü ve USB hata ayıklamayı kontrol edin."
                    : "Cihazı seçin. unauthorized: telefondan bilgisayara izin verin; offline: bağlantıyı kontrol edin.";
        }
        catch (Exception ex)
        {
            if (!_closed)
                txtStatus.Text = "Cihaz listesi alınamadı: " + ex.Message;
        }
        finally
        {
            // Disposed and cleared in every outcome, so the next click can start a new operation.
            _operation?.Dispose();
            _operation = null;
            if (!_closed)
                SetBusy(false);
        }
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null)
            return;

        // Only a selected device whose CanRead is true is read.
        if (cmbDevices.SelectedItem is not AndroidAdbDevice device || !device.CanRead)
        {
            txtStatus.Text = "Önce cihazları yenileyip yetkili ve bağlı bir cihaz seçin.";
            return;
        }

        _operation = new CancellationTokenSource();
        SetBusy(true);
        // Runs after SetBusy(true), so UpdateApply sees _operation set and keeps Apply disabled.
        ClearCandidate();

        try
        {
            // Progress created on the UI thread posts each message back to it, so txtStatus can be
            // updated directly.
            var progress = new Progress<string>(message =>
            {
                if (!_closed)
                    txtStatus.Text = message;
            });

            var snapshot = await _collector.CollectAsync(device.Serial, progress, _operation.Token);
            if (!_closed) ShowSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            if (!_closed)
                txtStatus.Text = "Okuma tamamlanamadı: " + ex.Message;
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            if (!_closed)
                SetBusy(false);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null)
            return;

        var dialog = new OpenFileDialog
        {
            Title = "Android bugreport seç",
            Filter = "Android Bugreport (*.zip;*.txt)|*.zip;*.txt",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
            return;

        _operation = new CancellationTokenSource();
        SetBusy(true);
        ClearCandidate();
        txtStatus.Text = "Bugreport yerelde inceleniyor...";

        try
        {
            var token = _operation.Token;
            // Task.Run keeps the import off the UI thread; passing the token to Task.Run as well
            // means a cancellation before the task starts skips it.
            var snapshot = await Task.Run(() => AndroidBugreportImporter.ImportAsync(dialog.FileName, token), token);
            if (!_closed) ShowSnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
            if (!_closed) txtStatus.Text = "Bugreport içe aktarımı durduruldu.";
        }
        catch (Exception ex)
        {
            if (!_closed) txtStatus.Text = "Bugreport alınamadı: " + ex.Message;
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            if (!_closed)
                SetBusy(false);
        }
    }

    private void ShowSnapshot(AndroidAdbSnapshot snapshot)
    {
        Result = snapshot;
        txtIdentity.Text =
            $"{snapshot.DisplayModel} · Android {snapshot.AndroidVersion} · Seri: {snapshot.Serial} · {snapshot.Source}";
        txtFindings.Text = AndroidAdbEvidenceAnalyzer.BuildReport(snapshot, false);
        txtRaw.Text = AndroidAdbEvidenceAnalyzer.BuildReport(snapshot, true);
        // The status has three cases: no identity means the snapshot can be viewed but not
        // applied; otherwise a blank or matching form model gives a count summary, and a mismatch
        // tells the user to change the form model.
        txtStatus.Text = !snapshot.HasIdentity
            ? "Cihaz modeli okunamadı. Rapor incelenebilir/kaydedilebilir; başka cihaza bağlanmaması için analize eklenemez."
            : string.IsNullOrWhiteSpace(_formModel) || AndroidAdbEvidenceAnalyzer.MatchesModel(snapshot, _formModel)
                ? $"{snapshot.Findings.Count} bulgu · {snapshot.Reads.Count(r => r.Status == AndroidReadStatus.Read)}/{snapshot.Reads.Count} kaynak okundu. Ölçümlerle birlikte değerlendirin."
                : "Form modeli (" + _formModel + ") ile kayıt modeli farklı. Bağlamak için form modelini değiştirme seçeneğini kullanın.";
        // During a read or import, _operation is still set, so Export stays disabled until the
        // finally block calls SetBusy(false).
        btnExport.IsEnabled = _operation is null;
        UpdateApply();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _operation?.Cancel();

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Re-checks the conditions before closing, so the dialog only returns true when Apply
        // would be enabled.
        UpdateApply();
        if (btnApply.IsEnabled)
        {
            DialogResult = true;
        }
    }

    private void Detach_Click(object sender, RoutedEventArgs e)
    {
        // Closes with true and a null Result, so the caller gets a confirmed dialog with no
        // snapshot.
        Result = null;
        DialogResult = true;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (Result is null)
            return;

        var dialog = new SaveFileDialog
        {
            Filter = "TXT raporu (*.txt)|*.txt",
            FileName = $"android-adb-{Result.Id:N}.txt"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Writes the same full report that txtRaw shows (BuildReport with true).
            File.WriteAllText(dialog.FileName, AndroidAdbEvidenceAnalyzer.BuildReport(Result, true));
            txtStatus.Text = "TXT raporu yerelde kaydedildi.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = "TXT kaydedilemedi: " + ex.Message;
        }
    }
}
