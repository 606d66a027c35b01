/*
 * A WPF window for editing one measurement case for a device. It keeps an editable copy in
 * `_working`. Button handlers read the form into new records, validate them and only then replace
 * `_working`, so a failed step leaves the case as it was. Every change sets `_dirty`. That flag
 * stops switching cases or closing through the button until Save writes the case through `_store`.
 * `_loading` is set while fields are filled from code, so those fills neither mark the case dirty
 * nor trigger current-unit conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelriZa.Diagnostics;
using Microsoft.Win32;

namespace SelriZa.UI.Views;

public partial class AndroidMeasurementsWindow : Window
{
    private readonly MeasurementStore _store;
    /// <summary>
    /// Supplies the model used to read the case history and the model, chipset and symptom given to
    /// new cases.
    /// </summary>
    private readonly MeasurementCase _initial;
    /// <summary>
    /// Replaced as a whole through `with`, never changed in place, so an exception before the
    /// assignment keeps the previous case.
    /// </summary>
    private MeasurementCase _working;
    private bool _loading;
    private bool _dirty;
    /// <summary>
    /// Factor that turns the three current boxes into amps: 1 for index 0 and 0.001 for index 1 of
    /// `cmbCurrentUnit`.
    /// </summary>
    private decimal _currentScale;
    public MeasurementCase? ResultSession { get; private set; }
    /// <summary>
    /// A `with` copy is shallow, so both lists are copied with `ToList` to stop the copy sharing
    /// them with the source record.
    /// </summary>
    private static MeasurementCase Copy(MeasurementCase data) => data with { Measurements = data.Measurements.ToList(), CompletedChecks = data.CompletedChecks.ToList() };
    /// <summary>
    /// Throws when nothing is selected or the item is not a `Choice&lt;T&gt;`; `Guard` then shows
    /// the message.
    /// </summary>
    private static T Selected<T>(ComboBox box) where T : struct => (box.SelectedItem as Choice<T>)?.Value ?? throw new InvalidDataException("Seçim eksik.");
    /// <summary>
    /// `First` throws if no item holds the value, so every enum value passed here needs a matching
    /// entry.
    /// </summary>
    private static void Select<T>(ComboBox box, T value) where T : struct => box.SelectedItem = box.Items.Cast<Choice<T>>().First(c => EqualityComparer<T>.Default.Equals(c.Value, value));
    private static string Number(decimal? value) => value?.ToString("G", CultureInfo.InvariantCulture) ?? "";

    private void MarkDirty()
    {
        if (_loading) return;
        _dirty = true;
        txtStatus.Text = "Kaydedilmemiş değişiklikler var.";
    }

    /// <summary>
    /// Shows any exception except `OutOfMemoryException` in the status line in salmon instead of
    /// letting it escape the event handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            txtStatus.Text = ex.Message;
            txtStatus.Foreground = Brushes.Salmon;
        }
    }

    private void Info(string text)
    {
        txtStatus.Text = text;
        txtStatus.Foreground = Brushes.LightSteelBlue;
    }

    /// <summary>
    /// `_loading` is restored to its previous value instead of being set to false, so this can run
    /// inside another loading block.
    /// </summary>
    private void LoadWorking(MeasurementCase data)
    {
        bool previous = _loading;
        _loading = true;
        _working = Copy(data);
        txtContext.Text = $"{data.Model} · {data.Chipset} · {data.Symptom}";
        txtBoard.Text = data.BoardRevision;
        txtCaseNote.Text = data.Note;
        Select(cmbSupply, data.Current.Supply);
        // The index change runs `CurrentUnit_Changed` in loading mode, but no event fires if the
        // index is already 0, so the scale is also set here.
        cmbCurrentUnit.SelectedIndex = 0; _currentScale = 1m;
        txtSupplyVoltage.Text = Number(data.Current.Voltage);
        txtLimit.Text = Number(data.Current.LimitAmps);
        txtInitial.Text = Number(data.Current.InitialAmps);
        txtPeak.Text = Number(data.Current.PeakAmps);
        txtStable.Text = Number(data.Current.StableAmps);
        chkLimited.IsChecked = data.Current.CurrentLimited;
        listPatterns.SelectedItem = listPatterns.Items.Cast<PatternChoice>().First(p => p.Value == data.Current.Pattern);
        // Clears `_dirty` after the fields are filled; `MarkDirty` is skipped while `_loading` is
        // true anyway.
        _dirty = false;
        _loading = previous;
        RefreshAssessment();
        Info(data.Revision > 0 ? $"Kaydedilmiş vaka · revizyon {data.Revision}" : "Yeni vaka. Ölçümleri ekleyip kaydedebilirsiniz.");
    }

    private void RefreshHistory()
    {
        var cases = _store.Read(_initial.Model);
        cmbCases.ItemsSource = cases;
        // Reselects the open case by Id, or falls back to the first stored case; the selection is
        // null when the list is empty.
        cmbCases.SelectedItem = cases.FirstOrDefault(c => c.Id == _working.Id) ?? cases.FirstOrDefault();
    }

    /// <summary>
    /// Entered currents are multiplied by `_currentScale`, so 250 with scale 0.001 is stored as
    /// 0.25 A; an empty value stays null through the lifted multiplication.
    /// </summary>
    private CurrentObservation ReadProfile() => new()
    {
        Supply = Selected<SupplyPoint>(cmbSupply),
        Voltage = MeasurementCodec.Number(txtSupplyVoltage.Text),
        LimitAmps = MeasurementCodec.Number(txtLimit.Text),
        CurrentLimited = chkLimited.IsChecked == true,
        InitialAmps = MeasurementCodec.Number(txtInitial.Text) * _currentScale,
        PeakAmps = MeasurementCodec.Number(txtPeak.Text) * _currentScale,
        StableAmps = MeasurementCodec.Number(txtStable.Text) * _currentScale,
        Pattern = (listPatterns.SelectedItem as PatternChoice)?.Value ?? CurrentPattern.Unknown
    };

    /// <summary>
    /// Takes only the profile, board and note fields from the form; measurements and completed
    /// checks come from `_working` as they are.
    /// </summary>
    private MeasurementCase ReadDraft() => _working with
    {
        Current = ReadProfile(),
        BoardRevision = txtBoard.Text.Trim(),
        Note = txtCaseNote.Text.Trim()
    };

    /// <summary>
    /// Evaluates `_working`, not the form, so profile edits show here only after `Profile_Click` or
    /// a save. A new list is given to the grid so it shows the change.
    /// </summary>
    private void RefreshAssessment()
    {
        var assessment = MeasurementEngine.Evaluate(_working);
        gridMeasurements.ItemsSource = _working.Measurements.ToList();
        txtCount.Text = $"{_working.Measurements.Count} ölçüm";
        txtEvidenceLevel.Text = $"{assessment.EvidenceLevel} · {assessment.NumericEvidenceCount} sayısal ölçüm grubu";
        listCandidates.ItemsSource = assessment.Candidates;
        listSupport.ItemsSource = assessment.Support;
        listWarnings.ItemsSource = assessment.Warnings;
        listChecks.ItemsSource = assessment.NextChecks;
        txtCompleted.Text = $"{_working.CompletedChecks.Count} kontrol yapıldı olarak işaretlendi.";
    }

    private void Kind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when `cmbUnit` or `txtReverse` is still null, since the handler can run
        // before those controls exist.
        if (cmbUnit is null || cmbKind.SelectedItem is not Choice<MeasurementKind> kind) return;
        cmbUnit.ItemsSource = MeasurementCodec.Units(kind.Value);
        cmbUnit.SelectedIndex = 0;
        if (txtReverse is null) return;
        bool diode = kind.Value == MeasurementKind.Diode;
        txtReverse.IsEnabled = chkReverseOpen.IsEnabled = diode;
        txtReverse.Clear(); chkReverseOpen.IsChecked = false; chkOpen.IsChecked = false;
        // A diode reading switches the component to Diode unless a rail is selected.
        if (diode && cmbComponent.SelectedItem is Choice<ComponentKind> c && c.Value != ComponentKind.Rail) Select(cmbComponent, ComponentKind.Diode);
    }

    private void Add_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var measurement = new ComponentMeasurement
        {
            Component = Selected<ComponentKind>(cmbComponent),
            Kind = Selected<MeasurementKind>(cmbKind),
            State = Selected<BoardState>(cmbState),
            TestPoint = txtPoint.Text.Trim(),
            Unit = cmbUnit.SelectedItem as string ?? "",
            IsOpen = chkOpen.IsChecked == true,
            Value = MeasurementCodec.Number(txtValue.Text),
            ReverseIsOpen = chkReverseOpen.IsChecked == true,
            ReverseValue = MeasurementCodec.Number(txtReverse.Text),
            ExpectedValue = MeasurementCodec.Number(txtExpected.Text),
            TolerancePercent = MeasurementCodec.Number(txtTolerance.Text),
            Note = txtMeasurementNote.Text.Trim()
        };
        // The measurement is validated alone and then as part of the whole case; `_working`
        // changes only if both checks pass, and the form keeps its input on failure.
        MeasurementCodec.Validate(measurement);
        var updated = _working with { Measurements = _working.Measurements.Append(measurement).ToList() };
        MeasurementCodec.Validate(updated);
        _working = updated;
        MarkDirty(); RefreshAssessment();
        // Only the value, expected, tolerance and note fields are cleared; component, kind, state,
        // test point and unit stay for the next reading.
        txtValue.Clear(); txtReverse.Clear(); txtExpected.Clear(); txtTolerance.Clear(); txtMeasurementNote.Clear();
        chkOpen.IsChecked = chkReverseOpen.IsChecked = false;
        Info("Ölçüm eklendi; değerlendirme güncellendi. Değişiklikleri kaydedin.");
    });

    private void Remove_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (gridMeasurements.SelectedItem is not ComponentMeasurement selected) return;
        // Removes every measurement whose Id matches the selected row.
        _working = _working with { Measurements = _working.Measurements.Where(m => m.Id != selected.Id).ToList() };
        MarkDirty(); RefreshAssessment();
    });

    private void Profile_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var updated = ReadDraft();
        MeasurementCodec.Validate(updated);
        _working = updated;
        MarkDirty(); RefreshAssessment();
        tabs.SelectedIndex = 2;
    });

    private void CurrentUnit_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Conversion keeps the physical value: with scale 1 moving to 0.001, 0.25 becomes 0.25 × 1
        // / 0.001 = 250; going back, 250 × 0.001 / 1 = 0.25.
        decimal nextScale = cmbCurrentUnit.SelectedIndex == 1 ? 0.001m : 1m;
        // During loading only the scale is taken; the box text is left as set by the code that is
        // filling the form.
        if (_loading) { _currentScale = nextScale; return; }
        Guard(() =>
        {
            var boxes = new[] { txtInitial, txtPeak, txtStable };
            decimal?[] values;
            try
            {
                values = boxes.Select(b => MeasurementCodec.Number(b.Text)).ToArray();
            }
            catch
            {
                // If a box cannot be parsed, the previous unit is selected again under `_loading`.
                // The nested event then sets the old scale again, and the rethrow shows the error.
                _loading = true;
                try { cmbCurrentUnit.SelectedIndex = _currentScale == 0.001m ? 1 : 0; }
                finally { _loading = false; }
                throw;
            }
            // `_loading` is set around the text writes so that change handlers on those boxes do
            // not treat them as user edits.
            _loading = true;
            try
            {
                for (int i = 0; i < boxes.Length; i++)
                    boxes[i].Text = Number(values[i] * _currentScale / nextScale);
            }
            finally { _loading = false; }
            _currentScale = nextScale;
            MarkDirty();
        });
    }

    private void UseCheck_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (listChecks.SelectedItem is not MeasurementCheck check) return;
        Select(cmbKind, check.Kind);
        // Resistance checks also preselect the resistor component; other kinds keep the current
        // component.
        if (check.Kind == MeasurementKind.Resistance) Select(cmbComponent, ComponentKind.Resistor);
        txtPoint.Text = check.TestPoint;
        txtMeasurementNote.Text = check.Title;
        tabs.SelectedIndex = 0;
        txtValue.Focus();
    });

    private void CompleteCheck_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (listChecks.SelectedItem is not MeasurementCheck check) return;
        // `Distinct` keeps each check Id once, so marking the same check twice leaves the count
        // unchanged.
        _working = _working with { CompletedChecks = _working.CompletedChecks.Append(check.Id).Distinct().ToList() };
        MarkDirty(); RefreshAssessment();
    });

    private void ReopenChecks_Click(object sender, RoutedEventArgs e)
    {
        // Clears every completed mark, so all checks are open again.
        _working = _working with { CompletedChecks = [] };
        MarkDirty(); RefreshAssessment();
    }

    private void Guide_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (txtGuideText is null || listGuides.SelectedItem is not ElectronicsGuide guide) return;
        txtGuideTitle.Text = guide.Title; txtGuideText.Text = guide.Text;
    }

    private void Decode_Click(object sender, RoutedEventArgs e) => Guard(() =>
        txtCodeResult.Text = ElectronicsReference.DecodeText(Selected<ComponentKind>(cmbCodeKind), txtCode.Text));

    private void Colors_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var (ohms, tolerance) = ElectronicsReference.ColorResistance(color1.SelectedIndex, color2.SelectedIndex, color3.SelectedIndex, color4.SelectedIndex);
        // The same value is shown in ohms and in kilo-ohms, for example 4700 Ω is shown as 4.7 kΩ.
        txtColorsResult.Text = $"{ohms:G} Ω · {ohms / 1000:G} kΩ · ±%{tolerance:G}";
    });

    private void Ohm_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var (v, i, r, p) = ElectronicsReference.OhmsLaw(MeasurementCodec.Number(txtOhmV.Text), MeasurementCodec.Number(txtOhmI.Text), MeasurementCodec.Number(txtOhmR.Text));
        txtOhmResult.Text = $"V={v:0.######} V · I={i:0.######} A · R={r:0.######} Ω · P={p:0.######} W";
    });

    /// <summary>
    /// Does not ask the user; a dirty case blocks the switch, and the only way on is to save first.
    /// </summary>
    private bool CanChangeCase()
    {
        if (!_dirty)
            return true;
        Info("Vaka değiştirmeden önce mevcut değişiklikleri Kaydet ile saklayın.");
        return false;
    }

    private void NewCase_Click(object sender, RoutedEventArgs e)
    {
        // The new case takes model, chipset and symptom from `_initial` and exists only in memory
        // until it is saved.
        if (CanChangeCase()) LoadWorking(new MeasurementCase { Model = _initial.Model, Chipset = _initial.Chipset, Symptom = _initial.Symptom });
    }

    private void LoadCase_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (!CanChangeCase()) return;
        if (cmbCases.SelectedItem is MeasurementCase selected) LoadWorking(selected);
    });

    /// <summary>
    /// `_working` takes the record returned by the store instead of the draft. `_dirty` is cleared
    /// only after validation and saving succeed, so on failure the case stays dirty.
    /// </summary>
    private void SaveWorking()
    {
        var selected = ReadDraft();
        MeasurementCodec.Validate(selected);
        _working = _store.Save(selected);
        _dirty = false;
        RefreshAssessment(); RefreshHistory();
        Info("Vaka yerel ölçüm veritabanına kaydedildi.");
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Guard(SaveWorking);

    private void Apply_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        // Saves first, so a failed save leaves `DialogResult` unset and the window open.
        // `ResultSession` is a copy, so the caller gets lists not shared with `_working`.
        SaveWorking(); ResultSession = Copy(_working); DialogResult = true;
    });

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only this button checks `_dirty`; closing the window from its title bar goes through no
        // check here.
        if (_dirty)
        {
            Info("Kaydedilmemiş değişiklikler var. Önce Kaydet ile saklayın; vazgeçmek için pencerenin X düğmesini kullanabilirsiniz.");
            return;
        }
        Close();
    }

    private void Export_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        // Exports the current form state, saved or not, and leaves `_dirty` unchanged. The file
        // name uses the first 8 hex digits of the Id in "N" format.
        var selected = ReadDraft(); MeasurementCodec.Validate(selected);
        var dialog = new SaveFileDialog { Filter = "Ölçüm vakası (*.json)|*.json", FileName = "android-olcum-" + selected.Id.ToString("N")[..8] + ".json" };
        if (dialog.ShowDialog(this) == true)
        {
            MeasurementStore.Export(dialog.FileName, selected);
            Info("Vaka JSON olarak dışa aktarıldı.");
        }
    });

    /// <summary>
    /// Each entry is a list of "x,y" integer pairs separated by spaces. Larger y lies lower in WPF
    /// coordinates, and any pattern without an entry gets a flat line.
    /// </summary>
    private static PointCollection PatternPoints(CurrentPattern pattern)
    {
        string points = pattern switch
        {
            CurrentPattern.LowStable => "0,42 18,42 22,30 110,30",
            CurrentPattern.RiseAndDrop => "0,42 18,42 30,25 50,8 68,28 80,42 110,42",
            CurrentPattern.Repeating => "0,42 15,42 25,10 32,42 47,42 57,10 64,42 79,42 89,10 96,42 110,42",
            CurrentPattern.LogoStall => "0,42 20,42 24,28 45,28 50,12 110,12",
            CurrentPattern.HighBeforePower => "0,10 110,10",
            CurrentPattern.NormalNoImage => "0,42 15,42 20,28 38,26 50,12 65,20 80,9 90,25 110,25",
            _ => "0,42 110,42"
        };
        return new PointCollection(points.Split(' ')
            .Select(p => p.Split(','))
            .Select(p => new Point(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture))));
    }

    private sealed record Choice<T>(T Value, string Label)
    {
        /// <summary>
        /// A `ComboBox` shows items through `ToString`, so overriding it shows the label instead of
        /// the record text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Holds the pattern value with its title and the points built for its sketch.
    /// </summary>
    private sealed record PatternChoice(CurrentPattern Value, string Title, PointCollection Points);
}
