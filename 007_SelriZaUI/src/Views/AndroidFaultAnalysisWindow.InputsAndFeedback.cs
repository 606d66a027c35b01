/*
 * Runs the Android fault analysis for this window, checks the form before it runs, and sends a
 * user's verdict on the last result to the knowledge service. AnalyzeDiagnosticAsync validates the
 * inputs and awaits media evidence preparation. It then builds one evidence text from the form,
 * turns it into a diagnostic context, runs the rule adders over four shared lists, and binds the
 * results to the list boxes. It stores the shown results in _lastFeedbackSnapshot and enables the
 * feedback button. BtnSendFeedback_Click then sends that snapshot, together with the dialog's
 * answers, so the snapshot must come from a completed analysis.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Services;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    /// <summary>
    /// Holds exactly what the last successful analysis showed: the form values, the compacted
    /// result lists and the final service note. Feedback is then built from this record rather than
    /// from the live form, which the user may have edited since.
    /// </summary>
    private sealed record AndroidFaultFeedbackSnapshot(
        string DeviceModel,
        string Chipset,
        string Symptom,
        string MeasurementType,
        string CurrentBehavior,
        string PcMode,
        string HeatArea,
        string ModelProfile,
        IReadOnlyList<string> PossibleAreas,
        IReadOnlyList<string> CheckOrder,
        IReadOnlyList<string> SoftwareHardwareSeparation,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> BoardviewKeywords,
        string ServiceNote,
        string MediaEvidence,
        string? MediaPath);

    /// <summary>
    /// Drives one analysis from validation to binding. The rule adders append to the same four
    /// lists in a fixed order, and ApplyOperatingStateRules and ApplyDiagnosticValidation run after
    /// all of them, so they see every entry added before. Any early return leaves results cleared
    /// and the feedback button disabled.
    /// </summary>
    private async Task AnalyzeDiagnosticAsync()
    {
        // Clear the snapshot and button first, so a failed or abandoned run can never send results
        // from an earlier analysis.
        _lastFeedbackSnapshot = null;
        btnSendFeedback.IsEnabled = false;

        if (!ValidateRequiredInputs())
        {
            ClearDiagnosticResults("Analiz yapılmadı; girişleri düzeltin.");
            return;
        }

        // Capture the revision before awaiting media preparation. That call runs with
        // applyFormHints: true and may change form inputs, and the user can also edit while it
        // runs.
        var inputRevision = _diagnosticInputRevision;
        // One-shot flag: it is reset before it is skipped, so only the next analysis bypasses
        // media preparation.
        if (_skipMediaEvidencePreparationOnce)
        {
            _skipMediaEvidencePreparationOnce = false;
        }
        else
        {
            await PrepareMediaEvidenceAsync(applyFormHints: true);
        }

        // A different revision after the await means the inputs changed while evidence was
        // prepared. The results are cleared rather than computed from a form the user has not
        // reviewed.
        if (inputRevision != _diagnosticInputRevision)
        {
            ClearDiagnosticResults("Giriş veya OCR ipuçları değişti. Bilgileri kontrol edip yeniden Analiz Et'e basın.");
            return;
        }

        // Validate again because media preparation may have rewritten fields that passed the first
        // check.
        if (!ValidateRequiredInputs())
        {
            ClearDiagnosticResults("Analiz yapılmadı; girişleri düzeltin.");
            return;
        }

        var model = txtModel.Text.Trim();
        var chipset = SelectedText(cmbChipset);
        var symptom = SelectedText(cmbSymptom);
        var measurement = SelectedText(cmbMeasurement);
        var current = SelectedText(cmbCurrent);
        var pcMode = SelectedText(cmbPcMode);
        var heat = SelectedText(cmbHeat);
        var evidenceText = BuildEvidenceText(model, chipset, symptom, measurement, current, pcMode, heat);
        // The operating state is read from the raw selections and the combined evidence. A
        // recorded state is then merged in through IncludeRecordedOperatingState.
        var baseOperatingState = ReadOperatingState(symptom, current, pcMode, measurement, evidenceText);
        var operatingState = IncludeRecordedOperatingState(baseOperatingState);
        var diagnosticContext = BuildAndroidDiagnosticContext(evidenceText, symptom, current, pcMode, heat);
        // On a conflicting operating state, the context is marked as not running, so the
        // context-based rules treat the device as not running.
        if (operatingState.Conflict) diagnosticContext = diagnosticContext with { IsRunningDevice = false };

        var possibleAreas = new List<string>();
        var checkOrder = new List<string>();
        var separation = new List<string>();
        var warnings = new List<string>();

        // Base and chipset rules apply only when the device is not reported as running.
        if (!operatingState.Running)
        {
            AddBaseRules(possibleAreas, checkOrder, separation, warnings, chipset, symptom, measurement, current, pcMode, heat);
            AddChipsetRules(possibleAreas, checkOrder, separation, warnings, chipset, symptom, current, pcMode, heat);
        }
        AddSymptomRules(possibleAreas, checkOrder, separation, warnings, symptom, current, pcMode, heat);
        AddDetailedSymptomRules(possibleAreas, checkOrder, separation, symptom);
        AddHeatRules(possibleAreas, checkOrder, warnings, heat, operatingState.Running);
        AddMeasurementWarnings(warnings, measurement, operatingState.Running);
        AddMediaEvidenceRules(possibleAreas, checkOrder, separation, warnings, _lastMediaEvidenceText);
        AddObservationEvidenceRules(possibleAreas, checkOrder, separation, warnings, diagnosticContext);
        AddAndroidDiagnosticChainRules(possibleAreas, checkOrder, separation, warnings, diagnosticContext);
        AddApprovedCaseRules(possibleAreas, checkOrder, separation, warnings, diagnosticContext);
        AddEvidenceSafetyRules(possibleAreas, checkOrder, separation, warnings, diagnosticContext);
        // A non-null assessment means recorded measurements exist. It replaces the
        // decision-confidence rules here and the interpretation lines further down.
        var measurementAssessment = AddRecordedMeasurements(possibleAreas, checkOrder, warnings);
        if (measurementAssessment is null)
            AddDecisionConfidenceRules(possibleAreas, checkOrder, separation, warnings, diagnosticContext);
        AddAdbEvidence(possibleAreas, checkOrder, warnings);
        ApplyOperatingStateRules(operatingState, symptom, current, measurement, possibleAreas, checkOrder, separation, warnings, diagnosticContext.EliminatedParts);
        ApplyDiagnosticValidation(diagnosticContext, possibleAreas, checkOrder, separation, warnings);

        // Each list gets its own fallback sentence through the second argument. This happens
        // before compaction, so the fallback text also passes through CompactResultList.
        possibleAreas = DistinctOrDefault(
            possibleAreas,
            "Yeterli belirti yok; marka/model, akım davranışı ve PC bağlantı modu ile tekrar değerlendirin.");
        checkOrder = DistinctOrDefault(
            checkOrder,
            "Önce batarya, USB kablo, soket, power tuşu ve ana besleme hattını doğrulayın.");
        separation = DistinctOrDefault(
            separation,
            "Yazılım/donanım ayrımı için PC bağlantı modu ve boot modu mutlaka kontrol edilmeli.");
        warnings = DistinctOrDefault(
            warnings,
            "Bu sonuç ön analizdir; kesin teşhis için ölçüm ve görsel kontrol gerekir.");
        var boardviewKeywords = DistinctOrDefault(
            BuildBoardviewKeywords(diagnosticContext),
            "Boardview icin once ariza belirtisi, model/codename, akim ve PC modu girilmeli.");

        // Compaction happens before binding and before the snapshot, so feedback carries exactly
        // the lists the user saw.
        possibleAreas = CompactResultList(possibleAreas, 5);
        checkOrder = CompactResultList(checkOrder, 6);
        separation = CompactResultList(separation, 4);
        warnings = CompactResultList(warnings, 4);
        boardviewKeywords = CompactResultList(boardviewKeywords, 8);

        BindList(lstPossibleAreas, possibleAreas);
        BindList(lstChecks, checkOrder);
        BindList(lstSeparation, separation);
        BindList(lstWarnings, warnings);
        BindList(lstBoardviewKeywords, boardviewKeywords);

        // safeModel substitutes placeholder text for a blank model. It is used in the summary, the
        // interpretation and the snapshot.
        var safeModel = string.IsNullOrWhiteSpace(model) ? "Model belirtilmedi" : model;
        var aiInterpretation = BuildAiInterpretation(
            diagnosticContext,
            safeModel,
            chipset,
            symptom,
            measurement,
            current,
            pcMode,
            heat,
            possibleAreas,
            checkOrder,
            separation,
            warnings);
        // When the part-verification combo has its fourth item selected and the symptom maps to a
        // functional issue, this fixed two-line interpretation replaces the computed one.
        if (cmbPartVerification.SelectedIndex == 3 && FunctionalIssue(symptom) is not null)
            aiInterpretation = new AndroidAiInterpretation(new[] { "Seçili işlevin uyumlu sağlam parça ile düzeldiği bildirildi; tekrar karşılaştırma ve onarım doğrulaması gerekiyor.", "Bu sonuç diğer işlevlerdeki belirtileri ve bağımsız ADB kayıtlarını dışlamaz." }, "Parça karşılaştırması kullanıcı beyanıdır; sonucu tekrar test ederek doğrulayın.");
        IReadOnlyList<string> displayLines;
        // The measurement path builds at most six lines: one header, two support lines, two "next
        // check" titles and one warning. That matches the limit of 6 passed to CompactResultList
        // below.
        if (measurementAssessment is not null)
        {
            var lines = new[] { $"Ölçüm desteği: {measurementAssessment.EvidenceLevel}. Arıza olasılığı yüzdesi değildir." }
                .Concat(measurementAssessment.Support.Take(2))
                .Concat(measurementAssessment.NextChecks.Take(2).Select(c => "Sonraki kontrol: " + c.Title))
                .Concat(measurementAssessment.Warnings.Take(1))
                .ToList();
            displayLines = lines;
        }
        else displayLines = aiInterpretation.DisplayLines;
        var interpretationLines = displayLines;
        BindList(lstAiInterpretation, CompactResultList(interpretationLines, 6));

        // The summary ends with the model profile's match level, which is also stored as
        // ModelProfile in the snapshot.
        txtSummary.Text = $"{safeModel} | {chipset} | {symptom} | {current} | {diagnosticContext.ModelProfile.MatchLevel}";
        var mediaEvidenceNote = string.IsNullOrWhiteSpace(_lastMediaEvidenceText)
            ? string.Empty
            : " Medya kanıtı analiz girişine destek olarak kullanıldı; nihai karar ölçümle doğrulanmalıdır.";
        var uncertaintyNote = diagnosticContext.Issues.Count == 0
            ? " Net ariza grubu okunamadiginda sistem kesin parca soylemez; belirti, denenen parca ve olcum bilgisi tamamlanmalidir."
            : " Kontrol sırası parça testinin uyum ve sağlamlığı doğrulandıktan sonra soket, besleme, data/haberlesme, ara komponent ve en son CPU/BGA hattini siralar.";
        var guidanceNote = BuildAiGuidanceNote(aiInterpretation);
        txtServiceNote.Text =
            "Sonuç, amper değerini tek başına değil chipset, belirti, PC bağlantı modu ve ısınma bilgisiyle birlikte yorumlar. Parça değişimi öncesi besleme voltajları, kısa devre kontrolü, boot modu ve storage hatları ölçümle doğrulanmalıdır." +
            mediaEvidenceNote + uncertaintyNote + guidanceNote;
        txtServiceNote.Text = "Bilgi kaynağı: form ve gözlem beyanı. Kesin parça teşhisi yapılmadı. Sonuc on analizdir; once ekrandaki kontrol sirasini olcumle dogrulayin, sonra parca karari verin.";
        // With recorded measurements, the service note is replaced by the evidence level and the
        // count of numeric measurement groups.
        if (measurementAssessment is not null) txtServiceNote.Text = $"Ölçüm desteği: {measurementAssessment.EvidenceLevel}. {measurementAssessment.NumericEvidenceCount} sayısal ölçüm grubu; arıza olasılığı yüzdesi değildir. Önce ekrandaki kontrolleri doğrulayın.";
        // The running-state sentence is appended after any replacement, so it appears on both
        // paths.
        if (operatingState.Running)
            txtServiceNote.Text += " Çalışma durumu: Android açık; normal toplam akım ilgili işlevin sağlamlığını kanıtlamaz.";
        // The media path is stored as null for reference media, so feedback reports a Manual
        // source with file name "-" for it.
        _lastFeedbackSnapshot = new AndroidFaultFeedbackSnapshot(
            safeModel,
            chipset,
            symptom,
            measurement,
            current,
            pcMode,
            heat,
            diagnosticContext.ModelProfile.MatchLevel,
            possibleAreas,
            checkOrder,
            separation,
            warnings,
            boardviewKeywords,
            txtServiceNote.Text,
            _lastMediaEvidenceText,
            IsReferenceMedia ? null : _selectedMediaPath);
        btnSendFeedback.IsEnabled = true;
        txtMediaStatus.Text = "Analiz tamamlandı. Beyan, ölçüm ve ADB bulgularının kaynaklarını sonuçta kontrol edin.";
    }

    /// <summary>
    /// Checks every required field, shows a message under each failing control, and focuses the
    /// first failing one. Returns true only when nothing is missing and the model and chipset pass
    /// ValidateModelPlatform.
    /// </summary>
    private bool ValidateRequiredInputs()
    {
        var missing = new List<string>();
        FrameworkElement? firstMissingControl = null;

        // The local helpers share missing and firstMissingControl. The ??= keeps focus on the
        // first control that failed, in the order of the calls below.
        void RequireText(string label, TextBox textBox, TextBlock validationText)
        {
            if (!string.IsNullOrWhiteSpace(textBox.Text)) return;
            missing.Add(label);
            ShowRequiredFieldMessage(validationText);
            firstMissingControl ??= textBox;
        }

        void RequireSelection(string label, ComboBox comboBox, TextBlock validationText)
        {
            // A combo counts as missing when IsUnknownOrEmpty accepts its selected text, not only
            // when nothing is selected.
            if (!IsUnknownOrEmpty(SelectedText(comboBox))) return;
            missing.Add(label);
            ShowRequiredFieldMessage(validationText);
            firstMissingControl ??= comboBox;
        }

        // Hide all earlier messages first, so fields fixed since the last attempt no longer show
        // an error.
        ClearRequiredFieldMessages();
        RequireText("Marka / Model", txtModel, txtModelRequired);
        RequireSelection("Islemci", cmbChipset, txtChipsetRequired);
        RequireSelection("Belirti", cmbSymptom, txtSymptomRequired);
        RequireSelection("Olcum Tipi", cmbMeasurement, txtMeasurementRequired);
        RequireSelection("Akim", cmbCurrent, txtCurrentRequired);
        RequireSelection("PC Modu", cmbPcMode, txtPcModeRequired);
        RequireSelection("Isinan Bolge", cmbHeat, txtHeatRequired);
        RequireText("Gozlem / Not", txtMediaObservation, txtObservationRequired);

        // Quality checks run only on non-blank text. A blank field was already reported as
        // required above, with the default message.
        if (!string.IsNullOrWhiteSpace(txtModel.Text) && !IsMeaningfulDeviceModel(txtModel.Text))
        {
            missing.Add("Marka / Model");
            ShowRequiredFieldMessage(txtModelRequired, "Gecerli model yazin");
            firstMissingControl ??= txtModel;
        }

        if (!string.IsNullOrWhiteSpace(txtMediaObservation.Text) && !IsMeaningfulObservation(txtMediaObservation.Text))
        {
            missing.Add("Gozlem / Not");
            ShowRequiredFieldMessage(txtObservationRequired, "Arizayi kisaca aciklayin");
            firstMissingControl ??= txtMediaObservation;
        }

        // The compatibility check runs even when other fields are missing. Any message it returns
        // ends validation at once: it overwrites the status, note and summary texts and focuses
        // the chipset combo instead of the first missing field.
        var compatibilityError = ValidateModelPlatform(txtModel.Text, SelectedText(cmbChipset));
        if (compatibilityError is not null)
        {
            missing.Add("Model / işlemci uyuşmazlığı");
            ShowRequiredFieldMessage(txtChipsetRequired, compatibilityError);
            txtMediaStatus.Text = compatibilityError;
            txtServiceNote.Text = compatibilityError;
            txtSummary.Text = "Model / işlemci uyuşmazlığı; analiz başlatılmadı.";
            cmbChipset.Focus();
            return false;
        }

        // A non-empty missing list sets fixed guidance texts instead of the list's contents. The
        // labels collected in missing serve only as a count here.
        if (missing.Count == 0)
        {
            return true;
        }

        txtSummary.Text = "Zorunlu alanlar tamamlanmadan analiz baslatilamaz.";
        txtServiceNote.Text = "Dogru yonlendirme icin model, belirti, olcum, akim, PC modu, isinan bolge ve gozlem/not bilgisi doldurulmalidir.";
        txtMediaStatus.Text = "Eksik alan var. Analiz icin zorunlu bilgileri tamamlayin.";
        firstMissingControl?.Focus();
        return false;
    }

    /// <summary>
    /// Hides all eight validation texts. It covers the same set that ValidateRequiredInputs can
    /// show.
    /// </summary>
    private void ClearRequiredFieldMessages()
    {
        txtModelRequired.Visibility = Visibility.Collapsed;
        txtChipsetRequired.Visibility = Visibility.Collapsed;
        txtSymptomRequired.Visibility = Visibility.Collapsed;
        txtMeasurementRequired.Visibility = Visibility.Collapsed;
        txtCurrentRequired.Visibility = Visibility.Collapsed;
        txtPcModeRequired.Visibility = Visibility.Collapsed;
        txtHeatRequired.Visibility = Visibility.Collapsed;
        txtObservationRequired.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a validation message, "Zorunlu alan" unless a custom message is given, by setting its
    /// text and making it visible.
    /// </summary>
    private static void ShowRequiredFieldMessage(TextBlock validationText, string message = "Zorunlu alan")
    {
        validationText.Text = message;
        validationText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rejects model text that is shorter than 3 characters after normalization, one repeated
    /// character such as "aaaa", or only repeats of the listed filler words, such as "asdasd".
    /// Otherwise it requires both an ASCII letter and a digit. For example, "a52" passes while
    /// "redmi" fails for lack of a digit.
    /// </summary>
    private static bool IsMeaningfulDeviceModel(string value)
    {
        var normalized = NormalizeValidationText(value);
        if (normalized.Length < 3)
        {
            return false;
        }

        if (Regex.IsMatch(normalized, @"^(.)\1+$"))
        {
            return false;
        }

        if (Regex.IsMatch(normalized, @"^(asd|asdf|qwe|qwer|sdf|sdfs|test|deneme)+$", RegexOptions.IgnoreCase))
        {
            return false;
        }

        return Regex.IsMatch(normalized, @"[a-z]") && Regex.IsMatch(normalized, @"\d");
    }

    /// <summary>
    /// Requires at least 8 normalized characters and at least 4 letters, with the same repeat and
    /// filler rejections as the model check. The text must also contain two ASCII vowels or any
    /// digit. For example, "ekran yok" has 9 characters, 8 letters and three vowels, so it passes.
    /// Letters such as ö or ı count as letters but not as vowels here.
    /// </summary>
    private static bool IsMeaningfulObservation(string value)
    {
        var normalized = NormalizeValidationText(value);
        if (normalized.Length < 8)
        {
            return false;
        }

        if (Regex.IsMatch(normalized, @"^(.)\1+$"))
        {
            return false;
        }

        if (Regex.IsMatch(normalized, @"^(asd|asdf|qwe|qwer|sdf|sdfs|test|deneme)+$", RegexOptions.IgnoreCase))
        {
            return false;
        }

        var letterCount = normalized.Count(char.IsLetter);
        if (letterCount < 4)
        {
            return false;
        }

        var vowelCount = normalized.Count(c => "aeiou".Contains(c));
        return vowelCount >= 2 || Regex.IsMatch(normalized, @"\d");
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture, and collapses every run of whitespace to one
    /// space. The length limits are therefore measured on this form.
    /// </summary>
    private static string NormalizeValidationText(string value)
    {
        return Regex.Replace(value.Trim().ToLowerInvariant(), @"\s+", " ");
    }

    /// <summary>
    /// An async void click handler: every exception after the dialog closes is caught here and
    /// shown in a message box, because none can reach a caller.
    /// </summary>
    private async void BtnSendFeedback_Click(object sender, RoutedEventArgs e)
    {
        if (_lastFeedbackSnapshot is null)
        {
            System.Windows.MessageBox.Show(this,
                "Lutfen once Android ariza analizi calistirin.",
                "Android Ariza Geri Bildirimi",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Uses the persisted user name when one is set. Otherwise it uses the stored license
        // token, and a blank result stops the send.
        var token = ResolveKnowledgeApiToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            System.Windows.MessageBox.Show(this,
                "Geri bildirim icin lisans oturumu bulunamadi. Lutfen lisans oturumu acikken tekrar deneyin.",
                "Android Ariza Geri Bildirimi",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var analysisSummary = $"{_lastFeedbackSnapshot.DeviceModel} / {_lastFeedbackSnapshot.Chipset} / {_lastFeedbackSnapshot.Symptom}";
        var possibleAreasText = string.Join(Environment.NewLine, _lastFeedbackSnapshot.PossibleAreas);
        var dialog = new AndroidFaultFeedbackWindow(analysisSummary, possibleAreasText);
        // The window is embedded in the main window and never shown, so it can't own a dialog.
        var owner = IsVisible ? this : Application.Current?.MainWindow;
        if (owner?.IsVisible == true)
        {
            dialog.Owner = owner;
        }

        // Anything other than an explicit true, including a closed window, cancels without
        // sending.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Disable the button while the request is in flight, so a second click cannot submit
            // the same snapshot twice.
            btnSendFeedback.IsEnabled = false;
            // The request is built before the await from the snapshot current at that moment.
            var request = BuildAndroidFaultFeedbackRequest(_lastFeedbackSnapshot, dialog);
            await _knowledgeApiClient.SubmitAndroidFaultFeedbackAsync(request, token);
            System.Windows.MessageBox.Show(this,
                "Android ariza geri bildirimi onay paneline gonderildi.",
                "Android Ariza Geri Bildirimi",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (KnowledgeApiException ex)
        {
            System.Windows.MessageBox.Show(this,
                ex.Message,
                "Android Ariza Geri Bildirimi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
            System.Windows.MessageBox.Show(this,
                "Android ariza geri bildirimi gonderilirken hata olustu.",
                "Android Ariza Geri Bildirimi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enable based on the snapshot field as it is now, after the await, rather than
            // always.
            btnSendFeedback.IsEnabled = _lastFeedbackSnapshot is not null;
        }
    }

    /// <summary>
    /// Flattens each result list into one string joined with Environment.NewLine, and adds the
    /// dialog's answers. A missing media path becomes file name "-" and a Manual source type.
    /// </summary>
    private static Models.Knowledge.CreateAndroidFaultFeedbackRequest BuildAndroidFaultFeedbackRequest(
        AndroidFaultFeedbackSnapshot snapshot,
        AndroidFaultFeedbackWindow dialog)
    {
        return new Models.Knowledge.CreateAndroidFaultFeedbackRequest
        {
            SourceType = DetectSourceType(snapshot.MediaPath),
            FileName = string.IsNullOrWhiteSpace(snapshot.MediaPath) ? "-" : Path.GetFileName(snapshot.MediaPath),
            DeviceModel = snapshot.DeviceModel,
            Chipset = snapshot.Chipset,
            Symptom = snapshot.Symptom,
            MeasurementType = snapshot.MeasurementType,
            CurrentBehavior = snapshot.CurrentBehavior,
            PcMode = snapshot.PcMode,
            HeatArea = snapshot.HeatArea,
            ModelProfile = snapshot.ModelProfile,
            PossibleAreas = string.Join(Environment.NewLine, snapshot.PossibleAreas),
            CheckOrder = string.Join(Environment.NewLine, snapshot.CheckOrder),
            SoftwareHardwareSeparation = string.Join(Environment.NewLine, snapshot.SoftwareHardwareSeparation),
            Warnings = string.Join(Environment.NewLine, snapshot.Warnings),
            BoardviewKeywords = string.Join(Environment.NewLine, snapshot.BoardviewKeywords),
            ServiceNote = snapshot.ServiceNote,
            MediaEvidence = snapshot.MediaEvidence,
            FeedbackResult = dialog.FeedbackResult,
            CorrectFaultArea = dialog.CorrectFaultArea,
            CorrectPart = dialog.CorrectPart,
            UserNote = dialog.UserNote
        };
    }

    /// <summary>
    /// Returns the persisted user name, trimmed, when it is not blank. Otherwise it returns the
    /// license service's stored token, which may be null.
    /// </summary>
    private string? ResolveKnowledgeApiToken()
    {
        if (!string.IsNullOrWhiteSpace(CustomerSessionStore.PersistedUserName))
        {
            return CustomerSessionStore.PersistedUserName.Trim();
        }

        return _licenseService.GetStoredLicenseToken();
    }

    /// <summary>
    /// Receives the full media path. Null, blank or unrecognized extensions give "Manual", and the
    /// image test runs before the video test.
    /// </summary>
    private static string DetectSourceType(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return "Manual";
        if (IsImageFile(fileName)) return "Image";
        if (IsVideoFile(fileName)) return "Video";
        return "Manual";
    }

    /// <summary>
    /// Builds one "Label: value" line per non-blank input, in a fixed order, joined by newlines.
    /// BuildAndroidDiagnosticContext reads the measurement back from the "Olcum: " line by this
    /// exact prefix, so renaming that label breaks measurement extraction there.
    /// </summary>
    private string BuildEvidenceText(
        string model,
        string chipset,
        string symptom,
        string measurement,
        string current,
        string pcMode,
        string heat)
    {
        var parts = new List<string>();
        AddEvidencePart(parts, "Model", model);
        AddEvidencePart(parts, "Chipset", chipset);
        AddEvidencePart(parts, "Belirti", symptom);
        AddEvidencePart(parts, "Olcum", measurement);
        AddEvidencePart(parts, "Akim", current);
        AddEvidencePart(parts, "PC modu", pcMode);
        AddEvidencePart(parts, "Isinan bolge", heat);
        AddEvidencePart(parts, "Gozlem", txtMediaObservation.Text);
        AddEvidencePart(parts, "Medya kaniti", _lastMediaEvidenceText);
        // Only the file name without its extension goes into the evidence, and nothing at all for
        // reference media.
        AddEvidencePart(parts, "Medya dosyasi", IsReferenceMedia || string.IsNullOrWhiteSpace(_selectedMediaPath)
            ? string.Empty
            : Path.GetFileNameWithoutExtension(_selectedMediaPath));
        return string.Join(Environment.NewLine, parts.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Adds an empty string for blank values so the call order stays simple. BuildEvidenceText
    /// drops those entries when it joins the lines.
    /// </summary>
    private static void AddEvidencePart(List<string> parts, string label, string? value) =>
        parts.Add(string.IsNullOrWhiteSpace(value) ? string.Empty : $"{label}: {value.Trim()}");

    /// <summary>
    /// Turns evidence into an ordered list of issue areas by keyword matching. The keyword sets
    /// depend on whether the device is running: boot, power and USB-mode words count only when it
    /// is not. The order of the list is the order of detection, adjusted by the insertions below.
    /// </summary>
    private static AndroidDiagnosticContext BuildAndroidDiagnosticContext(
        string evidenceText,
        string symptom,
        string current,
        string pcMode,
        string heat)
    {
        var normalized = NormalizeEvidence(evidenceText);
        var normalizedSymptom = NormalizeEvidence(symptom);
        var normalizedPcMode = NormalizeEvidence(pcMode);
        // The multiline anchor finds the "Olcum: " line anywhere in the text. Without such a line,
        // the group value is an empty string.
        var measurement = Regex.Match(evidenceText, @"(?m)^Olcum: (?<v>[^\r\n]+)").Groups["v"].Value;
        var operatingState = ReadOperatingState(symptom, current, pcMode, measurement, evidenceText);
        var faultEvidence = NormalizeEvidence(FaultEvidenceOnly(evidenceText));
        // Android açılırken şarj döngüsü, uygulama/batarya mesajları veya parmak izi satırları pozitif kanıt değildir.
        if (operatingState.Running) faultEvidence = RemovePositiveStatePhrases(faultEvidence);
        var symptomEvidence = normalizedSymptom + " " + faultEvidence;
        // Current and PC mode take part in keyword matching only for a device that is not running.
        if (!operatingState.Running) symptomEvidence += " " + NormalizeEvidence(current) + " " + normalizedPcMode;
        var issues = new List<AndroidIssueArea>();
        AddIssueIf(issues, AndroidIssueArea.Camera, symptomEvidence, "kamera", "camera", "on kamera", "arka kamera", "selfie", "camera failed", "camera error");
        AddIssueIf(issues, AndroidIssueArea.Audio, symptomEvidence, "mikrofon", "microphone", "mic", "ahize", "hoparlor", "speaker", "ses", "zil", "audio", "codec", "sound", "earpiece", "receiver");
        AddIssueIf(issues, AndroidIssueArea.Charging, symptomEvidence, "sarj", "charging", "type-c", "usb soket", "vbus", "batarya", "battery", "ntc", "hizli bitiyor", "pil bitiyor", "sarj oluyor ama acilmiyor");
        AddIssueIf(issues, AndroidIssueArea.Touch, symptomEvidence, "dokunmatik", "touch", "tp", "basmiyor", "ghost touch");
        AddIssueIf(issues, AndroidIssueArea.Display, symptomEvidence, "goruntu", "display", "backlight", "lcd", "amoled", "mipi", "ekran yok", "ekran karanlik", "ekran isik", "isık yok", "isik yok");
        if (!operatingState.Running) AddIssueIf(issues, AndroidIssueArea.PowerNoBoot, symptomEvidence, "hic acilmiyor", "no power", "dead boot", "0.00a", "0,00a", "0.01a", "0,01a", "power key", "pmic");
        // UFS/EMMC evidence while Android is running usually means storage errors, not a boot-path bootloop.
        if (operatingState.Running) AddIssueIf(issues, AndroidIssueArea.BootStorage, symptomEvidence, "ufs hata", "ufs timeout", "ufs reset", "emmc hata", "storage error", "i/o error", "depolama hatasi");
        else AddIssueIf(issues, AndroidIssueArea.BootStorage, symptomEvidence, "bootloop", "logo geliyor", "logoda kaliyor", "mi yazisi", "redmi logo", "reset atiyor", "surekli reset", "ufs", "emmc", "storage", "9008", "edl", "brom", "preloader", "fastboot");
        AddIssueIf(issues, AndroidIssueArea.Network, symptomEvidence, "sebeke", "network", "baseband", "imei", "sim", "wifi", "wi-fi", "bluetooth", "rf", "ucus modu", "sinyal yok");
        AddIssueIf(issues, AndroidIssueArea.Sensor, symptomEvidence, "sensor", "proximity", "yakinlik", "jiroskop", "gyro", "ivme", "fingerprint", "parmak izi");
        if (operatingState.Running) AddIssueIf(issues, AndroidIssueArea.UsbPc, symptomEvidence, "pc gormuyor", "pc hic gormuyor", "usb gormuyor");
        else AddIssueIf(issues, AndroidIssueArea.UsbPc, symptomEvidence, "pc gormuyor", "pc hic gormuyor", "usb gormuyor", "adb", "mtp", "download mode", "edl", "9008", "brom");

        // Fallback for a device that is not running: raw substrings in the symptom, PC mode or
        // current select BootStorage even when no keyword matched.
        if (!operatingState.Running && !issues.Contains(AndroidIssueArea.BootStorage) && (symptom.Contains("logo", StringComparison.OrdinalIgnoreCase) || symptom.Contains("Bootloop", StringComparison.OrdinalIgnoreCase) || pcMode.Contains("9008", StringComparison.OrdinalIgnoreCase) || pcMode.Contains("BROM", StringComparison.OrdinalIgnoreCase) || current.Contains("0.03A", StringComparison.OrdinalIgnoreCase) || current.Contains("0.06A", StringComparison.OrdinalIgnoreCase))) issues.Add(AndroidIssueArea.BootStorage);
        var deadPhone = HasAny(normalizedSymptom, "hic acilmiyor", "no power", "dead boot") || HasAny(symptomEvidence, "hic acilmiyor", "no power", "dead boot");
        var noUsb = current.Contains("0.00A", StringComparison.OrdinalIgnoreCase) || current.Contains("0.01A", StringComparison.OrdinalIgnoreCase);
        // Because && binds tighter than ||, PowerNoBoot is added when the phone is dead, or when
        // the PC sees nothing and no issue was found, or when the current is 0.00A/0.01A and no
        // issue was found. For example, a current of "0.01A" with an empty list puts PowerNoBoot
        // at index 0.
        if (!operatingState.Running && !issues.Contains(AndroidIssueArea.PowerNoBoot) && (deadPhone || HasAny(normalizedPcMode, "hic gormuyor", "pc hic gormuyor") && issues.Count == 0 || noUsb && issues.Count == 0)) issues.Insert(0, AndroidIssueArea.PowerNoBoot);
        if (operatingState.Running)
        {
            var working = FunctionalIssue(symptom);
            if (working != null)
            {
                // Removing before inserting moves the selected function's area to the front.
                // Distinct below drops any remaining duplicate and keeps the first occurrence, so
                // that area stays first.
                issues.Remove(working.Value);
                issues.Insert(0, working.Value);
            }
        }
        return new AndroidDiagnosticContext(normalized, issues.Distinct().ToList(), FindEliminatedParts(normalized), FindEliminatedParts(normalized).Count > 0, heat, ResolveAndroidModelProfile(normalized), operatingState.Running);
    }
}
