/*
 * Collects a new knowledge solution from a form, checks that the required fields are filled,
 * builds a CreateKnowledgeSolutionRequest and sends it with the license token passed to the
 * constructor. At most one request runs at a time: each save replaces the cancellation source, and
 * closing the window cancels whatever is pending. A successful save sets DialogResult to true, so
 * the caller learns the outcome from ShowDialog.
 */
using System;
using System.Threading;
using System.Windows;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class KnowledgeSolutionCreateWindow : Window
{
    /// <summary>
    /// Value is the integer stored in the request, so the item order in InitializeOptions fixes
    /// which number each label sends.
    /// </summary>
    private sealed record OptionItem(string Text, int Value);

    private readonly KnowledgeApiClient _apiClient = new();
    private readonly string _licenseToken;
    private System.Threading.CancellationTokenSource? _requestCancellationTokenSource;

    public KnowledgeSolutionCreateWindow(string licenseToken)
    {
        _licenseToken = licenseToken;
        InitializeComponent();
        InitializeOptions();
    }

    /// <summary>
    /// Cancelling here ends an in-flight save when the user closes the window; that await then
    /// lands in the cancellation catch of BtnSave_Click.
    /// </summary>
    protected override void OnClosed(EventArgs e)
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
        // Both combo boxes start with a selection (result value 0, risk value 1), so validation
        // passes for them unless the user clears the choice.
        cmbResultStatus.SelectedIndex = 0;

        cmbRiskLevel.ItemsSource = new[]
        {
        new OptionItem("Düşük", 0),
        new OptionItem("Orta", 1),
        new OptionItem("Yüksek", 2),
        new OptionItem("Kritik", 3)
    };
        cmbRiskLevel.SelectedIndex = 1;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateRequiredFields())
        {
            MessageBox.Show(this, "Lütfen zorunlu alanları doldurun.", "Çözüm Ekle", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Taken before the button is disabled, so a new save always cancels an earlier one that is
        // still pending.
        var cancellationToken = ResetRequestCancellation();
        btnSave.IsEnabled = false;
        txtSaveStatus.Text = "Çözüm gönderiliyor...";

        try
        {
            await _apiClient.CreateSolutionAsync(BuildRequest(), _licenseToken, cancellationToken);
            MessageBox.Show(this, "Çözüm kaydınız incelemeye gönderildi. Admin onayından sonra tüm lisanslı kullanıcılar tarafından görüntülenebilir.", "Çözüm Ekle", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult is only allowed on a window opened with ShowDialog; elsewhere
            // it throws, so this window must be shown modally.
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            txtSaveStatus.Text = "İşlem iptal edildi.";
        }
        catch (KnowledgeApiException ex)
        {
            txtSaveStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
            KnowledgeErrorHandler.Show(this, "Çözüm Ekle", ex);
        }
        finally
        {
            btnSave.IsEnabled = true;
        }
    }

    /// <summary>
    /// The old source is cancelled before it is disposed, so a call still holding its token sees
    /// cancellation instead of running on unnoticed.
    /// </summary>
    private CancellationToken ResetRequestCancellation()
    {
        _requestCancellationTokenSource?.Cancel();
        _requestCancellationTokenSource?.Dispose();
        _requestCancellationTokenSource = new CancellationTokenSource();
        return _requestCancellationTokenSource.Token;
    }

    private bool ValidateRequiredFields()
    {
        // Whitespace-only text counts as empty, and the combo checks pass only when SelectedValue
        // yields the int Value rather than the OptionItem itself.
        return HasValue(txtBrand.Text)
               && HasValue(txtModel.Text)
               && HasValue(txtIssueCategory.Text)
               && HasValue(txtIssueTitle.Text)
               && HasValue(txtIssueDescription.Text)
               && HasValue(txtSolutionDescription.Text)
               && cmbResultStatus.SelectedValue is int
               && cmbRiskLevel.SelectedValue is int;
    }

    private CreateKnowledgeSolutionRequest BuildRequest()
    {
        return new CreateKnowledgeSolutionRequest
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
            ResultStatus = (int)cmbResultStatus.SelectedValue,
            RiskLevel = (int)cmbRiskLevel.SelectedValue,
            LogText = Optional(txtLogText.Text),
            UsedTool = Optional(txtUsedTool.Text),
            ExtraNote = Optional(txtExtraNote.Text)
        };
    }

    private static bool HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Trims the text and turns null into an empty string; after validation the result is never
    /// empty.
    /// </summary>
    private static string Required(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static string? Optional(string? value)
    {
        // Whitespace-only input becomes null, so "  " is sent as a missing field, while " v2 " is
        // sent as "v2".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
