/*
 * Dialog for adding or editing a shared archive link of one kind, in edit mode when an existing
 * entry is passed. On save, the form becomes an entry that is validated locally, then sent to the
 * service's create or update call with the license token under a 25-second timeout. On success the
 * returned entry is exposed through CreatedEntry and the dialog result becomes true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class ArchiveLinkCreateWindow : Window
{
    private readonly SharedArchiveService _service;
    private readonly ArchiveLinkKind _kind;
    private readonly string _licenseToken;
    /// <summary>
    /// Non-null means edit mode; its identity, submitter, status and review fields are carried over
    /// into the saved entry.
    /// </summary>
    private readonly ArchiveLinkEntry? _editingEntry;
    /// <summary>
    /// True only while the service request runs; OnClosing reads it to refuse closing.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Set to the service's returned entry after a successful save; stays null on cancel or
    /// failure.
    /// </summary>
    public ArchiveLinkEntry? CreatedEntry { get; private set; }

    public ArchiveLinkCreateWindow(ArchiveLinkKind kind, string licenseToken, SharedArchiveService service, ArchiveLinkEntry? editingEntry = null)
    {
        _kind = kind; _licenseToken = licenseToken; _service = service; _editingEntry = editingEntry;
        InitializeComponent();
        Title = txtHeading.Text = ArchiveLinkKinds.Category(kind) + " Ekle";
        if (editingEntry is not null)
        {
            Title = txtHeading.Text = ArchiveLinkKinds.Category(kind) + " Düzenle";
            btnSave.Content = "Güncelle";
            SetInitialValues(editingEntry.Brand, editingEntry.Model, editingEntry.Codename, editingEntry.MemoryType, editingEntry.FileType);
            txtDescription.Text = editingEntry.Description;
            txtUrl.Text = editingEntry.Url;
            txtSharingInfo.Text = "Değişiklikler aynı kayda kaydedilir. Mevcut onay akışı gereği güncellenen kayıt yeniden incelemeye alınır.";
        }
        // The dumpFields panel is shown only for kinds that ArchiveLinkKinds reports as having
        // file metadata; the entry is still built from every text box whether visible or not.
        dumpFields.Visibility = ArchiveLinkKinds.HasFileMetadata(kind) ? Visibility.Visible : Visibility.Collapsed;
        DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 680, 680, 520, 480);

        Loaded += (_, _) =>
        {
            txtModel.Focus();
        };
    }

    public void SetInitialValues(string brand, string model, string codename, string memoryType = "", string fileType = "")
    {
        txtBrand.Text = brand;
        txtModel.Text = model;
        txtCodename.Text = codename;
        txtMemoryType.Text = memoryType;
        txtFileType.Text = fileType;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // New entries get Guid.Empty as Id, a fresh 32-character hex EntryId, Pending status and
        // the current UTC creation time; edits keep these from the existing entry, and
        // UpdatedAtUtc is always now.
        var entry = new ArchiveLinkEntry
        {
            Id = _editingEntry?.Id ?? Guid.Empty,
            EntryId = _editingEntry?.EntryId ?? Guid.NewGuid().ToString("N"),
            SubmittedByUserId = _editingEntry?.SubmittedByUserId,
            SubmittedByName = _editingEntry?.SubmittedByName,
            Brand = txtBrand.Text.Trim(),
            Model = txtModel.Text.Trim(),
            Codename = txtCodename.Text.Trim(),
            MemoryType = txtMemoryType.Text.Trim(),
            FileType = txtFileType.Text.Trim(),
            Description = txtDescription.Text.Trim(),
            Url = txtUrl.Text.Trim(),
            Status = _editingEntry?.Status ?? ArchiveLinkStatus.Pending,
            ModerationNote = _editingEntry?.ModerationNote,
            CreatedAtUtc = _editingEntry?.CreatedAtUtc ?? DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            ReviewedAtUtc = _editingEntry?.ReviewedAtUtc,
            ReviewedByAdminName = _editingEntry?.ReviewedByAdminName
        };

        // A non-null result is the message to show; nothing is sent and the dialog stays open.
        var validationError = ArchiveLinkEntryValidator.Validate(entry);
        if (validationError is not null)
        {
            MessageBox.Show(validationError, "SelriZa.NET", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabling both buttons blocks a second save or a cancel while awaiting; the flag also
        // makes OnClosing veto closing.
        _isSaving = true;
        btnSave.IsEnabled = false;
        btnCancel.IsEnabled = false;
        txtSaveStatus.Text = "Kayıt gönderiliyor...";
        Cursor = System.Windows.Input.Cursors.Wait;
        // The token fires after 25 seconds; a resulting TaskCanceledException is reported as a
        // timeout, any other exception with its message.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));

        ArchiveLinkEntry? savedEntry = null;
        string? errorMessage = null;
        try
        {
            savedEntry = _editingEntry is null
                ? await _service.CreateArchiveLinkAsync(_kind, entry, _licenseToken, cancellation.Token)
                : await _service.UpdateArchiveLinkAsync(_kind, entry, _licenseToken, cancellation.Token);
        }
        catch (TaskCanceledException)
        {
            errorMessage = "Kayıt işlemi zaman aşımına uğradı.";
        }
        catch (Exception ex)
        {
            errorMessage = "Kayıt tamamlanamadı:\n" + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the window is usable and closable again before
            // any message box appears.
            _isSaving = false;
            Cursor = System.Windows.Input.Cursors.Arrow;
            btnSave.IsEnabled = true;
            btnCancel.IsEnabled = true;
            txtSaveStatus.Text = "";
        }

        if (errorMessage is not null)
        {
            MessageBox.Show(errorMessage, "SelriZa.NET", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CreatedEntry = savedEntry;
        // Setting DialogResult closes a window shown with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Close attempts during a save, such as from the title bar, are cancelled and the status
        // text says the response is still awaited.
        if (_isSaving)
        {
            e.Cancel = true;
            txtSaveStatus.Text = "Kayıt yanıtı bekleniyor...";
        }
        base.OnClosing(e);
    }
}
