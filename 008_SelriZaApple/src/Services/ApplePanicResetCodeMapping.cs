/*
 * Fixed lookup table from hex reset codes to a suspected component, an optional note and a
 * confidence score, read by ApplePanicResetCodeMappingService.
 */
using System;
using System.Collections.Generic;

namespace SelriZa.Apple.Services;

internal static class ApplePanicResetCodeMapping
{
    /// <summary>
    /// Immutable entry whose Note is empty where the table gives none.
    /// </summary>
    internal sealed class MappingDefinition
    {
        internal MappingDefinition(string component, string note, int confidence)
        {
            Component = component;
            Note = note;
            Confidence = confidence;
        }

        internal string Component { get; }
        internal string Note { get; }
        internal int Confidence { get; }
    }

    /// <summary>
    /// Keys are compared case-insensitively but otherwise must match exactly: there are no leading
    /// zeros and codes are not split into parts, so 0x50000 finds nothing even though 0x10000 and
    /// 0x40000 are listed. Confidence values range from 60 to 80. The 0xA1 entry can be reached
    /// only from a hex literal, because the decoder's decimal pass needs at least five digits.
    /// </summary>
    internal static readonly Dictionary<string, MappingDefinition> Definitions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0x1C0000"] = new("Charging Port Flex + Power Button Flex", string.Empty, 75),
        ["0xC0000"] = new("Charging Port Flex + Proximity Flex", string.Empty, 75),
        ["0x10000"] = new("Power Button Flex", string.Empty, 80),
        ["0x40000"] = new("Charging Port Flex", string.Empty, 80),
        ["0x80000"] = new("Sensor Communication Line (Top Sensor / Dock Flex)", "0x80000 tek basina kesin parca vermez; TAOI/TAOP ve SMC BSC failure varsa alt sarj/dock flex hatti, aksi durumda ust sensor/proximity hatti olcumle ayrilmalidir.", 66),
        ["0x100000"] = new("Power Button Flex / Charging Port Flex", "Model ailesine gore degisir; model oncelik tablosu ve kanit satirlariyla dogrulanmalidir.", 66),
        ["0x200000"] = new("Wireless Charging Flex / Charging Port Flex", "Model ailesine gore degisir; model oncelik tablosu ve kanit satirlariyla dogrulanmalidir.", 66),
        ["0x140000"] = new("Power Button Flex + Charging Port Flex", string.Empty, 75),
        ["0x180000"] = new("Power Button Flex + Proximity Flex", string.Empty, 75),
        ["0x400000"] = new("Wireless Charging Flex (Back Glass)", string.Empty, 70),
        ["0x300000"] = new("Proximity Flex", "Model bazli degisebilir", 60),
        ["0x500000"] = new("Battery Communication", string.Empty, 70),
        ["0xA1"] = new("Battery Communication", "Battery data / gas gauge hatti kontrol edilmeli.", 80)
    };
}
