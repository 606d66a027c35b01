// Test noktası ölçümü ve gözlem destekli şüpheli parça motoru.
// Ölçüm alanları cihaz ölçeklendirmesi/model spesifik eşik olmadan iade edilir.

namespace SelriZa.Diagnostics;

/// <summary>
/// Describes the current drawn from a supply. Evaluate uses it both to choose pattern-based
/// hypotheses and to count valid readings.
/// </summary>
public sealed record CurrentObservation
{
    public SupplyPoint Supply { get; init; }

    /// <summary>Besleme gerilimi (V).</summary>
    public decimal? Voltage { get; init; }

    /// <summary>Ayarlanan akım sınırı (A).</summary>
    public decimal? LimitAmps { get; init; }

    /// <summary>Kaynak/üst sınır akım korumasına girdiyse doğrudan teşhis edilemez.</summary>
    public bool CurrentLimited { get; init; }

    /// <summary>
    /// Initial, peak and stable figures are printed with an "A" suffix in Evaluate, and any of them
    /// may be null.
    /// </summary>
    public decimal? InitialAmps { get; init; }

    public decimal? PeakAmps { get; init; }

    public decimal? StableAmps { get; init; }

    public CurrentPattern Pattern { get; init; }

    /// <summary>
    /// Only the three current figures count here; a voltage or limit alone does not. When this is
    /// true, Evaluate adds exactly one to its valid-reading count.
    /// </summary>
    public bool HasNumbers => InitialAmps is not null || PeakAmps is not null || StableAmps is not null;
}

