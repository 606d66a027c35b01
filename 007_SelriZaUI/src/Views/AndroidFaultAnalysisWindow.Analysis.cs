/*
 * Turns form selections, measurement records, ADB findings and user-selected media into the lists
 * the diagnostic result is built from, and runs the media picker and the analyze button.
 * ApplyDiagnosticValidation takes four lists (areas, checks, separation, warnings) and edits them
 * in place. It trusts a measurement case only when that case matches the typed model and chosen
 * symptom, and ADB findings only when they were bound to the same model. The media handlers build
 * evidence text from the observation note, the file name and OCR text. They store it in
 * _lastMediaEvidenceText, drop it if the selected path changed during OCR, and may then start the
 * analysis. The analysis is guarded by _diagnosticBusy so it never runs twice at once.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using SelriZa.Android.Models;
using SelriZa.Android.Services;
using SelriZa.Diagnostics;
using SelriZa.UI.Services;
using SelriZa.Device;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    /// <summary>
    /// Maps the issue area to the verification steps that must be done before a part can be ruled
    /// out. Any area without its own arm, including a null-derived default, gets the power/supply
    /// text. The result appears both in the primary check and in the "missing verifications"
    /// separation line.
    /// </summary>
    private static string IssueVerification(AndroidIssueArea issue) => issue switch
    {
        AndroidIssueArea.Touch => "uyumlu sağlam panel karşılaştırması; soket/FPC kontrolü; modele ait touch besleme, reset/interrupt ve I2C/SPI ölçümleri",
        AndroidIssueArea.Camera => "ön/arka kamera ayrımı; uygulama/izin ve servis kontrolü; uyumlu modül karşılaştırması; kamera besleme ve haberleşme ölçümleri",
        AndroidIssueArea.Audio => "mikrofon/ahize/hoparlör ve uygulama ayrımı; sağlam parça karşılaştırması; flex, bias ve ses yolu ölçümleri",
        AndroidIssueArea.Display => "Android açılışının bağımsız doğrulaması; uyumlu sağlam panel; ekran soketi, modele ait besleme ve veri yolu ölçümleri",
        AndroidIssueArea.Charging => "sağlam kablo/adaptör karşılaştırması; giriş ile batarya şarjının ayrımı; soket, CC/VBUS ve batarya NTC/ID kontrolleri",
        AndroidIssueArea.Network => "SIM/operatör veya Wi-Fi ayrımı; IMEI/baseband ve anten bağlantısı; ilgili modül besleme/haberleşme ölçümleri",
        AndroidIssueArea.Sensor => "ilgili sensör ve izin/kalibrasyon kontrolü; sağlam modül karşılaştırması; besleme/reset ve veri yolu ölçümleri",
        AndroidIssueArea.BootStorage => "açılış ve reset kaydı; doğru yazılım/model eşleşmesi; güç, depolama besleme/reset/clock ve bağlantı ölçümleri",
        AndroidIssueArea.UsbPc => "sağlam veri kablosu ve farklı PC/port; cihaz modu/izinleri; USB soketi, CC ve veri yolu kontrolleri",
        _ => "batarya/giriş beslemesi; power tuşu; modele ait güç sırası, reset/saat ve hat ölçümleri"
    };

    /// <summary>
    /// Regex for test-point labels belonging to the issue area: a keyword at a word boundary,
    /// followed by an underscore, whitespace or end of text. For example "tp_vdd" or "camera"
    /// match, but "tpx" does not. The default (?!) can never match, so Charging, Network,
    /// BootStorage, UsbPc and power issues never have relevant measurements.
    /// </summary>
    private static string FunctionalPointPattern(AndroidIssueArea issue) => issue switch
    {
        AndroidIssueArea.Touch => @"\b(?:tp|touch)(?:[_\s]|$)",
        AndroidIssueArea.Camera => @"\b(?:cam|camera|kamera)(?:[_\s]|$)",
        AndroidIssueArea.Display => @"\b(?:lcd|display|ekran|elvdd|elvss)(?:[_\s]|$)",
        AndroidIssueArea.Audio => @"\b(?:mic|audio|speaker|hoparlor)(?:[_\s]|$)",
        AndroidIssueArea.Sensor => @"\b(?:sensor|gyro|fingerprint)(?:[_\s]|$)",
        _ => @"(?!)"
    };

    private void ApplyDiagnosticValidation(
        AndroidDiagnosticContext context,
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings)
    {
        // The symptom picked in the combo box wins; the first issue found in the context is only a
        // fallback when the symptom maps to no functional issue.
        var issue = FunctionalIssue(SelectedText(cmbSymptom)) ?? context.Issues.FirstOrDefault();
        // A stored measurement case counts only for the same model. It must also have either no
        // recorded symptom or a symptom equal to the selected one after normalization.
        var matchingMeasurementCase = _measurementCase != null
            && SameModel(_measurementCase.Model, txtModel.Text)
            && (string.IsNullOrWhiteSpace(_measurementCase.Symptom)
                || NormalizeEvidence(_measurementCase.Symptom) == NormalizeEvidence(SelectedText(cmbSymptom)));
        if (matchingMeasurementCase)
        {
            // Validating the whole case first means one failing case-level check discards all of
            // its measurements, not just the bad ones.
            try { MeasurementCodec.Validate(_measurementCase!); }
            catch (Exception) { matchingMeasurementCase = false; }
        }

        var rawMeasurements = matchingMeasurementCase ? _measurementCase!.Measurements : [];
        var validMeasurements = new List<ComponentMeasurement>();
        // Each record is validated on its own. One bad record adds one warning at the top, so
        // three bad records give three identical warnings, while the good records are still kept.
        foreach (var measurement in rawMeasurements)
        {
            try
            {
                MeasurementCodec.Validate(measurement);
                validMeasurements.Add(measurement);
            }
            catch (Exception)
            {
                warnings.Insert(0, "Geçersiz ölçüm kaydı doğrulama desteğine katılmadı.");
            }
        }

        // Only measurements whose normalized test-point label fits the area pattern are relevant.
        // These later decide between the "no labelled point" warning and the recorded-point check.
        var relevantMeasurements = validMeasurements
            .Where(m => Regex.IsMatch(NormalizeEvidence(m.TestPoint), FunctionalPointPattern(issue)))
            .ToList();
        // ADB findings need three things: a snapshot, a snapshot bound to the same model as the
        // textbox, and the analyzer's own model match. Otherwise they count as zero and are never
        // listed.
        var matchingAdbEvidence = _adbSnapshot != null
            && SameModel(_adbBoundModel, txtModel.Text)
            && AndroidAdbEvidenceAnalyzer.MatchesModel(_adbSnapshot, txtModel.Text);
        var adbFindingCount = matchingAdbEvidence ? _adbSnapshot!.Findings.Count : 0;
        // Counts are reported only as sources of information; the sentence itself states that
        // record counts are not diagnostic accuracy.
        var evidenceSource = $"Bilgi kaynakları: form/gözlem beyanı; {validMeasurements.Count} geçerli ölçüm kaydı, {relevantMeasurements.Count} seçili işleve ait etiketli nokta; {adbFindingCount} modele bağlı ADB bulgusu. Kayıt sayısı teşhis doğruluğu değildir.";
        var partReplacementVerification = IssueVerification(issue);
        var comparisonIndex = cmbPartVerification.SelectedIndex;
        // Without a functional symptom the part-comparison answer is ignored by forcing index 0,
        // so the comparison branches below only act on Touch/Camera/etc. style symptoms.
        if (FunctionalIssue(SelectedText(cmbSymptom)) is null)
        {
            comparisonIndex = 0;
        }

        // For a running device the line goes second, after the existing first area. Math.Min keeps
        // the index at 0 when the list is empty, so Insert cannot go out of range.
        areas.Insert(context.IsRunningDevice ? Math.Min(1, areas.Count) : 0, evidenceSource);
        // The model-identity warning is always added, either as confirmed A24 identity or as an
        // unverified model–CPU pairing.
        if (IsVerifiedA24(txtModel.Text))
        {
            warnings.Insert(0, "Model kimliği doğrulandı: Galaxy A24 / SM-A245F, Helio G99 / MTK. Bu eşleşme kart revizyonu veya test noktası doğrulaması değildir.");
        }
        else
        {
            warnings.Insert(0, "Tam model–işlemci eşleşmesi doğrulanmış kimlik listesinde yok; seçilen işlemci kullanıcı beyanıdır. Aile profili tam model şeması değildir.");
        }
        // Index 3 is handled as "a good compatible part fixed the fault". The earlier result is
        // discarded and rebuilt around that answer, and earlier "missing verifications" warnings
        // are removed because the part question is treated as settled.
        if (comparisonIndex == 3)
        {
            warnings.RemoveAll(w => w.StartsWith("Eksik doğrulamalar:", StringComparison.Ordinal));
            areas.Clear();
            areas.Add("Karşılaştırma sonucu: uyumlu sağlam parça ile seçili işlevin arızasının giderildiği bildirildi. İlk parça / bağlantı koşulu öncelikli şüphedir; kesin parça doğrulaması değildir.");
            areas.Add(evidenceSource);
            checks.Clear();
            checks.Add("Sonucu tekrar üretin: orijinal ve sağlam parçayı aynı bağlantı/yazılım koşulunda karşılaştırın; soket teması veya yeniden bağlantı etkisini ayırın.");
            checks.Add("İlgili işlevi yeniden başlatma ve kullanım sırasında tekrar test edin; onarım sonucunu kaydedin.");
            separation.Clear();
            separation.Add("Parça değişiminde düzelme beyanı alındı; mevcut bulguyla anakart/CPU/UFS işlemi önerilmez.");
            // At most two other symptoms are kept as separate follow-ups, so a part fix for one
            // symptom does not hide the others.
            foreach (var otherIssue in context.Issues.Where(i => i != issue).Take(2))
            {
                areas.Add("Ayrı değerlendirilecek ek belirti: " + GetIssueTitle(otherIssue) + ". Parça karşılaştırması bu belirtiyi dışlamaz.");
                checks.Add("Ek belirti doğrulaması: " + IssueVerification(otherIssue) + ".");
            }
            if (matchingAdbEvidence)
            {
                // At most three ADB findings are carried over, each with its own next check.
                foreach (var finding in _adbSnapshot!.Findings.Take(3))
                {
                    areas.Add("Ayrıca ADB / " + finding.Area + ": " + finding.Summary);
                    checks.Add("Bağımsız ADB kaydını doğrulayın: " + finding.NextCheck);
                }
            }
        }
        else
        {
            // Index 2 means the fault stayed with a good part, so the primary check moves to
            // socket, supply and bus measurements instead of the generic verification list.
            var primaryCheck = comparisonIndex == 2
                ? "Uyumlu sağlam parçada arıza sürdüğü bildirildi: yazılım/izin ve bağlantı koşulunu ayırın; soket/FPC, modele ait besleme, reset/interrupt ve haberleşme ölçümleriyle ilerleyin."
                : "Önce doğrulayın: " + partReplacementVerification + ".";
            // Inserted at position 0, which also guarantees the checks.Insert(1, …) further down
            // has a valid index.
            checks.Insert(0, primaryCheck);
            if (comparisonIndex == 2)
            {
                // Index 1 is valid even for a running device, because areas already holds at least
                // the evidence-source line inserted above.
                areas.Insert(context.IsRunningDevice ? 1 : 0, "Parça karşılaştırması kullanıcı beyanıyla doğrulandı; aynı işlevde arıza sürüyor. Soket/hat veya yazılım ayrımı gerekli; entegre kararı verilmedi.");
            }
            else if (context.HasReplacementEvidence || comparisonIndex == 1)
            {
                warnings.Insert(0, "Parça denendi/değişti bilgisi tek başına parçayı elemez. Uyumlu ve sağlam olduğu doğrulanmış parçayla sonucu seçin.");
            }
            if (relevantMeasurements.Count == 0)
            {
                warnings.Insert(0, "Seçili işleve ait etiketli nokta ölçümü yok; mevcut sonuç kontrol yönlendirmesidir. Genel akım veya başka hattın ölçümü bu işlevi doğrulamaz.");
            }
            else
            {
                // Only the first relevant measurement is quoted. A label match is reported as a
                // reference to compare against, not as proof of the electrical line.
                var measurement = relevantMeasurements[0];
                checks.Insert(1, $"Kayıtlı nokta: {measurement.TestPoint} = {measurement.ValueText}. Test koşulunu, nokta kimliğini ve modele ait referansı karşılaştırın; etiket eşleşmesi elektriksel hat doğrulaması değildir.");
            }
        }
        // In every case except the confirmed part fix, the missing-verification list leads the
        // separation section.
        if (comparisonIndex != 3)
        {
            separation.Insert(0, $"Eksik doğrulamalar: {partReplacementVerification}. Kayıtlı tek nokta veya ADB mesajı bu adımların tümünün tamamlandığını göstermez.");
        }
    }

    /// <summary>
    /// Model text the current ADB snapshot was bound to; compared with txtModel so that findings
    /// from another model's device are not mixed in.
    /// </summary>
    private string _adbBoundModel = "";
    private readonly KnowledgeApiClient _knowledgeApiClient = new();
    private readonly SelriZa.Security.Services.LicenseService _licenseService = new();
    /// <summary>
    /// Evidence text built from the last media preparation. It is cleared on every new selection,
    /// and whenever reference media is active or the selection changes during OCR, so stale text is
    /// not reused.
    /// </summary>
    private string _lastMediaEvidenceText = string.Empty;

    public AndroidFaultAnalysisWindow()
    {
        // Controls must exist before the self-test and the validation hooks run, hence this order.
        InitializeComponent();
        RunBuiltInDiagnosticSelfTest();
        AttachDiagnosticValidation();
    }

    private void BtnSelectMedia_Click(object sender, RoutedEventArgs e)
    {
        OpenMediaPickerSafe();
    }

    private void BtnSelectMedia_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from continuing to the button's own handling. Queuing
        // the picker at Background priority lets the mouse-up finish before the modal dialog
        // opens.
        e.Handled = true;
        Dispatcher.BeginInvoke(new Action(OpenMediaPickerSafe), DispatcherPriority.Background);
    }

    private void TxtMediaPath_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenMediaPickerSafe();
    }

    private void OpenMediaPickerSafe()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Android ariza resmi veya videosu sec",
            Filter = "Resim / Video (*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.mp4;*.mov;*.avi;*.mkv;*.3gp;*.webm)|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.mp4;*.mov;*.avi;*.mkv;*.3gp;*.webm|Tum Dosyalar (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };

        bool? result;
        // A failure to show the dialog is reported in both the status line and a message box, and
        // leaves the current selection unchanged.
        try
        {
            result = dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            txtMediaStatus.Text = "Dosya secim penceresi acilamadi: " + ex.Message;
            MessageBox.Show(this, "Dosya secim penceresi acilamadi.\n" + ex.Message, "Android Ariza Analizi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // ShowDialog returns false or null on cancel; both keep the previous path and only update
        // the status.
        if (result != true)
        {
            txtMediaStatus.Text = "Medya secilmedi.";
            return;
        }

        _selectedMediaPath = dialog.FileName;
        // A new file invalidates evidence extracted from the previous one.
        _lastMediaEvidenceText = string.Empty;
        txtMediaPath.Text = _selectedMediaPath;

        txtMediaStatus.Text = IsImageFile(_selectedMediaPath)
            ? "Resim secildi. Ipucu Al ile OCR ve ipucu analizi yapilabilir."
            : "Video secildi. Gozlem/not alanina videodaki davranisi yazip Ipucu Al kullanin.";

        UpdateMediaPreview(_selectedMediaPath);
    }

    /// <summary>
    /// Returns how many form hints were applied, and 0 whenever hints are not applied. With
    /// applyFormHints false the evidence text is still stored for the analysis, but no form fields
    /// change.
    /// </summary>
    private async Task<int> PrepareMediaEvidenceAsync(bool applyFormHints)
    {
        // The path is captured before the OCR await so a selection made while OCR runs can be
        // detected afterwards.
        var originalMediaPath = _selectedMediaPath;
        if (IsReferenceMedia)
        {
            _lastMediaEvidenceText = string.Empty;
            txtMediaStatus.Text = "Referans dosyası cihazın ölçüm kanıtına katılmadı.";
            return 0;
        }
        var evidenceParts = new List<string>();
        var observation = txtMediaObservation.Text.Trim();
        if (!string.IsNullOrWhiteSpace(observation))
        {
            evidenceParts.Add(observation);
        }

        if (!string.IsNullOrWhiteSpace(_selectedMediaPath))
        {
            // The file name without extension is part of the evidence, so words in the file name
            // can produce hints just like the note.
            evidenceParts.Add(Path.GetFileNameWithoutExtension(_selectedMediaPath));

            if (IsImageFile(_selectedMediaPath))
            {
                txtMediaStatus.Text = "Resim OCR ile okunuyor...";
                var ocr = await ExtractAndroidImageTextAsync(_selectedMediaPath);
                if (ocr.Success && !string.IsNullOrWhiteSpace(ocr.Text))
                {
                    evidenceParts.Add(ocr.Text);
                    txtMediaStatus.Text = applyFormHints
                        ? "Resimden metin cikarildi, ipuclari uygulaniyor..."
                        : "Resimden metin cikarildi, analiz kanitina eklendi.";
                }
                else
                {
                    txtMediaStatus.Text = "Resim OCR sonucu zayif: " + ocr.ErrorMessage;
                }
            }
            else if (IsVideoFile(_selectedMediaPath))
            {
                txtMediaStatus.Text = "Video kanit olarak baglandi. Analiz icin gozlem/not alanindaki bilgi kullanildi.";
            }
        }

        // If the user switched files or switched to reference media during OCR, the mixed evidence
        // is discarded rather than applied to the wrong file.
        if (IsReferenceMedia || originalMediaPath != _selectedMediaPath)
        {
            _lastMediaEvidenceText = string.Empty;
            return 0;
        }
        // Blank parts are skipped, and the pieces are joined one per line in order: note, file
        // name, OCR text.
        _lastMediaEvidenceText = string.Join(Environment.NewLine, evidenceParts.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (string.IsNullOrWhiteSpace(_lastMediaEvidenceText))
        {
            return 0;
        }
        if (!applyFormHints)
        {
            txtMediaStatus.Text = "Not/resim/video kaniti analiz icine otomatik eklendi.";
            return 0;
        }
        return ApplyMediaHints(_lastMediaEvidenceText);
    }

    /// <summary>
    /// Same evidence building as PrepareMediaEvidenceAsync, but hints are always applied. When at
    /// least one hint applies, analysis is started directly. The try/catch is needed because
    /// exceptions in an async void handler would otherwise be unobserved.
    /// </summary>
    private async void BtnAnalyzeMediaHints_Click(object sender, RoutedEventArgs e)
    {
        var originalMediaPath = _selectedMediaPath;
        if (IsReferenceMedia)
        {
            _lastMediaEvidenceText = string.Empty;
            txtMediaStatus.Text = "Eğitim dosyasından cihaz belirtisi üretilmez. Ölçüm Ekle / Rehber bölümünü kullanabilirsiniz.";
            return;
        }
        try
        {
            var evidenceParts = new List<string>();

            var observation = txtMediaObservation.Text.Trim();
            if (!string.IsNullOrWhiteSpace(observation))
            {
                evidenceParts.Add(observation);
            }

            if (!string.IsNullOrWhiteSpace(_selectedMediaPath))
            {
                evidenceParts.Add(Path.GetFileNameWithoutExtension(_selectedMediaPath));

                if (IsImageFile(_selectedMediaPath))
                {
                    txtMediaStatus.Text = "Resim OCR ile okunuyor...";
                    var ocr = await ExtractAndroidImageTextAsync(_selectedMediaPath);
                    if (ocr.Success && !string.IsNullOrWhiteSpace(ocr.Text))
                    {
                        evidenceParts.Add(ocr.Text);
                        txtMediaStatus.Text = "Resimden metin çıkarıldı, ipuçları uygulanıyor...";
                    }
                    else
                    {
                        txtMediaStatus.Text = "Resim OCR sonucu zayıf: " + ocr.ErrorMessage;
                    }
                }
                else if (IsVideoFile(_selectedMediaPath))
                {
                    txtMediaStatus.Text = "Video kanıt olarak bağlandı. Analiz için gözlem/not alanındaki bilgi kullanıldı.";
                }
            }

            if (IsReferenceMedia || originalMediaPath != _selectedMediaPath)
            {
                _lastMediaEvidenceText = string.Empty;
                return;
            }
            _lastMediaEvidenceText = string.Join(Environment.NewLine, evidenceParts.Where(x => !string.IsNullOrWhiteSpace(x)));
            var appliedCount = ApplyMediaHints(_lastMediaEvidenceText);
            if (appliedCount == 0)
            {
                // Zero hints is split into two cases: no evidence at all, or evidence with no
                // strong hint.
                txtMediaStatus.Text = string.IsNullOrWhiteSpace(_lastMediaEvidenceText)
                    ? "Analiz için resim/video veya gözlem notu ekleyin."
                    : "Medyadan otomatik seçilecek güçlü ipucu bulunamadı. Manuel alanlarla analiz devam edebilir.";
                return;
            }
            txtMediaStatus.Text = $"{appliedCount} medya ipucu uygulandı. Sonuç mevcut kural motoruyla yeniden hesaplandı.";
            // The flag is set before the call so it is already in place when the analysis started
            // here begins, right after this evidence was built.
            _skipMediaEvidencePreparationOnce = true;
            BtnAnalyze_Click(sender, e);
        }
        catch (Exception ex)
        {
            txtMediaStatus.Text = "Medya ipucu analizi başarısız oldu: " + ex.Message;
        }
    }

    private async void BtnAnalyze_Click(object sender, RoutedEventArgs e)
    {
        // Both checks and the set run on the UI thread, so a second click while an analysis is
        // awaiting returns immediately instead of running a parallel analysis.
        if (_diagnosticBusy) return;
        _diagnosticBusy = true;
        try { await AnalyzeDiagnosticAsync(); }
        catch (Exception ex)
        {
            // A failed run clears the previous result so old conclusions are not shown as if they
            // belonged to the current input.
            ClearDiagnosticResults("Analiz tamamlanamadı; önceki sonuç kaldırıldı.");
            txtMediaStatus.Text = "Analiz hatası: " + ex.Message;
        }
        finally { _diagnosticBusy = false; }
    }
}
