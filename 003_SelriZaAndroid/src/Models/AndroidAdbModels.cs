/*
 * Holds data read from an Android device over ADB. A snapshot carries the device's identity
 * properties along with its lists of raw reads and derived findings. A device record describes one
 * listed device, and the read and finding records are immutable result entries.
 */
using System;
using System.Collections.Generic;

namespace SelriZa.Android.Models;

public sealed class AndroidAdbSnapshot
{
    /// <summary>
    /// Id and ReadAtUtc are filled when the object is constructed, unless an object initializer
    /// supplies them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset ReadAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Source { get; init; } = "Canlı ADB okuması";
    public string SourceHash { get; set; } = "";
    public string Serial { get; init; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string AndroidVersion { get; set; } = "";
    public string BootReason { get; set; } = "";
    public string BootCompleted { get; set; } = "";
    public List<AndroidAdbRead> Reads { get; init; } = [];
    public List<AndroidAdbFinding> Findings { get; set; } = [];

    /// <summary>
    /// Only Model counts: a snapshot with a Manufacturer but a blank Model still reports no
    /// identity.
    /// </summary>
    public bool HasIdentity => !string.IsNullOrWhiteSpace(Model);

    /// <summary>
    /// Trim drops the joining space when either part is empty, so Manufacturer "" and Model "X"
    /// gives "X".
    /// </summary>
    public string DisplayModel => (Manufacturer + " " + Model).Trim();
}

public sealed record AndroidAdbDevice(
    string Serial,
    string State,
    string Description)
{
    /// <summary>
    /// Case-sensitive exact match, so any state string other than "device" returns false.
    /// </summary>
    public bool CanRead => State == "device";

    public override string ToString()
    {
        return $"{Serial} · {State} · {Description}";
    }
}

public sealed record AndroidAdbRead(
    string Id,
    AndroidReadStatus Status,
    string Output = "",
    string Error = "",
    bool Truncated = false);

public sealed record AndroidAdbFinding(
    string Area,
    string Summary,
    string Source,
    string Evidence,
    string NextCheck);
