/*
 * Shows one knowledge solution record read-only: the constructor builds the UI, then fills the
 * text blocks once from the passed response. Text values go through a placeholder-or-trim helper,
 * integer codes map to fixed labels, and timestamps are shown in local time, so no field is left
 * blank.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Views;

public partial class KnowledgeSolutionDetailWindow : Window
{
    public KnowledgeSolutionDetailWindow(KnowledgeSolutionResponse solution)
    {
        InitializeComponent();
        LoadSolution(solution);
    }

    /// <summary>
    /// The header joins three fields, so a missing one shows the placeholder inside the summary
    /// rather than leaving a gap.
    /// </summary>
    private void LoadSolution(KnowledgeSolutionResponse solution)
    {
        txtHeaderSummary.Text = $"{Display(solution.Brand)} {Display(solution.Model)} - {Display(solution.IssueTitle)}";

        txtBrand.Text = Display(solution.Brand);
        txtModel.Text = Display(solution.Model);
        txtCodename.Text = Display(solution.Codename);
        txtSoftwareVersion.Text = Display(solution.SoftwareVersion);
        txtOsVersion.Text = Display(solution.OsVersion);
        txtIssueCategory.Text = Display(solution.IssueCategory);

        txtIssueTitle.Text = Display(solution.IssueTitle);
        txtIssueDescription.Text = Display(solution.IssueDescription);
        txtSolutionDescription.Text = Display(solution.SolutionDescription);

        txtResultStatus.Text = FormatResultStatus(solution.ResultStatus);
        txtRiskLevel.Text = FormatRiskLevel(solution.RiskLevel);
        txtApprovalStatus.Text = FormatApprovalStatus(solution.ApprovalStatus);

        txtLogText.Text = Display(solution.LogText);
        txtUsedTool.Text = Display(solution.UsedTool);
        txtExtraNote.Text = Display(solution.ExtraNote);

        txtCreatedAt.Text = FormatDate(solution.CreatedAt);
        txtUpdatedAt.Text = FormatNullableDate(solution.UpdatedAt);
    }

    /// <summary>
    /// Null, empty or whitespace-only input yields the placeholder; anything else is trimmed, so "
    /// A1 " shows as "A1".
    /// </summary>
    private static string Display(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Belirtilmemiş" : value.Trim();

    /// <summary>
    /// A value whose Kind is Unspecified is converted as if it were UTC, while a Local value is
    /// left unchanged; the output is day.month.year then 24-hour time.
    /// </summary>
    private static string FormatDate(DateTime value)
        => value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    private static string FormatNullableDate(DateTime? value)
        => value.HasValue ? FormatDate(value.Value) : "Belirtilmemiş";

    /// <summary>
    /// Codes outside 0 to 3 fall to the last label instead of throwing, so any unlisted code still
    /// renders.
    /// </summary>
    private static string FormatRiskLevel(int value)
        => value switch
        {
            0 => "Düşük",
            1 => "Orta",
            2 => "Yüksek",
            3 => "Kritik",
            _ => "Bilinmiyor"
        };

    /// <summary>
    /// Uses the same fallback as the other formatters, so a code above 2 or a negative code gets
    /// the fallback label.
    /// </summary>
    private static string FormatResultStatus(int value)
        => value switch
        {
            0 => "Çözüldü",
            1 => "Kısmen Çözüldü",
            2 => "Çözülmedi",
            _ => "Bilinmiyor"
        };

    private static string FormatApprovalStatus(int value)
        => value switch
        {
            0 => "İncelemede",
            1 => "Onaylandı",
            2 => "Reddedildi",
            3 => "Eksik / Hatalı Bilgi",
            4 => "Pasif",
            _ => "Bilinmiyor"
        };
}
