namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootAnalysisResult
{
    public string AntiRollbackInfo { get; set; } = string.Empty;
    public int AutoSelectedCount { get; set; }
    public int AutoSkippedCount { get; set; }
    public string BlockReason { get; set; } = string.Empty;
    public int BlockedCount { get; set; }
    public string BootloaderGate { get; set; } = string.Empty;
    public string ChipsetGuess { get; set; } = string.Empty;
    public List<XiaomiFastbootCommand> Commands { get; set; } = new();
    public List<XiaomiFastbootPlanItem> DryRunPlan { get; set; } = new();
    public bool EraseCommandsAreScriptDriven { get; set; }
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
    public int ParsedEraseCommandCount { get; set; }
    public string ProductCheck { get; set; } = string.Empty;
    public string ProductGate { get; set; } = string.Empty;
    public List<string> RomProducts { get; set; } = new();
    public int SelectedEraseCommandCount { get; set; }
    public int SkippedEraseCommandCount { get; set; }
    public List<string> Warnings { get; set; } = new();
    public int WillRunCount { get; set; }
}
