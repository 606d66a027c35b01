/*
 * Collects an Android repair form (model, chipset, symptom, measurement, current, PC mode, heat,
 * media) and merges optional evidence from the ADB and measurement dialogs into lists of candidate
 * areas, checks, separation notes and warnings. Attached evidence is kept in fields and is used
 * only while its bound model (and, for measurements, the recorded symptom) still matches the form;
 * otherwise a warning is inserted instead. Every input change goes through DiagnosticInputChanged,
 * which bumps a revision counter and clears the displayed results and the feedback snapshot. The
 * operating-state helpers decide whether a "device running" selection is credible, and
 * ApplyOperatingStateRules then either records the conflict or adds function-specific areas.
 * Evidence helpers insert at index 0, so the last one called appears first in each list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelriZa.Diagnostics;
using SelriZa.Android.Models;
using SelriZa.Android.Services;
using SelriZa.Core;
using SelriZa.Device;

namespace SelriZa.UI.Views
{
    public partial class AndroidFaultAnalysisWindow : Window
    {
        /// <summary>
        /// ADB result from the evidence dialog; null means no ADB evidence is attached. It is only
        /// merged while _adbBoundModel and the analyzer both match the current model text.
        /// </summary>
        private AndroidAdbSnapshot? _adbSnapshot;
        /// <summary>
        /// Measurement session from the measurements dialog; it is reused when the dialog is
        /// reopened for the same model and replaced by a fresh case when the model differs.
        /// </summary>
        private MeasurementCase? _measurementCase;
        /// <summary>
        /// Counter incremented by DiagnosticInputChanged on every form change; it only grows here.
        /// </summary>
        private long _diagnosticInputRevision;
        private bool _diagnosticBusy;
        private string? _selectedMediaPath;
        private bool _skipMediaEvidencePreparationOnce;
        /// <summary>
        /// Cleared whenever results are invalidated or ADB evidence changes, always together with
        /// disabling btnSendFeedback.
        /// </summary>
        private AndroidFaultFeedbackSnapshot? _lastFeedbackSnapshot;

        internal TextBlock txtMeasurementStatus;
        internal TextBlock txtAdbStatus;
        internal TextBox txtModel;
        internal TextBlock txtModelRequired;
        internal ComboBox cmbChipset;
        internal TextBlock txtChipsetRequired;
        internal ComboBox cmbSymptom;
        internal TextBlock txtSymptomRequired;
        internal ComboBox cmbMeasurement;
        internal TextBlock txtMeasurementRequired;
        internal ComboBox cmbCurrent;
        internal TextBlock txtCurrentRequired;
        internal ComboBox cmbPcMode;
        internal TextBlock txtPcModeRequired;
        internal ComboBox cmbHeat;
        internal TextBlock txtHeatRequired;
        internal ComboBox cmbMediaPurpose;
        internal TextBox txtMediaPath;
        internal Button btnSelectMedia;
        internal TextBox txtMediaObservation;
        internal TextBlock txtObservationRequired;
        internal ComboBox cmbPartVerification;
        internal TextBlock txtMediaStatus;
        internal Border brdMediaPreview;
        internal Image imgMediaPreview;
        internal TextBlock txtMediaPreviewFallback;
        internal TextBlock txtSummary;
        internal Button btnSendFeedback;
        internal ItemsControl lstPossibleAreas;
        internal ItemsControl lstChecks;
        internal ItemsControl lstSeparation;
        internal ItemsControl lstWarnings;
        internal ItemsControl lstBoardviewKeywords;
        internal ItemsControl lstAiInterpretation;
        internal TextBlock txtServiceNote;

        /// <summary>
        /// On OK the snapshot is replaced (possibly by null) and results are invalidated before the
        /// model box may be overwritten; that write fires the TextChanged handler, which resets
        /// part verification and invalidates again. _adbBoundModel is taken afterwards, so the
        /// binding records the final model text.
        /// </summary>
        private void BtnAdbEvidence_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AndroidAdbEvidenceWindow(txtModel.Text.Trim(), _adbSnapshot);
            // WPF rejects an Owner that has not been shown, so the owner is set only for a visible
            // window, falling back to the main window.
            var owner=IsVisible?this:Application.Current?.MainWindow; if(owner?.IsVisible==true)dialog.Owner=owner;
            if (dialog.ShowDialog() != true) return;
            _adbSnapshot = dialog.Result;
            DiagnosticInputChanged();
            if (_adbSnapshot != null && dialog.UseDeviceModel) txtModel.Text = _adbSnapshot.DisplayModel;
            _adbBoundModel = txtModel.Text.Trim();
            txtAdbStatus.Text = _adbSnapshot == null ? "ADB bulgusu bağlı değil" : $"{_adbSnapshot.Findings.Count} bulgu · modele bağlı";
            txtServiceNote.Text = "ADB bulguları güncellendi. Formdaki belirti/ölçümleri tamamlayıp Analiz Et'e basın.";
            _lastFeedbackSnapshot = null; btnSendFeedback.IsEnabled = false;
        }

        /// <summary>
        /// Merges ADB findings only when the bound model equals the current model text and the
        /// analyzer also accepts the model; otherwise it adds a warning, updates the status and
        /// returns without touching areas or checks.
        /// </summary>
        private void AddAdbEvidence(List<string> areas, List<string> checks, List<string> warnings)
        {
            if (_adbSnapshot == null) return;
            if (!SameModel(_adbBoundModel, txtModel.Text) || !AndroidAdbEvidenceAnalyzer.MatchesModel(_adbSnapshot, txtModel.Text))
            {
                warnings.Insert(0, "Bağlı ADB kaydı farklı modele ait; bu analize katılmadı. ADB / Log Bulguları ile doğru kaydı bağlayın.");
                txtAdbStatus.Text="Model değişti · ADB kaydı katılmadı"; return;
            }
            // Only the first three findings become areas and checks; with five findings the lists
            // gain three "ADB / area: summary" and three check lines, while the warning and status
            // still report 5.
            areas.InsertRange(0, _adbSnapshot.Findings.Take(3).Select(f => "ADB / " + f.Area + ": " + f.Summary));
            checks.InsertRange(0, _adbSnapshot.Findings.Take(3).Select(f => "ADB doğrulaması: " + f.NextCheck));
            // Ids of reads whose status is not Read are listed in the warning so unreadable
            // sources are visible next to the finding count.
            var incompleteReads=_adbSnapshot.Reads.Where(r=>r.Status!=AndroidReadStatus.Read).Select(r=>r.Id).ToArray();
            warnings.Insert(0, $"ADB: {_adbSnapshot.Findings.Count} bulgu; eşleşme sayısı arıza olasılığı değildir. "+(incompleteReads.Length>0?"Okunamayan: "+string.Join(", ",incompleteReads)+". ":"")+"Arıza dışlanmadı. Kaynak satırlarını ADB / Log Bulguları ekranında inceleyin.");
            txtAdbStatus.Text=$"{_adbSnapshot.Findings.Count} bulgu · analize katıldı";
        }

        /// <summary>
        /// Index 1 of the media purpose combo means reference or training media; the
        /// null-conditional yields false if the combo is not assigned yet.
        /// </summary>
        private bool IsReferenceMedia => cmbMediaPurpose?.SelectedIndex == 1;

        private void MediaPurpose_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The cached media evidence text is dropped so it is rebuilt for the new purpose; the
            // status box is null-checked because this handler can run before that element is
            // assigned.
            _lastMediaEvidenceText = string.Empty;
            if (txtMediaStatus != null)
                txtMediaStatus.Text = IsReferenceMedia ? "Eğitim/referans seçildi; dosya cihaz bulgularına katılmaz."
                    : "Cihaza ait fotoğraf/video ve gözlem kullanılacak.";
        }

        private void BtnMeasurements_Click(object sender, RoutedEventArgs e)
        {
            var model = txtModel.Text.Trim();
            // A model is required first, because the measurement case is bound to it and later
            // compared with SameModel.
            if (model.Length == 0)
            {
                txtMeasurementStatus.Text = "Önce marka / model girin.";
                txtModel.Focus();
                return;
            }
            try
            {
                // A different model (trimmed, case-insensitive) starts a new case seeded with the
                // current chipset and symptom, so measurements recorded for the previous model are
                // not carried over.
                var session = _measurementCase == null || !SameModel(_measurementCase.Model, model)
                    ? new MeasurementCase { Model = model, Chipset = SelectedText(cmbChipset), Symptom = SelectedText(cmbSymptom) }
                    : _measurementCase;
                var dialog = new AndroidMeasurementsWindow(session, null);
                var owner = IsVisible ? this : Application.Current?.MainWindow;
                if (owner?.IsVisible == true) dialog.Owner = owner;
                if (dialog.ShowDialog() == true && dialog.ResultSession != null)
                {
                    _measurementCase=dialog.ResultSession; DiagnosticInputChanged();
                    txtMeasurementStatus.Text=$"{_measurementCase.Measurements.Count} ölçüm · vaka bağlı";
                    // Analysis runs automatically only when an observation is written and all six
                    // combos have a non-empty, non-unknown selection; otherwise the note asks the
                    // user to finish the form. BtnAnalyze_Click receives this handler's sender and
                    // args unchanged.
                    if(!string.IsNullOrWhiteSpace(txtMediaObservation.Text)&&new ComboBox[]{cmbChipset,cmbSymptom,cmbMeasurement,cmbCurrent,cmbPcMode,cmbHeat}.All(c=>!IsUnknownOrEmpty(SelectedText(c))))BtnAnalyze_Click(sender,e);else txtServiceNote.Text="Ölçüm vakası bağlandı. Ana formdaki cihaz/belirti bilgilerini tamamlayıp Analiz Et'e basın.";
                }
            }
            catch (Exception ex) { txtMeasurementStatus.Text = "Ölçüm defteri açılamadı: " + ex.Message; }
        }

        /// <summary>
        /// Returns null whenever the case is not usable: none attached, different model, different
        /// recorded symptom, failed validation, or no measurements and no current data. Otherwise
        /// the engine's candidates, checks and warnings are placed in front of the existing entries
        /// and the assessment is returned.
        /// </summary>
        private MeasurementAssessment? AddRecordedMeasurements(
            List<string> areas, List<string> checks, List<string> warnings)
        {
            if (_measurementCase == null) return null;
            if (!SameModel(_measurementCase.Model, txtModel.Text))
            { warnings.Insert(0, "Bağlı ölçümler başka modeldeki vakaya ait. Bu analize katılmadı; Ölçüm Ekle ile doğru vakayı seçin."); txtMeasurementStatus.Text="Model değişti · ölçüm vakasını yeniden seçin"; return null; }
            // A case with an empty recorded symptom skips this check and matches any selected
            // symptom; both sides are normalized before comparing.
            if (!string.IsNullOrWhiteSpace(_measurementCase.Symptom) && NormalizeEvidence(_measurementCase.Symptom)!=NormalizeEvidence(SelectedText(cmbSymptom)))
            { warnings.Insert(0,"Bağlı ölçüm vakasının belirtisi farklı; bu analize katılmadı. Aynı vaka ve ölçüm anını doğrulayın."); return null; }
            try{MeasurementCodec.Validate(_measurementCase);}catch(Exception ex){warnings.Insert(0,"Bağlı ölçüm vakası geçersiz; analize katılmadı: "+ex.Message);return null;}
            // A case with zero measurements still proceeds if the current record has numbers or a
            // known pattern.
            if (_measurementCase.Measurements.Count == 0 && !_measurementCase.Current.HasNumbers
                && _measurementCase.Current.Pattern == CurrentPattern.Unknown) return null;
            var assessed=MeasurementEngine.Evaluate(_measurementCase);
            areas.InsertRange(0,assessed.Candidates);
            checks.InsertRange(0, assessed.NextChecks.Select(c=>"Ölçüm defteri: "+c.Title));
            warnings.InsertRange(0,assessed.Warnings);
            txtMeasurementStatus.Text=$"{_measurementCase.Measurements.Count} ölçüm · {assessed.EvidenceLevel}";
            return assessed;
        }

        /// <summary>
        /// Trims both values and compares ordinally ignoring case, so " Model X " and "model x"
        /// count as the same model.
        /// </summary>
        private static bool SameModel(string first,string second)=>string.Equals(first.Trim(),second.Trim(),StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The board data window is shown modally only for viewing; its result is not read back
        /// into the form.
        /// </summary>
        private void BtnOpenBoardData_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenBoardDataWindow(txtModel.Text.Trim(), null);
            var owner = IsVisible ? this : Application.Current?.MainWindow;
            if (owner?.IsVisible == true) dialog.Owner = owner;
            dialog.ShowDialog();
        }

        /// <summary>
        /// "Running" depends on exact combo item texts or an ordinal prefix of the PC mode, so
        /// renaming those items changes this decision.
        /// </summary>
        private static bool RunningWasSelected(string current,string pcMode)
            => current is "Cihaz açık — normal akım" or "Cihaz açık — normal USB akımı"
            || pcMode.StartsWith("Android açık —",StringComparison.Ordinal);

        /// <summary>
        /// Drops lines that begin with one of the form-echo labels, so only free fault text
        /// remains; carriage returns are removed first so CRLF input splits cleanly. Example:
        /// "Model: X\nsome observation" becomes "some observation".
        /// </summary>
        private static string FaultEvidenceOnly(string evidence) => string.Join("\n",
            evidence.Replace("\r","").Split('\n').Where(line => !Regex.IsMatch(line,
                "^(?:Model|Chipset|Olcum|Akim|PC modu|Isinan bolge):",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));

        /// <summary>
        /// Blanks phrases that assert something works, so a negated statement cannot trigger a
        /// fault keyword; "bootloop yok" would otherwise match the "bootloop" no-boot keyword. The
        /// pattern has no ignore-case flag, so input must already be normalized.
        /// </summary>
        private static string RemovePositiveStatePhrases(string normalized) => Regex.Replace(
            normalized,
            @"\b(?:goruntu\s+var|goruntu\s+normal|ekran\s+normal|batarya\s+normal|sarj\s+normal|sarj\s+akimi?\s+normal|normal\s+sarj\s+akimi?|sarj\s+oluyor|sarj\s*matik(?:te)?\s+(?:akim\s+)?normal(?:\s+akim)?|sarj\s+olcerinde\s+(?:akim\s+)?normal(?:\s+akim)?|bootloop\s+yok|reset\s+atmiyor|yeniden\s+baslamiyor)\b",
            " ",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns a not-running, non-conflicting state unless running was selected. Otherwise a
        /// conflict is raised by any of three signals: no-boot keywords in the symptom and cleaned
        /// evidence (or in the current text), a boot-mode keyword in the PC mode, or a zero DC
        /// current reading; running is the negation of that conflict.
        /// </summary>
        private static DeviceOperatingState ReadOperatingState(
            string symptom,string current,string pcMode,string measurement,string evidence)
        {
            if (!RunningWasSelected(current,pcMode)) return new DeviceOperatingState(false,false,"");
            // Form-echo lines are removed before positive phrases, so only the user's fault text
            // feeds the keyword checks.
            var normal=NormalizeEvidence(symptom)+" "+RemovePositiveStatePhrases(NormalizeEvidence(FaultEvidenceOnly(evidence)));
            bool noBootEvidence=HasAny(normal,new[]{
                "hic acilmiyor","no power","dead boot","bootloop","logo geliyor kapaniyor",
                "logoda kaliyor","surekli reset","reset atiyor","sarj oluyor ama acilmiyor",
                "pc goruyor ama acilmiyor"})||HasAny(NormalizeEvidence(current),new[]{
                "ama acilmiyor","ama acmiyor"});
            bool bootModeSelected=HasAny(NormalizeEvidence(pcMode),new[]{
                "9008","edl","brom","preloader","fastboot","samsung download"});
            // Zero current counts only when the measurement type does not mention USB; "0.00A"
            // with a USB measurement is not treated as a contradiction.
            bool zeroCurrentEvidence=!measurement.Contains("USB",StringComparison.OrdinalIgnoreCase)
                && current=="0.00A";
            bool conflict=noBootEvidence||bootModeSelected||zeroCurrentEvidence;
            return new DeviceOperatingState(!conflict,conflict,conflict?
                "Android açık / çalışıyor seçimiyle açılış belirtisi, boot modu veya DC ölçümü çelişiyor. Aynı cihaz ve aynı ölçüm anını doğrulayın; çalışan cihaz varsayımı uygulanmadı.":"");
        }

        /// <summary>
        /// Can only downgrade a running state: when the bound case has the same model and a
        /// matching symptom and its current pattern is one of the three listed, a conflicting,
        /// not-running state is returned. Non-running input and unmatched cases pass through
        /// unchanged.
        /// </summary>
        private DeviceOperatingState IncludeRecordedOperatingState(DeviceOperatingState state)
        {
            if (!state.Running || _measurementCase is null||!SameModel(_measurementCase.Model,txtModel.Text)) return state;
            if (!string.IsNullOrWhiteSpace(_measurementCase.Symptom)&&NormalizeEvidence(_measurementCase.Symptom)!=NormalizeEvidence(SelectedText(cmbSymptom))) return state;
            var pattern=_measurementCase.Current.Pattern;
            return pattern is CurrentPattern.NoResponse or CurrentPattern.NormalNoImage or CurrentPattern.HighBeforePower
                ? new DeviceOperatingState(false,true,"Çalışan cihaz seçimiyle bağlı ölçüm defterindeki açılış/görüntü davranışı çelişiyor. Aynı vaka ve ölçüm anını doğrulayın; eski ölçüm sessizce geçersiz sayılmadı.")
                : state;
        }

        /// <summary>
        /// Keyword groups are tried in order and the first hit wins, so a symptom mentioning both
        /// touch and display maps to Touch; null leads to the generic diagnostic.
        /// </summary>
        private static AndroidIssueArea? FunctionalIssue(string symptom)
        {
            var normal=NormalizeEvidence(symptom);
            if (HasAny(normal,new[]{"dokunmatik","touch"})) return AndroidIssueArea.Touch;
            if (HasAny(normal,new[]{"kamera","camera"})) return AndroidIssueArea.Camera;
            if (HasAny(normal,new[]{"mikrofon","ses","audio"})) return AndroidIssueArea.Audio;
            if (HasAny(normal,new[]{"goruntu","display"})) return AndroidIssueArea.Display;
            if (HasAny(normal,new[]{"sebeke","sim","imei","wi-fi","bluetooth"})) return AndroidIssueArea.Network;
            if (HasAny(normal,new[]{"sensor","parmak izi"})) return AndroidIssueArea.Sensor;
            if (HasAny(normal,new[]{"sarj","batarya"})) return AndroidIssueArea.Charging;
            return null;
        }

        /// <summary>
        /// Current-source warnings are added first; then a conflict puts its reason into warnings
        /// and separation and stops, a non-running state stops, and only a running state receives
        /// function-specific area, check and separation lines.
        /// </summary>
        private static void ApplyOperatingStateRules(
            DeviceOperatingState state,string symptom,string current,string measurement,
            List<string> areas,List<string> checks,List<string> separation,List<string> warnings,
            IReadOnlyList<string> eliminatedParts)
        {
            if (current is "Cihaz açık — normal USB akımı" or "USB normal — açılış belirsiz"
                && !measurement.Contains("USB",StringComparison.OrdinalIgnoreCase))
                warnings.Insert(0,"Akım seçimi USB şarj ölçerini, ölçüm türü farklı bir noktayı belirtiyor. Ölçüm kaynağını eşleştirin; USB ve batarya hattı akımları aynı kabul edilmez.");
            // Both warnings insert at index 0, so when both fire this one ends up above the
            // USB-source mismatch warning.
            if (current == "USB normal — açılış belirsiz")
                warnings.Insert(0,"Normal USB giriş akımı Android'in açıldığını veya dokunmatik hattının sağlam olduğunu kanıtlamaz. Cihazın çalışma durumunu ayrıca doğrulayın.");
            if (state.Conflict) { warnings.Insert(0,state.Reason); separation.Insert(0,state.Reason); return; }
            if (!state.Running) return;
            var issue=FunctionalIssue(symptom);
            var diagnostic = issue switch
            {
                AndroidIssueArea.Touch => ("Dokunmatik paneli, panel uyumu, FPC/soket ve dokunmatik besleme-reset-interrupt-data hattı","Dokunmatiği etkileyen aksesuar/nem ve yazılım davranışını ayırın; uyumlu sağlam panel ile karşılaştırın, ardından FPC/soket ve modele ait touch besleme, reset/interrupt ve I2C/SPI hatlarını doğrulayın."),
                AndroidIssueArea.Camera => ("Kamera modülü, kamera servisi, soket/FPC ve kamera besleme-haberleşme hattı","Uygulama/izin ve kamera servisini doğrulayın; uyumlu modül, soket/FPC, kamera beslemeleri ve kontrol/data hatlarıyla daraltın."),
                AndroidIssueArea.Audio => ("İlgili mikrofon/hoparlör/ahize yolu, flex/soket ve ses besleme-haberleşme hattı","Hangi ses yolunun etkilendiğini ayrı test edin; parça/flex/soket, bias beslemesi ve modele ait ses haberleşme yolunu doğrulayın."),
                AndroidIssueArea.Display => ("Görüntü paneli, ekran FPC/soketi ve ekran besleme-veri hattı","Android'in açık olduğunu ses/ADB gibi bağımsız bulguyla doğrulayın; uyumlu panel, ekran soketi, besleme ve ekran veri hatlarını inceleyin."),
                AndroidIssueArea.Network => ("Şebeke/SIM veya Wi-Fi/Bluetooth için ilgili anten, modül, besleme ve yazılım yolu","Etkilenen bağlantıyı ayırın; SIM/operatör/izin, anten ve ilgili modül besleme-haberleşme kontrollerini yapın."),
                AndroidIssueArea.Sensor => ("İlgili sensör/parmak izi modülü, flex/soket ve besleme-haberleşme hattı","Sensör testi ve yazılım/izin durumunu doğrulayın; modül/flex, ilgili besleme, reset/interrupt ve haberleşme yolunu inceleyin."),
                AndroidIssueArea.Charging => ("Çalışan cihazda şarj/batarya davranışı; USB güç kaynağı, soket ve batarya yolu","Giriş akımı ile batarya şarjını ayırın; batarya yüzdesi/sıcaklığı ve yük koşulunu kaydedip kablo/adaptör, soket ve ilgili şarj hattını doğrulayın."),
                _ => ("Çalışan cihazda seçilen işlevin kontrolü","Arızalı işlevi tekrar üretip ilgili parça, soket, besleme ve haberleşme yolunu ölçümle daraltın.")
            };
            // Only touch, display, camera, audio and sensor map to a part name; other issues get
            // "" so the tried-part override never applies to them. Names must equal the
            // eliminatedParts entries exactly.
            var partArea=issue switch
            {
                AndroidIssueArea.Touch or AndroidIssueArea.Display => "Ekran / touch panel",
                AndroidIssueArea.Camera => "Kamera modulu",
                AndroidIssueArea.Audio => "Mikrofon / hoparlor / ahize",
                AndroidIssueArea.Sensor => "Sensor parcasi",
                _ => ""
            };
            // issue is non-null here because partArea is non-empty only for mapped issue values; a
            // tried part shifts the focus to socket, supply and signal lines without treating the
            // part as cleared.
            if (partArea.Length>0 && eliminatedParts.Contains(partArea))
                diagnostic=(GetIssueTitle(issue!.Value)+": parça denenmiş; ilgili soket/FPC, besleme, reset ve haberleşme hattı","Denenmiş parçayı elenmiş saymadan uyum ve sağlamlığını doğrulayın; ilgili soket/FPC, besleme, reset/interrupt ve data hattını modele göre ölçün.");
            areas.Insert(0,"Android açık / cihaz çalışıyor: "+diagnostic.Item1+".");
            checks.Insert(0,diagnostic.Item2);
            separation.Insert(0,"Cihazın çalıştığı beyan edildi. Ek açılış/depolama hatası kanıtı olmadan genel no-boot veya UFS/CPU arızası öne alınmaz; normal toplam akım ilgili işlevin sağlamlığını kanıtlamaz.");
        }

        /// <summary>
        /// Matches the normalized, trimmed model against name variants of one specific model; the
        /// anchors make any extra word fail the match.
        /// </summary>
        private static bool IsVerifiedA24(string model)=>Regex.IsMatch(
            NormalizeEvidence(model).Trim(),
            @"^(?:(?:samsung\s+)?(?:galaxy\s+)?a24(?:\s+(?:4g|lte))?|(?:(?:samsung\s+)?(?:galaxy\s+)?)?(?:sm[ -]?)?a245f(?:/(?:ds|dsn))?)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Returns null (no error) when the model is not that one or the chipset is the one value
        /// it accepts; otherwise the message signals that analysis must not run.
        /// </summary>
        private static string? ValidateModelPlatform(string model,string chipset)
            => !IsVerifiedA24(model) || chipset=="MTK" ? null
                : "Model / işlemci uyuşmazlığı: Galaxy A24 / SM-A245F, MediaTek Helio G99 kullanır. İşlemciyi MTK seçin; analiz yapılmadı.";

        /// <summary>
        /// Every input control ends in DiagnosticInputChanged; model edits and symptom changes also
        /// reset part verification to index 0 so that choice does not carry over. The handlers add
        /// up, so this must be called once.
        /// </summary>
        private void AttachDiagnosticValidation()
        {
            foreach (var field in new[] { txtModel, txtMediaObservation, txtMediaPath })
                field.TextChanged += (_, _) => { if (field == txtModel) cmbPartVerification.SelectedIndex = 0; DiagnosticInputChanged(); };
            foreach (var field in new[] { cmbChipset, cmbSymptom, cmbMeasurement, cmbCurrent,
                                          cmbPcMode, cmbHeat, cmbMediaPurpose, cmbPartVerification })
                field.SelectionChanged += (_, _) => { if (field == cmbSymptom) cmbPartVerification.SelectedIndex = 0; DiagnosticInputChanged(); };
        }

        /// <summary>
        /// The revision is bumped and cached media text dropped before results are cleared, so the
        /// next analysis rebuilds everything from current inputs.
        /// </summary>
        private void DiagnosticInputChanged()
        {
            _diagnosticInputRevision++;
            _lastMediaEvidenceText = string.Empty;
            ClearDiagnosticResults("Bilgiler değişti; güncel sonuç için Analiz Et'e basın.");
        }

        /// <summary>
        /// Clears the feedback snapshot, disables sending and empties all six result lists, then
        /// shows the message in both the summary and the service note.
        /// </summary>
        private void ClearDiagnosticResults(string message)
        {
            _lastFeedbackSnapshot = null;
            btnSendFeedback.IsEnabled = false;
            foreach (var output in new[] { lstPossibleAreas, lstChecks, lstSeparation, lstWarnings,
                lstBoardviewKeywords, lstAiInterpretation }) output.Items.Clear();
            txtSummary.Text = message;
            txtServiceNote.Text = "Güncel analiz sonucu yok. " + message;
        }
    }
}
