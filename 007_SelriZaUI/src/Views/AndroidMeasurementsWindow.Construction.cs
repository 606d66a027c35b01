using System;
using System.IO;
using System.Linq;
using System.Windows;
using SelriZa.Diagnostics;

namespace SelriZa.UI.Views;

public partial class AndroidMeasurementsWindow
{
    /// <summary>
    /// Opens the measurement notebook on a case. Without a store, cases are kept in
    /// %LocalAppData%\SelriZa\Measurements\measurements.db.
    /// </summary>
    public AndroidMeasurementsWindow(MeasurementCase session, MeasurementStore? store)
    {
        InitializeComponent();
        _store = store ?? new MeasurementStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "Measurements", "measurements.db"));
        _initial = session;
        _working = Copy(session);

        cmbComponent.ItemsSource = Enum.GetValues<ComponentKind>().Select(v => new Choice<ComponentKind>(v, Labels.Component(v))).ToList();
        cmbCodeKind.ItemsSource = new[] { ComponentKind.Resistor, ComponentKind.Capacitor, ComponentKind.Inductor }.Select(v => new Choice<ComponentKind>(v, Labels.Component(v))).ToList();
        cmbKind.ItemsSource = Enum.GetValues<MeasurementKind>().Select(v => new Choice<MeasurementKind>(v, Labels.Measurement(v))).ToList();
        cmbState.ItemsSource = Enum.GetValues<BoardState>().Select(v => new Choice<BoardState>(v, Labels.State(v))).ToList();
        cmbSupply.ItemsSource = Enum.GetValues<SupplyPoint>().Select(v => new Choice<SupplyPoint>(v, Labels.Supply(v))).ToList();
        listPatterns.ItemsSource = Enum.GetValues<CurrentPattern>().Select(v => new PatternChoice(v, Labels.Pattern(v), PatternPoints(v))).ToList();
        foreach (var band in new[] { color1, color2, color3, color4 })
            band.ItemsSource = ElectronicsReference.Colors.Select((name, index) => new Choice<int>(index, name)).ToList();
        listGuides.ItemsSource = ElectronicsReference.Guides;
        cmbComponent.SelectedIndex = cmbKind.SelectedIndex = cmbState.SelectedIndex = cmbCodeKind.SelectedIndex = 0;
        cmbCurrentUnit.SelectionChanged += CurrentUnit_Changed;

        LoadWorking(session);
        RefreshHistory();
    }
}
