using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelriZa.UI.ViewModels;

/// <summary>One app of a virus scan as shown in the result grids; selection and status update the grid.</summary>
public class ScanResultItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private string _operationStatus = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string AppName { get; set; } = string.Empty;
    public string Package { get; set; } = string.Empty;
    public string ApkPath { get; set; } = string.Empty;
    public bool HasLauncherEntry { get; set; }
    public string FirstInstallTime { get; set; } = string.Empty;
    public string LastUpdateTime { get; set; } = string.Empty;
    public int RiskScore { get; set; }
    public string ReasonsText { get; set; } = string.Empty;
    public string InstallSource { get; set; } = string.Empty;
    public string RiskClass { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string ReasonSummary { get; set; } = string.Empty;
    public string SuggestedAction { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public string OperationStatus
    {
        get => _operationStatus;
        set => Set(ref _operationStatus, value);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
