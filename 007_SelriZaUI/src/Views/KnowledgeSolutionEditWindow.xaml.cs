/*
 * Edits an existing knowledge solution and sends the changes through the knowledge API client
 * under the given license token. The constructor fills the combo boxes before copying the record
 * into the form. Saving validates the required fields, builds a trimmed update request and awaits
 * the update; success closes the window with a true dialog result. One cancellation source is
 * shared by save attempts and window closing, so starting a new save or closing the window cancels
 * any request still in flight.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class KnowledgeSolutionEditWindow : Window
{
    private readonly KnowledgeApiClient _apiClient = new();
    private readonly KnowledgeSolutionResponse _solution;
    private readonly string _licenseToken;
    /// <summary>
    /// Null until the first save; it is replaced on each save attempt and cancelled on close.
    /// </summary>
    private System.Threading.CancellationTokenSource? _requestCancellationTokenSource;

    public KnowledgeSolutionEditWindow(KnowledgeSolutionResponse solution, string licenseToken)
    {
        _solution = solution;
        _licenseToken = licenseToken;

        // The options must exist before LoadSolution sets SelectedValue, because a selection by
        // value can only match items already in ItemsSource.
        InitializeComponent();
        InitializeOptions();
        LoadSolution();
    }

    /// <summary>
    /// Cancelling here stops a pending update from being reported after the window is gone.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        _requestCancellationTokenSource?.Cancel();
        _requestCancellationTokenSource?.Dispose();
        base.OnClosed(e);
    }

    private void InitializeOptions()
    {
        cmbResultStatus.ItemsSource = new[]
        {
            new OptionItem("Çözüldü", 0),
            new OptionItem("Kısmen Çözüldü", 1),
            new OptionItem("Çözülmedi", 2)
        };

        cmbRiskLevel.ItemsSource = new[]
        {
            new OptionItem("Düşük", 0),
            new OptionItem("Orta", 1),
            new OptionItem("Yüksek", 2),
            new OptionItem("Kritik", 3)
        };
    }

    private void LoadSolution()
    {
        txtBrand.Text = _solution.Brand;
        txtModel.Text = _solution.Model;
        txtCodename.Text = _solution.Codename;
        txtSoftwareVersion.Text = _solution.SoftwareVersion;
        txtOsVersion.Text = _solution.OsVersion;
        txtIssueCategory.Text = _solution.IssueCategory;

        txtIssueTitle.Text = _solution.IssueTitle;
        txtIssueDescription.Text = _solution.IssueDescription;
        txtSolutionDescription.Text = _solution.SolutionDescription;

        cmbResultStatus.SelectedValue = _solution.ResultStatus;
        cmbRiskLevel.SelectedValue = _solution.RiskLevel;

        txtLogText.Text = _solution.LogText;
        txtUsedTool.Text = _solution.UsedTool;
        txtExtraNote.Text = _solution.ExtraNote;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateRequiredFields())
        {
            MessageBox.Show(
                this,
                "Lütfen zorunlu alanları doldurun.",
                "Çözüm Kaydını Düzenle",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // This cancels any earlier request before starting the new one, so only the latest save
        // can report back.
        var cancellationToken = ResetRequestCancellation();
        // Disabling the button stops a second click from queuing another update while this one is
        // awaited.
        btnSave.IsEnabled = false;
        txtSaveStatus.Text = "Güncelleniyor...";

        try
        {
            await _apiClient.UpdateSolutionAsync(
                _solution.Id,
                BuildRequest(),
                _licenseToken,
                cancellationToken);

            MessageBox.Show(
                this,
                "Çözüm kaydınız güncellendi ve tekrar incelemeye gönderildi.",
                "Çözüm Kaydını Düzenle",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogResult = true;
            Close();
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtSaveStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtSaveStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "Çözüm Kaydını Düzenle", ex);
        }
        finally
        {
            // This runs after success, cancellation and API errors alike, so the user can retry
            // after a failure.
            btnSave.IsEnabled = true;
        }
    }

    /// <summary>
    /// The old source is cancelled and disposed before it is replaced, so an earlier await sees the
    /// cancellation and the old source is not left undisposed.
    /// </summary>
    private System.Threading.CancellationToken ResetRequestCancellation()
    {
        _requestCancellationTokenSource?.Cancel();
        _requestCancellationTokenSource?.Dispose();
        _requestCancellationTokenSource = new System.Threading.CancellationTokenSource();
        return _requestCancellationTokenSource.Token;
    }

    /// <summary>
    /// The combo checks are type tests, so a selection whose value is not an int counts as missing,
    /// just like no selection.
    /// </summary>
    private bool ValidateRequiredFields()
    {
        return HasValue(txtBrand.Text)
            && HasValue(txtModel.Text)
            && HasValue(txtIssueCategory.Text)
            && HasValue(txtIssueTitle.Text)
            && HasValue(txtIssueDescription.Text)
            && HasValue(txtSolutionDescription.Text)
            && cmbResultStatus.SelectedValue is int
            && cmbRiskLevel.SelectedValue is int;
    }

    /// <summary>
    /// This is only called after ValidateRequiredFields passes, so the unboxing casts on the combo
    /// values receive ints.
    /// </summary>
    private UpdateKnowledgeSolutionRequest BuildRequest()
    {
        return new UpdateKnowledgeSolutionRequest
        {
            Brand = Required(txtBrand.Text),
            Model = Required(txtModel.Text),
            Codename = Optional(txtCodename.Text),
            SoftwareVersion = Optional(txtSoftwareVersion.Text),
            OsVersion = Optional(txtOsVersion.Text),
            IssueCategory = Required(txtIssueCategory.Text),

            IssueTitle = Required(txtIssueTitle.Text),
            IssueDescription = Required(txtIssueDescription.Text),
            SolutionDescription = Required(txtSolutionDescription.Text),

            ResultStatus = (int)cmbResultStatus.SelectedValue!,
            RiskLevel = (int)cmbRiskLevel.SelectedValue!,

            LogText = Optional(txtLogText.Text),
            UsedTool = Optional(txtUsedTool.Text),
            ExtraNote = Optional(txtExtraNote.Text)
        };
    }

    private static bool HasValue(string? value)
        => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Trims the value and turns null into an empty string; whitespace-only input becomes empty
    /// rather than null.
    /// </summary>
    private static string Required(string? value)
        => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Blank optional fields are sent as null rather than as empty strings, e.g. "   " becomes null
    /// and " x " becomes "x".
    /// </summary>
    private static string? Optional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed record OptionItem(string Text, int Value);
}
