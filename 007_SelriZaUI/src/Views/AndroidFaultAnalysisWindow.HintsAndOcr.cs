/*
 * Supports the Android fault analysis window with evidence-keyword matching, media preview, image
 * OCR through an external Tesseract executable, and text tidying for result lists. For OCR,
 * ExtractAndroidImageTextAsync checks the image, locates tesseract.exe and a tessdata folder, runs
 * RunTesseractAsync once per page segmentation mode, cleans each output with NormalizeOcrText, and
 * keeps the text with the highest ScoreOcrText. NormalizeEvidence folds Turkish letters to
 * lowercase ASCII, so HasAny and SelectComboByContains can compare against plain ASCII keywords.
 * The list helpers drop blanks and case-insensitive duplicates, and BindList renders the final
 * strings as bullet TextBlocks.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelriZa.Android;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    /// <summary>
    /// Entries include the leading dot and are lowercase, matching what IsImageFile and IsVideoFile
    /// build from Path.GetExtension.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp"];
    private static readonly string[] SupportedVideoExtensions = [".mp4", ".mov", ".avi", ".mkv", ".3gp", ".webm"];

    /// <summary>
    /// Keyword groups are tested in a fixed order and the first match wins, so text with both "cpu"
    /// and "pmic" selects the CPU item. The keywords contain no Turkish letters, so the argument
    /// should already be folded by NormalizeEvidence. Returns 1 only when the combo selection
    /// actually changed, otherwise 0.
    /// </summary>
    private int ApplyHeatHint(string normalized)
    {
        if (HasAny(normalized, "cpu", "islemci"))
            return SelectComboByContains(cmbHeat, "CPU");
        if (HasAny(normalized, "ufs", "emmc"))
            return SelectComboByContains(cmbHeat, "UFS");
        if (HasAny(normalized, "pmic", "power ic"))
            return SelectComboByContains(cmbHeat, "PMIC");
        if (HasAny(normalized, "sarj entegresi", "charging ic"))
            return SelectComboByContains(cmbHeat, "Sarj");
        // The word-boundary regex stops "rf" from matching inside longer words such as "perf".
        if (HasAny(normalized, "baseband") || Regex.IsMatch(normalized, @"\brf\b"))
            return SelectComboByContains(cmbHeat, "Baseband");
        if (HasAny(normalized, "isinma yok", "heat yok"))
            return SelectComboByContains(cmbHeat, "Isinma yok");

        return 0;
    }

    /// <summary>
    /// Picks the first ComboBoxItem whose folded content contains the folded valuePart, skipping
    /// items of other types. The search stops at that first match: it returns 1 if the index was
    /// changed and 0 if it was already selected. It also returns 0 when nothing matches.
    /// </summary>
    private static int SelectComboByContains(ComboBox comboBox, string valuePart)
    {
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            if (comboBox.Items[i] is not ComboBoxItem item)
                continue;

            var content = item.Content?.ToString() ?? string.Empty;
            if (NormalizeEvidence(content).Contains(NormalizeEvidence(valuePart), StringComparison.OrdinalIgnoreCase))
            {
                if (comboBox.SelectedIndex != i)
                {
                    comboBox.SelectedIndex = i;
                    return 1;
                }
                return 0;
            }
        }
        return 0;
    }

    private static bool IsImageFile(string path)
    {
        // Lowercasing lets ".PNG" match. A path with no extension yields "" and is rejected.
        var extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        return SupportedImageExtensions.Contains(extension);
    }

    private static bool IsVideoFile(string path)
    {
        var extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        return SupportedVideoExtensions.Contains(extension);
    }

    private void UpdateMediaPreview(string path)
    {
        // Resets the image and fallback text on every call, so a previous preview never lingers
        // beside the new one.
        brdMediaPreview.Visibility = Visibility.Visible;
        imgMediaPreview.Visibility = Visibility.Collapsed;
        txtMediaPreviewFallback.Visibility = Visibility.Collapsed;
        imgMediaPreview.Source = null;

        if (IsImageFile(path))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                imgMediaPreview.Source = bitmap;
                imgMediaPreview.Visibility = Visibility.Visible;
            }
            catch
            {
                // Any load failure, such as a relative path rejected by the absolute Uri or a
                // corrupt image, shows this text instead of throwing.
                txtMediaPreviewFallback.Text = "Resim önizlemesi açılamadı";
                txtMediaPreviewFallback.Visibility = Visibility.Visible;
            }

            return;
        }

        // Non-image files are never rendered. Only a label says whether a video or other media was
        // chosen.
        txtMediaPreviewFallback.Text = IsVideoFile(path)
            ? "Video kanıtı seçildi"
            : "Medya kanıtı seçildi";
        txtMediaPreviewFallback.Visibility = Visibility.Visible;
    }

    private static async Task<AndroidOcrResult> ExtractAndroidImageTextAsync(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return AndroidOcrResult.Fail("Seçilen resim dosyası bulunamadı.");

        var tesseractPath = ResolveTesseractExecutable();
        if (string.IsNullOrWhiteSpace(tesseractPath))
            return AndroidOcrResult.Fail("Tesseract OCR motoru bulunamadı.");

        var tessdataPath = ResolveTessdataDirectory(tesseractPath);
        // RunTesseractAsync always passes "-l eng", so the English model must be present in the
        // resolved folder.
        if (string.IsNullOrWhiteSpace(tessdataPath) || !File.Exists(Path.Combine(tessdataPath, "eng.traineddata")))
            return AndroidOcrResult.Fail("Tesseract eng.traineddata dosyası bulunamadı.");

        var bestText = string.Empty;
        // Starting at int.MinValue means even a zero-score first run is kept. Ties keep the
        // earlier mode, because the comparison is strict.
        var bestScore = int.MinValue;

        // Tesseract page segmentation modes: 6 treats the image as one uniform text block, 11
        // looks for sparse text, and 12 looks for sparse text with orientation detection.
        var psmCandidates = new[] { 6, 11, 12 };
        foreach (var psm in psmCandidates)
        {
            var raw = await RunTesseractAsync(tesseractPath, tessdataPath, imagePath, psm);
            var normalized = NormalizeOcrText(raw);
            var score = ScoreOcrText(normalized);

            if (score > bestScore)
            {
                bestScore = score;
                bestText = normalized;
            }
        }

        if (string.IsNullOrWhiteSpace(bestText))
            return AndroidOcrResult.Fail("Resimden okunabilir metin çıkarılamadı. Daha yakın/net fotoğraf deneyin veya gözlem alanını doldurun.");

        return AndroidOcrResult.Ok(bestText);
    }

    private static async Task<string> RunTesseractAsync(string tesseractPath, string tessdataPath, string imagePath, int pageSegmentationMode)
    {
        // The GUID name keeps concurrent or repeated runs from sharing an output file. Tesseract
        // appends ".txt" to the base name itself.
        var outputBase = Path.Combine(Path.GetTempPath(), "evvara-android-ocr-" + Guid.NewGuid().ToString("N"));
        var outputFile = outputBase + ".txt";

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = tesseractPath,
                ArgumentList = { imagePath, outputBase, "-l", "eng", "--psm", pageSegmentationMode.ToString(), "--tessdata-dir", tessdataPath },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            process.Start();

            // WaitForExit blocks, so it runs on a pool thread to keep the UI responsive, with a
            // 15-second limit.
            var exited = await Task.Run(() => process.WaitForExit(15_000));
            if (!exited)
            {
                // Errors from Kill are ignored, because the process may exit between the timeout
                // and the kill.
                try { process.Kill(entireProcessTree: true); } catch { }
                return string.Empty;
            }

            return File.Exists(outputFile)
                ? await File.ReadAllTextAsync(outputFile)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            // The temp output is removed on every path, and a failed delete is swallowed.
            try
            {
                if (File.Exists(outputFile))
                    File.Delete(outputFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Candidates are checked in order and the first existing file wins. "" signals that none were
    /// found.
    /// </summary>
    private static string ResolveTesseractExecutable()
    {
        return new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Tools", "Tesseract", "tesseract.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "Tools", "Tesseract", "tesseract.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "Tesseract", "tesseract.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR", "tesseract.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tesseract-OCR", "tesseract.exe")
        }.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>
    /// The tessdata folder beside the executable is preferred. Only the directory's existence is
    /// checked here; the caller verifies the model file.
    /// </summary>
    private static string ResolveTessdataDirectory(string tesseractPath)
    {
        var baseDir = Path.GetDirectoryName(tesseractPath) ?? string.Empty;
        return new[]
        {
            Path.Combine(baseDir, "tessdata"),
            Path.Combine(AppContext.BaseDirectory, "Tools", "Tesseract", "tessdata"),
            Path.Combine(Directory.GetCurrentDirectory(), "Tools", "Tesseract", "tessdata")
        }.FirstOrDefault(Directory.Exists) ?? string.Empty;
    }

    /// <summary>
    /// Turns common OCR letter-for-digit mistakes into digits and tidies whitespace. For example,
    /// "O.O1A" becomes "0.01A", and "a\r\n\r\nb" first becomes "a\n\n\n\nb" and then "a\n\nb".
    /// </summary>
    private static string NormalizeOcrText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var cleaned = text
            .Replace('\r', '\n')
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("O.O", "0.0", StringComparison.OrdinalIgnoreCase);

        // The lookbehind turns "O,5" into "0,5" but leaves "NO,5" alone.
        cleaned = Regex.Replace(cleaned, @"(?<![A-Za-z])O,(?=\d)", "0,", RegexOptions.IgnoreCase);

        cleaned = Regex.Replace(cleaned, @"[ \t]{2,}", " ");
        cleaned = Regex.Replace(cleaned, @"\n{3,}", "\n\n");

        return cleaned.Trim();
    }

    /// <summary>
    /// Score is the text length capped at 500, plus 80 for each listed term present, counted once
    /// however often it appears. A 300-character text containing "fastboot" and "ufs" scores 300 +
    /// 160 = 460.
    /// </summary>
    private static int ScoreOcrText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        var normalized = NormalizeEvidence(text);
        var score = Math.Min(text.Length, 500);

        string[] importantTerms =
        [
            "0.01a", "0.06a", "0.10a", "0.20a",
            "edl", "9008", "brom", "preloader", "fastboot", "bootloop", "logo",
            "ufs", "emmc", "pmic", "sarj", "charging", "display"
        ];

        foreach (var term in importantTerms)
        {
            if (normalized.Contains(term, StringComparison.OrdinalIgnoreCase))
                score += 80;
        }

        return score;
    }

    private static bool HasSpecificSymptomEvidence(AndroidDiagnosticContext context)
    {
        // With no issues the evidence is never specific. Otherwise it is specific unless an
        // explicit unknown-symptom marker appears.
        if (context.Issues.Count == 0)
            return false;

        return !HasAny(context.NormalizedEvidence, "belirti: bilinmiyor", "belirti bilinmiyor");
    }

    private static bool HasAny(string text, params string[] keywords)
    {
        // Plain substring test, so "ufs" also matches inside longer words. An empty keyword list
        // returns false.
        return keywords.Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeEvidence(string text)
    {
        // Null becomes "". The Turkish letters are mapped explicitly before lowercasing, so the
        // result does not depend on the current culture's casing rules.
        return (text ?? string.Empty)
            .Replace('\r', '\n')
            .Replace("ı", "i", StringComparison.Ordinal)
            .Replace("İ", "i", StringComparison.Ordinal)
            .Replace("ğ", "g", StringComparison.Ordinal)
            .Replace("Ğ", "g", StringComparison.Ordinal)
            .Replace("ü", "u", StringComparison.Ordinal)
            .Replace("Ü", "u", StringComparison.Ordinal)
            .Replace("ş", "s", StringComparison.Ordinal)
            .Replace("Ş", "s", StringComparison.Ordinal)
            .Replace("ö", "o", StringComparison.Ordinal)
            .Replace("Ö", "o", StringComparison.Ordinal)
            .Replace("ç", "c", StringComparison.Ordinal)
            .Replace("Ç", "c", StringComparison.Ordinal)
            .ToLowerInvariant();
    }

    private static string SelectedText(ComboBox comboBox)
    {
        // Returns "" when nothing is selected or the selection is not a ComboBoxItem.
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;

        return string.Empty;
    }

    private static bool IsUnknownOrEmpty(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        var text = value.Trim();
        // The value is trimmed, so " - " and "bilinmiyor" also count as unknown.
        return text == "-" || text.Equals("Bilinmiyor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the first spelling of each case-insensitive duplicate, in input order, and drops
    /// blanks. ["UFS", "ufs", ""] gives ["UFS"], and an all-blank list gives [fallback].
    /// </summary>
    private static List<string> DistinctOrDefault(List<string> items, string fallback)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;

            if (seen.Add(item))
                result.Add(item);
        }

        if (result.Count == 0)
            result.Add(fallback);

        return result;
    }

    /// <summary>
    /// Duplicates are judged after compaction. The loop stops as soon as maxItems entries are kept,
    /// so a maxItems of 0 returns an empty list.
    /// </summary>
    private static List<string> CompactResultList(IEnumerable<string> items, int maxItems)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (result.Count >= maxItems)
                break;

            var compact = CompactResultText(item);
            if (string.IsNullOrWhiteSpace(compact))
                continue;

            if (seen.Add(compact))
                result.Add(compact);
        }

        return result;
    }

    private static string CompactResultText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Collapses every whitespace run, newlines included, to one space.
        var normalized = Regex.Replace(text.Trim(), @"\s+", " ");
        if (normalized.Length <= 190)
            return normalized;

        // Searches backwards from index 190 for the last period, semicolon or comma. A break
        // before index 90, or none at all (-1), falls back to a hard cut at 190. For example, a
        // 250-character text whose last comma is at 150 keeps 150 characters plus "...".
        var cut = normalized.LastIndexOfAny(new[] { '.', ';', ',' }, 190);
        if (cut < 90)
            cut = 190;

        // Trailing punctuation is trimmed so the result never ends in ",...".
        return normalized[..cut].TrimEnd('.', ';', ',') + "...";
    }

    private static void BindList(ItemsControl target, IEnumerable<string> items)
    {
        // Clears existing entries first, so repeated binding replaces rather than appends.
        target.Items.Clear();
        foreach (var item in items)
        {
            target.Items.Add(new TextBlock
            {
                Text = "• " + item,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
    }

    /// <summary>
    /// Carries a running flag, a conflict flag and a reason string describing the device's
    /// operating state.
    /// </summary>
    private sealed record DeviceOperatingState(bool Running, bool Conflict, string Reason);

    private sealed partial record AndroidDiagnosticContext(
        string NormalizedEvidence,
        List<AndroidIssueArea> Issues,
        List<string> EliminatedParts,
        bool HasReplacementEvidence,
        string Heat,
        AndroidModelProfile ModelProfile,
        bool IsRunningDevice = false);
}