public static class MeasurementEngine
{
    /// <summary>
    /// Validates the case first, then fills four lists from the current observation and each
    /// measurement. It returns them with duplicates removed and a confidence text based on how many
    /// readings hold numbers.
    /// </summary>
    public static MeasurementAssessment Evaluate(MeasurementCase data)
    {
        MeasurementCodec.Validate(data);

        var hypotheses = new List<string>();
        var observations = new List<string>();
        var checks = new List<MeasurementCheck>();
        var warnings = new List<string>();

        var current = data.Current;
        // Example: three measurements where one is open and one has a null value, plus a current
        // record with only a peak, gives 1 + 1 = 2.
        var valid = data.Measurements.Count(m => !m.IsOpen && m.Value is not null) + (current.HasNumbers ? 1 : 0);

        // Unknown means no pattern was chosen, so no observation is recorded.
        if (current.Pattern != CurrentPattern.Unknown)
        {
            observations.Add($"Teknisyenin seçtiği davranış: {Labels.Pattern(current.Pattern)}. Tek başına parça teşhisi sağlamaz.");
        }

        if (current.HasNumbers)
        {
            observations.Add(
                $"Akım kaydı: {Labels.Supply(current.Supply)}; ilk={current.InitialAmps:G} A, tepe={current.PeakAmps:G} A, sabit={current.StableAmps:G} A. " +
                $"Besleme={current.Voltage:G} V, sınır={current.LimitAmps:G} A.");
        }

        // This depends only on the supply point, so it is added even when the current is limited.
        if (current.Supply == SupplyPoint.Usb)
        {
            warnings.Add("USB giriş akımı, batarya konnektörü akımıyla aynı eşiklerden yorumlanmaz; şarj ve güç yolu tüketimi etkiler.");
        }

        // A current-limited supply takes precedence, and the pattern switch below is skipped
        // entirely.
        if (current.CurrentLimited)
        {
            hypotheses.Add("Öncelik: ölçüm düzeneği / güç kaynağının akım sınırı. Bu koşulda reset ve dalga biçimi yanıltıcı olabilir.");
            warnings.Add("Kaynak CC/akım sınırında. Besleme düşümü ve bağlantılar doğrulanmadan akım şekliyle storage/CPU kararı verilmez.");
            Add("supply-setup", "Modelin besleme koşullarını, kablo/temas kaybını ve CC durumunu doğrula.", "VBAT / güç girişi");
        }
        else
        {
            // Patterns without a case here, such as Unknown, add no hypothesis or check.
            switch (current.Pattern)
            {
                case CurrentPattern.NoResponse:
                case CurrentPattern.LowStable:
                    hypotheses.Add("Güç girişi / açılış tetikleme zinciri; PMIC, reset ve saat kontrolleriyle daraltılmalı.");
                    Add("vbat", "Batarya/güç girişini cihazın şeması ve ölçüm koşuluyla doğrula.", "VBAT");
                    Add("power-key", "Power tuşu tepkisini modelin ilgili hattında doğrula.", "PWRKEY");
                    Add(
                        "reset-clock",
                        "Model şemasından reset ve saat koşullarını doğrula; evrensel pin/voltaj atanmaz.",
                        "RESET / CLK");
                    break;

                case CurrentPattern.RiseAndDrop:
                case CurrentPattern.Repeating:
                case CurrentPattern.LogoStall:
                    hypotheses.Add("Açılış zinciri: besleme kararlılığı, reset, firmware ve depolama birlikte değerlendirilmeli.");
                    Add("boot-supply", "Açılış sırasında beslemenin kararlı olup olmadığını kaydet.", "VBAT / VSYS");
                    Add("boot-mode", "PC/boot modu ve hata kaydını gözlem notuna ekle; veri silen işlem önerilmez.", "PC modu / boot log");
                    Add("storage-rails", "Tam modele ait şemayla depolama besleme/clock/reset koşullarını doğrula.", "UFS / eMMC");
                    break;

                case CurrentPattern.HighBeforePower:
                    hypotheses.Add("Tuş öncesi tüketim: güç yolu / hat yükü / kaçak olasılığı.");
                    Add("rail-resistance", "Enerjiyi ayırarak ilgili hattı ve paralel yükleri ölç; düşük direnç tek başına kısa devre değildir.", "VBAT-GND", MeasurementKind.Resistance);
                    Add("thermal", "Tüketim anındaki ısınma bölgesini kaydet; ısınan eleman tek başına arızalı kabul edilmez.", "Termal gözlem");
                    break;

                case CurrentPattern.NormalNoImage:
                    hypotheses.Add("Açılış ve görüntü zincirini ayır: ekran/FPC, ekran beslemesi ve boot durumu.");
                    Add("display-rails", "Ekran türü ve tam modelle ekran beslemelerini doğrula.", "DISPLAY / FPC");
                    break;
            }
        }

        foreach (var measurement in data.Measurements)
        {
            observations.Add(
                $"{measurement.TestPoint}: {measurement.KindLabel} {measurement.ValueText}; {measurement.StateLabel}" +
                (measurement.Kind == MeasurementKind.Diode ? "; ters yön " + measurement.ReverseText : "") +
                ".");

            // The deviation is relative to the expected value. For example, a value of 3.0 against
            // 3.3 gives a delta of 0.3 and about 9.09 percent, which exceeds a 5 percent
            // tolerance.
            if (measurement.ExpectedValue is not null)
            {
                if (measurement.Value is not null)
                {
                    var delta = Math.Abs(measurement.Value.Value - measurement.ExpectedValue.Value);
                    var percent = delta / measurement.ExpectedValue.Value * 100m;
                    observations.Add(
                        $"{measurement.TestPoint}: elle girilmiş {measurement.ExpectedValue:G} {measurement.Unit} ±%{measurement.TolerancePercent:G} " +
                        $"referansına göre fark %{percent:0.##}. Üretici onayı anlamına gelmez.");

                    // With a null TolerancePercent, the lifted comparison is false, so no
                    // hypothesis or check is added.
                    if (percent > measurement.TolerancePercent)
                    {
                        hypotheses.Add(measurement.TestPoint + ": teknisyenin beyan ettiği referansın dışında; ölçüm koşulu ve model referansı doğrulanmalı.");
                        // The check id includes the measurement Guid, so each measurement gets its
                        // own verification check and can be marked completed on its own.
                        Add("verify-" + measurement.Id.ToString("N"), "Beklenen değerin kaynağını ve ölçüm koşulunu doğrula.", measurement.TestPoint, measurement.Kind);
                    }
                }
            }

            if (measurement.Kind == MeasurementKind.Resistance)
            {
                // A null BaseValue becomes decimal.MaxValue so it never reaches the low-resistance
                // branch. The 1 threshold applies to the scaled value, not to the raw entry.
                var resistance = measurement.BaseValue ?? decimal.MaxValue;
                if (resistance >= 0 && resistance < 1m)
                {
                    // Resistors and inductors get the softer wording, because a low DC resistance
                    // can be normal for them.
                    if (measurement.Component is ComponentKind.Resistor or ComponentKind.Inductor)
                    {
                        warnings.Add($"{measurement.TestPoint}: bobin/jumper/şöntte düşük DC direnç normal olabilir. Nominal değer ve devre görevi olmadan arıza kararı verilmez.");
                    }
                    else
                    {
                        warnings.Add($"{measurement.TestPoint}: düşük hat direnci kaydedildi. Paralel yükler ve işlemci beslemeleri dahil model referansıyla doğrulayın; tek bileşen suçlanmaz.");
                    }
                }
            }

            if (measurement.IsOpen)
            {
                warnings.Add($"{measurement.TestPoint}: OL kaydı var. Ölçüm yöntemi, eleman türü ve test gerilimi bilinmeden kopuk/arızalı kararı verilmez.");
            }

            if (measurement.Kind == MeasurementKind.Diode)
            {
                // Both directions must be non-negative and below 0.05 after scaling. The forward
                // value uses BaseValue, and the reverse value is scaled here with the same unit
                // factor.
                if (measurement.BaseValue is { } forwardDrop && forwardDrop >= 0 && forwardDrop < 0.05m &&
                    measurement.ReverseValue is { } reverseDrop)
                {
                    var reverse = reverseDrop * MeasurementCodec.Scale(measurement.Unit);
                    if (reverse >= 0 && reverse < 0.05m)
                    {
                        // The wording depends on whether the part was removed from the board when
                        // measured.
                        hypotheses.Add(measurement.State == BoardState.Removed
                            ? measurement.TestPoint + ": iki yönde düşük düşüm; eleman türü doğrulanarak kısa devre olasılığı incelenmeli."
                            : measurement.TestPoint + ": iki yönde düşük düşüm; hat veya paralel yol etkisi ayrılmalı.");
                        Add("diode-isolation-" + measurement.Id.ToString("N"), "Şema, eleman tipi ve paralel yollarla ölçümü doğrula.", measurement.TestPoint, MeasurementKind.Diode);
                    }
                }

                // This needs both directions open on a protection component. A diode reading that
                // is open in only one direction adds just the general OL warning above.
                if (measurement.IsOpen && measurement.ReverseIsOpen && measurement.Component == ComponentKind.Protection)
                {
                    warnings.Add(measurement.TestPoint + ": çift yönlü TVS test geriliminde iki yönde OL gösterebilir; bu kayıt tek başına açık devre kanıtı değildir.");
                }
            }

            // The same text is added for every on-board measurement; the Distinct call at the end
            // keeps only one copy.
            if (measurement.State != BoardState.Removed &&
                measurement.Kind is MeasurementKind.Resistance or MeasurementKind.Diode or MeasurementKind.Capacitance)
            {
                warnings.Add("Kart üzerindeki ölçümler paralel devre yollarından etkilenebilir; bileşen kararı için uygun doğrulama gerekir.");
            }
        }

        // This ensures at least one hypothesis is always returned.
        if (hypotheses.Count == 0)
        {
            hypotheses.Add("Ölçümler kaydedildi; bu bilgiler tek başına belirli bir parça arızası göstermiyor.");
        }

        // This warning is added to every result.
        warnings.Add("Bu sürümde üretici tarafından doğrulanmış model/PMIC pin ve rail veritabanı bulunmuyor. Beklenen voltaj ve pin konumu tahmin edilmez.");
        // A zero count is checked before the current limit. For example, a count of 2 without a
        // limit gives limited support, and a count of 3 or more gives multi-measurement support.
        var confidence = valid == 0 ? "Ölçüm bekleniyor" : current.CurrentLimited ? "Koşullu — besleme doğrulanmalı" : valid < 3 ? "Sınırlı ölçüm desteği" : "Birden fazla ölçümle destekli";

        // Hypotheses and warnings are deduplicated by text, and checks by Id keeping the first one
        // added. Observations keep every entry in order.
        return new MeasurementAssessment(confidence, valid, hypotheses.Distinct().ToList(), observations, checks.DistinctBy(c => c.Id).ToList(), warnings.Distinct().ToList());

        // Skips any check whose id the technician has already marked completed, using an exact
        // ordinal match. The kind defaults to Voltage when not given.
        void Add(string id, string title, string point, MeasurementKind kind = MeasurementKind.Voltage)
        {
            if (!data.CompletedChecks.Contains(id, StringComparer.Ordinal))
            {
                checks.Add(new MeasurementCheck(id, title, point, kind));
            }
        }
    }
}
