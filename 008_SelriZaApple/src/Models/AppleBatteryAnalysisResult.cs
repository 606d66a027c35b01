/*
 * Holds the result of one battery read. Each nullable number or flag stays null when that value
 * was not obtained, so a real zero can be told apart from a missing one. Text fields start empty,
 * except Status, which starts at a fixed default marker until something sets it.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models;

public class AppleBatteryAnalysisResult
{
    /// <summary>
    /// Starts at the same default marker used by the biometric and camera result, so an untouched
    /// status reads as that marker rather than empty.
    /// </summary>
    public string Status { get; set; } = "Kisitli / Okunamadi";
    public double? HealthPercent { get; set; }
    public int? CycleCount { get; set; }
    public double? ChargePercent { get; set; }
    public double? ActualCapacity { get; set; }
    public double? DesignCapacity { get; set; }
    public double? FullChargeCapacity { get; set; }
    public double? AppleRawMaxCapacity { get; set; }
    public double? CurrentCapacity { get; set; }
    public double? Voltage { get; set; }
    public double? BootVoltage { get; set; }
    public double? InstantAmperage { get; set; }
    public double? Temperature { get; set; }
    public bool? IsCharging { get; set; }
    public bool? ExternalConnected { get; set; }
    public string ChargeMode { get; set; } = string.Empty;
    public string BatterySerialNumber { get; set; } = string.Empty;
    /// <summary>
    /// Keeps the source field names and values alongside the typed properties above. Starts empty,
    /// never null.
    /// </summary>
    public Dictionary<string, string> SourceFields { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = [];
    public string ErrorMessage { get; set; } = string.Empty;
    public string RawBatteryInfo { get; set; } = string.Empty;
}
