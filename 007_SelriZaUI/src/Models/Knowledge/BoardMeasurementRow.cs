using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelriZa.UI.Models.Knowledge;

/// <summary>A reference reading in the measurement grid, with the technician's value and its comparison.</summary>
public class BoardMeasurementRow : INotifyPropertyChanged
{
    private string _measuredText = string.Empty;
    private BoardComparisonResult? _result;

    public BoardMeasurementRow(OpenBoardDataReading reference)
    {
        Reference = reference;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public OpenBoardDataReading Reference { get; }
    public string NetName => Reference.NetName;
    public string Condition => Reference.Condition;
    public string Note => Reference.Note;
    public string ReferenceValue => Reference.ValueText;
    public string KindLabel => Reference.Kind switch { BoardMeasurementKind.Diode => "Diyot", BoardMeasurementKind.Voltage => "Voltaj", _ => "Direnç" };

    public string MeasuredText
    {
        get => _measuredText;
        set
        {
            if (_measuredText == value)
                return;
            _measuredText = value;
            Notify();
        }
    }

    public string Status => _result?.Status ?? string.Empty;
    public string Difference => _result?.Difference ?? string.Empty;
    public string Explanation => _result?.Explanation ?? string.Empty;
    public bool OutsideTolerance => _result?.OutsideTolerance == true;

    public void SetResult(BoardComparisonResult result)
    {
        _result = result;
        NotifyResult();
    }

    public void ClearResult()
    {
        _result = null;
        NotifyResult();
    }

    private void NotifyResult()
    {
        Notify(nameof(Status));
        Notify(nameof(Difference));
        Notify(nameof(Explanation));
        Notify(nameof(OutsideTolerance));
    }

    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
