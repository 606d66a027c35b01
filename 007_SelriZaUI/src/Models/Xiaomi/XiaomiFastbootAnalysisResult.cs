namespace SelriZa.UI.Models.Xiaomi;

/// <summary>The analysis of a fastboot ROM folder; the counts are read off its commands and plan.</summary>
public class XiaomiFastbootAnalysisResult
{
    public string AntiRollbackInfo { get; set; } = string.Empty;
    public int AutoSelectedCount => DryRunPlan.Count(x => x.Selected && x.WillRun);
    public int AutoSkippedCount => DryRunPlan.Count(x => !x.Selected || !x.WillRun);
    public string BlockReason { get; set; } = string.Empty;
    public int BlockedCount { get; set; }
    public string BootloaderGate { get; set; } = string.Empty;
    public string ChipsetGuess { get; set; } = string.Empty;
    public List<XiaomiFastbootCommand> Commands { get; set; } = new();
    public List<XiaomiFastbootPlanItem> DryRunPlan { get; set; } = new();
    public bool EraseCommandsAreScriptDriven => DryRunPlan.Any(x => x.Policy == "ScriptDrivenErase");
    public bool FactoryServiceGatePass { get; set; }
    public bool FactoryServiceModeEnabled { get; set; }
    public string FirmwareFolder { get; set; } = string.Empty;
    public string FlashAllBatPath { get; set; } = string.Empty;
    public string GateBlockedReason { get; set; } = string.Empty;
    public List<XiaomiFastbootCommand> GeneratedEraseCommands { get; set; } = new();
    public bool HasImagesFolder { get; set; }
    public List<string> Images { get; set; } = new();
    public bool IsBlocked { get; set; }
    public bool LockCommandDetected { get; set; }
    public int MissingCriticalImageCount { get; set; }
    public int MissingImageCount { get; set; }
    public int ParsedEraseCommandCount => Commands.Count(x => IsErase(x.ActionType));
    public string ProductCheck { get; set; } = string.Empty;
    public string ProductGate { get; set; } = string.Empty;
    public List<string> RomProducts { get; set; } = new();
    public int SelectedEraseCommandCount => DryRunPlan.Count(x => IsErase(x.Action) && x.Selected && x.WillRun);
    public int SkippedEraseCommandCount => DryRunPlan.Count(x => IsErase(x.Action) && !(x.Selected && x.WillRun));
    public List<string> Warnings { get; set; } = new();
    public int WillRunCount => DryRunPlan.Count(x => x.WillRun);

    private static bool IsErase(string action) => action.Equals("erase", StringComparison.OrdinalIgnoreCase);
}
