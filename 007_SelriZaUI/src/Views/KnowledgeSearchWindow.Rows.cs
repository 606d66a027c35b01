/*
 * Turns knowledge-solution responses into display rows for the search window's grids and handles
 * deleting an image that is already stored on the server for the solution being edited. Each row
 * keeps the original response in Solution and exposes text fields already formatted for binding.
 * The delete handler works on the window's shared editing state: _editingSolution, the
 * _existingFormImages list and the request cancellation source. It touches that state only after
 * the server call completes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

public partial class KnowledgeSearchWindow : Window
{
    /// <summary>
    /// Row for the search results grid: the text columns pass through DisplayUpper and the status
    /// formatters, while Id and CanEdit are copied unchanged from the response.
    /// </summary>
    private sealed class KnowledgeSolutionSearchRow
    {
        public Guid Id { get; init; }

        public KnowledgeSolutionResponse Solution { get; init; } = new();

        public string Brand { get; init; } = string.Empty;

        public string Model { get; init; } = string.Empty;

        public string IssueTitle { get; init; } = string.Empty;

        public string IssueCategory { get; init; } = string.Empty;

        public string RiskLevelText { get; init; } = string.Empty;

        public string ResultStatusText { get; init; } = string.Empty;

        public string CreatedAtText { get; init; } = string.Empty;

        public bool CanEdit { get; init; }

        public static KnowledgeSolutionSearchRow From(KnowledgeSolutionResponse response)
        {
            // CreatedAt is converted to local time before formatting as day.month.year hour:minute
            // on a 24-hour clock; in this custom format the colon is replaced by the current
            // culture's time separator.
            return new KnowledgeSolutionSearchRow
            {
                Solution = response,
                Id = response.Id,
                Brand = DisplayUpper(response.Brand),
                Model = DisplayUpper(response.Model),
                IssueTitle = DisplayUpper(response.IssueTitle),
                IssueCategory = DisplayUpper(response.IssueCategory),
                RiskLevelText = FormatRiskLevel(response.RiskLevel),
                ResultStatusText = FormatResultStatus(response.ResultStatus),
                CreatedAtText = response.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                CanEdit = response.CanEdit
            };
        }
    }

    /// <summary>
    /// Row for the user's own solutions: it has no Id or CanEdit, which is why callers reach the
    /// identifier through Solution, and it adds an approval status column.
    /// </summary>
    private sealed class MySolutionRow
    {
        public KnowledgeSolutionResponse Solution { get; init; } = new();

        public string Brand { get; init; } = string.Empty;

        public string Model { get; init; } = string.Empty;

        public string IssueTitle { get; init; } = string.Empty;

        public string IssueCategory { get; init; } = string.Empty;

        public string ApprovalStatusText { get; init; } = string.Empty;

        public string RiskLevelText { get; init; } = string.Empty;

        public string ResultStatusText { get; init; } = string.Empty;

        public string CreatedAtText { get; init; } = string.Empty;

        public static MySolutionRow From(KnowledgeSolutionResponse response)
        {
            return new MySolutionRow
            {
                Solution = response,
                Brand = DisplayUpper(response.Brand),
                Model = DisplayUpper(response.Model),
                IssueTitle = DisplayUpper(response.IssueTitle),
                IssueCategory = DisplayUpper(response.IssueCategory),
                ApprovalStatusText = FormatApprovalStatus(response.ApprovalStatus),
                RiskLevelText = FormatRiskLevel(response.RiskLevel),
                ResultStatusText = FormatResultStatus(response.ResultStatus),
                CreatedAtText = response.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            };
        }
    }

    /// <summary>
    /// One shared client is reused by every window instance; any request through it that runs past
    /// 15 seconds is cancelled by the timeout.
    /// </summary>
    private static readonly HttpClient ImageHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// GetCultureInfo returns a cached, read-only tr-TR culture, so holding it in a static field
    /// costs nothing extra.
    /// </summary>
    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");

    private sealed record OptionItem(string Text, int Value);

    private sealed record GridColumnDefinition(string Header, string BindingPath, double Width, bool IsStar = false);

    /// <summary>
    /// Image picked for upload; FilePath can be reassigned, so FileName and DisplayName are
    /// recomputed from the current path on every read.
    /// </summary>
    private sealed class SelectedKnowledgeImage
    {
        public SelectedKnowledgeImage(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; set; }

        public bool IsAnnotated { get; set; }

        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// Annotated images get a suffix appended to the bare file name, so the list shows which
        /// files carry markings.
        /// </summary>
        public string DisplayName => IsAnnotated ? FileName + " (isaretli)" : FileName;
    }

    /// <summary>
    /// Runs only while a solution is being edited, because the server delete needs
    /// _editingSolution.Id.
    /// </summary>
    private async void BtnDeleteExistingImage_Click(object sender, RoutedEventArgs e)
    {
        if (_editingSolution == null)
        {
            return;
        }

        // The clicked element's DataContext must be an existing image response, and the user must
        // confirm with Yes; otherwise nothing is sent.
        if ((sender as FrameworkElement)?.DataContext is KnowledgeSolutionImageResponse image &&
            MessageBox.Show(
                this,
                "Bu gorsel sunucudan silinecek. Devam edilsin mi?",
                "Gorsel Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Cancels any earlier request still in flight before this delete receives its own
            // token.
            var cancellationToken = ResetRequestCancellation();
            SetBusyState(true);
            txtFormStatus.Text = "Gorsel siliniyor...";

            try
            {
                await _apiClient.DeleteSolutionImageAsync(_editingSolution.Id, image.Id, _licenseToken, cancellationToken);
                // Both the bound list and the solution's own Images are updated only after the
                // server call returns, so a failed or cancelled delete leaves the local view
                // matching the server.
                _existingFormImages.Remove(image);
                _editingSolution.Images.RemoveAll(existing => existing.Id == image.Id);
                txtFormStatus.Text = "Gorsel silindi.";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                txtFormStatus.Text = "Islem iptal edildi.";
            }
            catch (KnowledgeApiException ex)
            {
                txtFormStatus.Text = KnowledgeErrorHandler.GetMessage(ex);
                KnowledgeErrorHandler.Show(this, "Gorsel Sil", ex);
            }
            finally
            {
                SetBusyState(false);
            }
        }
    }
}
