/*
 * Builds a list of suggested components for a device model, using hex codes already decoded from a
 * parsed report plus sensor-array and keyword findings. Map first reads a model identifier out of
 * the report text. It then combines the decoded and sensor hex codes into one de-duplicated,
 * ordered list. Each code is looked up in the table for the model's family, with a general table
 * as fallback when the family has no entry. Finally, report-wide sensor and keyword evidence may
 * raise the confidence of some suggestions and extend their notes. The model sets and regex are
 * static and this code never changes them; each lookup builds a fresh dictionary, so no state
 * survives between calls to Map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Stateless mapper: it has no instance fields and every helper is static, so the result depends
/// only on the arguments passed to Map.
/// </summary>
public class ApplePanicModelPriorityService
{
    /// <summary>
    /// Finds a model identifier anywhere in a text, in any letter case: a six-letter prefix, one or
    /// two digits, a comma and exactly one digit. NormalizeModel rewrites the prefix of whatever
    /// this matches.
    /// </summary>
    private static readonly Regex ModelRegex = new(
        @"iphone\d{1,2},\d",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each family set lists identifiers that share one lookup table in CreateFamilyMapping,
    /// compared case-insensitively. No identifier appears in two sets, so a detected model belongs
    /// to at most one family, and the order of the checks there never changes which table is used.
    /// </summary>
    private static readonly HashSet<string> Iphone15ProFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone16,1",
        "iPhone16,2"
    };

    private static readonly HashSet<string> Iphone16Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone17,1",
        "iPhone17,2",
        "iPhone17,3",
        "iPhone17,4",
        "iPhone17,5",
        "iPhone17,6"
    };

    private static readonly HashSet<string> Iphone13Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone14,2",
        "iPhone14,3",
        "iPhone14,4",
        "iPhone14,5"
    };

    private static readonly HashSet<string> Iphone12Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone13,1",
        "iPhone13,2",
        "iPhone13,3",
        "iPhone13,4"
    };

    private static readonly HashSet<string> Iphone11Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone12,1",
        "iPhone12,3",
        "iPhone12,5",
        "iPhone12,8"
    };

    private static readonly HashSet<string> IphoneXrXsFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone11,2",
        "iPhone11,4",
        "iPhone11,6",
        "iPhone11,8"
    };

    private static readonly HashSet<string> IphoneX8Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone10,1",
        "iPhone10,2",
        "iPhone10,3",
        "iPhone10,4",
        "iPhone10,5",
        "iPhone10,6"
    };

    private static readonly HashSet<string> Iphone7Family = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone9,1",
        "iPhone9,2",
        "iPhone9,3",
        "iPhone9,4"
    };

    /// <summary>
    /// Major number 14 is split across two sets: minors 2 to 5 are in Iphone13Family and minors 7
    /// and 8 are here, so the minor digit decides which table applies.
    /// </summary>
    private static readonly HashSet<string> Iphone14BaseFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone14,7",
        "iPhone14,8"
    };

    private static readonly HashSet<string> Iphone14ProFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone15,2",
        "iPhone15,3"
    };

    private static readonly HashSet<string> Iphone15BaseFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "iPhone15,4",
        "iPhone15,5"
    };

    /// <summary>
    /// Returns one result per hex code that some table knows, in the order the codes are first
    /// seen; codes with no entry in either table are dropped silently. Null lists count as empty,
    /// so the list comes back empty outright only for a null parseResult or an undetectable model,
    /// and otherwise only when no code matches.
    /// </summary>
    public List<ApplePanicModelPriorityResult> Map(
        ApplePanicParseResult parseResult,
        List<ApplePanicResetCodeDecodeResult> decodeResults,
        List<ApplePanicSensorArrayMappingResult> sensorArrayMappings,
        List<ApplePanicKeywordMappingResult> keywordMappings)
    {
        // With no parse result there is no text to search for a model, so an empty list (not null)
        // is returned.
        if (parseResult == null)
        {
            return new List<ApplePanicModelPriorityResult>();
        }

        // Every table is chosen through the model, so when no identifier is found the method stops
        // here, even if hex codes were decoded; not even the general table is consulted.
        var detectedModel = DetectModel(parseResult);
        if (string.IsNullOrWhiteSpace(detectedModel))
        {
            return new List<ApplePanicModelPriorityResult>();
        }

        // Sensor hex codes are used twice: as extra codes to look up, and as evidence in
        // StrengthenMapping. The set compares without regard to case, so '0X0800' counts as
        // '0x0800' there.
        var sensorHexes = (sensorArrayMappings ?? new List<ApplePanicSensorArrayMappingResult>())
            .Select(x => x.HexCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keyword names only serve as evidence and add no codes of their own. Membership is later
        // tested case-insensitively against whole names, so 'mic1' counts as Mic1 but 'Mic1 fail'
        // does not.
        var keywordNames = (keywordMappings ?? new List<ApplePanicKeywordMappingResult>())
            .Select(x => x.Keyword)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var results = new List<ApplePanicModelPriorityResult>();
        // Decoded codes come first and sensor codes follow in the set's enumeration order. Blanks
        // are dropped and the rest trimmed before Distinct, which keeps the first spelling seen.
        // Example: decoded '0x4000' and ' 0x80000' with sensors '0X4000' and '0x1000' give 0x4000,
        // 0x80000, 0x1000. A code found by both sources therefore yields only one result.
        var orderedHexCodes = (decodeResults ?? new List<ApplePanicResetCodeDecodeResult>())
            .Select(x => x.HexCode)
            .Concat(sensorHexes)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var hexCode in orderedHexCodes)
        {
            // CreateMapping yields null when neither the family table nor the general table has
            // the code; such codes produce no entry in the output.
            var mapping = CreateMapping(detectedModel, hexCode);
            if (mapping == null)
            {
                continue;
            }

            // Strengthening acts on the freshly built result object. A raised Confidence or
            // extended Note therefore stays in this result and never reaches the tables used for
            // later codes.
            StrengthenMapping(mapping, sensorHexes, keywordNames);
            results.Add(mapping);
        }

        return results;
    }

    private static ApplePanicModelPriorityResult? CreateMapping(string detectedModel, string hexCode)
    {
        // The ?? operator gives the family table priority. The general table is used only when the
        // family lookup returns null, either because the model is in no family or because its
        // family table lacks the code. Example: a model in Iphone13Family with code 0x80000 has no
        // family entry, so the general entry with confidence 66 is returned.
        return CreateFamilyMapping(detectedModel, hexCode) ?? CreateGeneralMapping(detectedModel, hexCode);
    }

    /// <summary>
    /// Picks the single table for the model's family and returns that lookup directly. Once a
    /// family matches, later families are not tried, and a miss in its table returns null for the
    /// caller's fallback. Each branch builds its dictionary anew on every call.
    /// </summary>
    private static ApplePanicModelPriorityResult? CreateFamilyMapping(string detectedModel, string hexCode)
    {
        if (Iphone12Family.Contains(detectedModel))
        {
            // Each entry holds a preferred component, an alternative (empty when there is none), a
            // reason, a note and a base confidence; across these tables the confidences run from
            // 66 to 88. Keys compare case-insensitively, so '0X0800' finds '0x0800', but '0x800'
            // finds nothing because the digits must match exactly.
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x0800"] = (
                    "Charging Port Flex / Dock Flex",
                    "Microphone / Pressure Sensor Line",
                    "iPhone 12 ailesinde 0x0800 charge/dock sensor hattiyla iliskili olabilir.",
                    "Dock flex, alt mikrofon/basinc sensoru ve board FPC olcumle dogrulanmalidir.",
                    78),
                ["0x1000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone 12 ailesinde 0x1000 proximity/front sensor hatti ile gorulebilir.",
                    "Ust sensor/proximity flex ve board FPC kontrol edilmelidir.",
                    76),
                ["0x4000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 12 ailesinde 0x4000 battery/gas gauge hattiyla iliskili olabilir.",
                    "Gas gauge/TG0 kaniti varsa batarya data hatti guclenir.",
                    76),
                ["0x40000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone 12 ailesinde 0x40000 charge/dock hatti ile gorulebilir.",
                    "Dock flex ve board FPC olcumle dogrulanmalidir.",
                    76),
                ["0x80000"] = (
                    "Sensor Communication Line (Top Sensor / Dock Flex)",
                    "Proximity / Dock Flex",
                    "iPhone 12 ailesinde 0x80000 tek basina kesin parca vermez.",
                    "Eslik eden prox/mic/dock kaniti ile ayrilmalidir.",
                    66),
            });
        }

        if (Iphone11Family.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x0800"] = (
                    "Charging Port Flex / Dock Flex",
                    "Microphone / Pressure Sensor Line",
                    "iPhone 11 ailesinde 0x0800 dock/alt sensor hatti ile gorulebilir.",
                    "Dock flex, alt mikrofon/basinc sensoru ve board FPC olcumle kontrol edilmelidir.",
                    78),
                ["0x1000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone 11 ailesinde 0x1000 proximity/front sensor hatti ile gorulebilir.",
                    "Ust sensor/proximity flex kontrol edilmelidir.",
                    74),
                ["0x4000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 11 ailesinde 0x4000 battery/gas gauge hattiyla gorulebilir.",
                    "Gas gauge/TG0 kaniti varsa batarya data hatti guclenir.",
                    76),
                ["0x40000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone 11 ailesinde 0x40000 charge/dock hatti adayidir.",
                    "Dock flex ve board FPC olcumle dogrulanmalidir.",
                    76),
                ["0x80000"] = (
                    "Sensor Communication Line (Top Sensor / Dock Flex)",
                    "Proximity / Dock Flex",
                    "iPhone 11 ailesinde 0x80000 model ve eslik eden kanita gore ayrilir.",
                    "Tek basina kesin parca yazilmaz; prox/mic/dock sinyali aranmalidir.",
                    66),
            });
        }

        // Unlike the two families above, this table has no 0x80000 entry, so that code falls
        // through to the general table with confidence 66.
        if (IphoneXrXsFamily.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x0800"] = (
                    "Charging Port Flex / Dock Flex",
                    "Bottom Microphone / Pressure Sensor Line",
                    "iPhone XR/XS ailesinde 0x0800 dock/alt sensor hatti ile gorulebilir.",
                    "Dock flex, mikrofon/basinc sensoru ve board FPC kontrol edilmelidir.",
                    76),
                ["0x1000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone XR/XS ailesinde 0x1000 proximity/front sensor hatti adayidir.",
                    "Ust sensor/proximity flex olcumle dogrulanmalidir.",
                    74),
                ["0x4000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone XR/XS ailesinde 0x4000 battery/gas gauge hatti adayidir.",
                    "Gas gauge/TG0 kaniti olmadan kesin batarya yazilmaz.",
                    74),
                ["0x40000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone XR/XS ailesinde 0x40000 charge/dock hatti adayidir.",
                    "Dock flex ve board FPC kontrol edilmelidir.",
                    74),
            });
        }

        // Two model sets share this one table. Its confidences are 70 to 72, below the matching
        // entries of the families above.
        if (IphoneX8Family.Contains(detectedModel) || Iphone7Family.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x0800"] = (
                    "Charging Port Flex / Dock Flex",
                    "Microphone / Bottom Sensor Line",
                    "Legacy iPhone ailesinde 0x0800 dock/alt sensor hatti ile gorulebilir.",
                    "Dock flex, mikrofon hattı ve board FPC olcumle dogrulanmalidir.",
                    72),
                ["0x1000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "Legacy iPhone ailesinde 0x1000 proximity/front sensor hatti adayidir.",
                    "Ust sensor/proximity flex olcumle dogrulanmalidir.",
                    70),
                ["0x4000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "Legacy iPhone ailesinde 0x4000 battery/gas gauge hatti adayidir.",
                    "Gas gauge/TG0 kaniti olmadan kesin batarya yazilmaz.",
                    70),
                ["0x40000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "Legacy iPhone ailesinde 0x40000 charge/dock hatti adayidir.",
                    "Dock flex ve board FPC kontrol edilmelidir.",
                    72),
            });
        }

        // This table covers only three codes; any other code for these models, such as 0x40000, is
        // looked up in the general table.
        if (Iphone13Family.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x0800"] = (
                    "Charging Port Flex",
                    string.Empty,
                    "iPhone 13 ailesinde 0x0800 charge port sensor hatti ile iliskilidir.",
                    "Dock/charge flex ve board FPC olcumle kontrol edilmelidir.",
                    82),
                ["0x1000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone 13 ailesinde 0x1000 proximity/front sensor hatti ile iliskilidir.",
                    "Ust sensor/proximity flex ve konnektor kontrol edilmelidir.",
                    80),
                ["0x4000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 13 ailesinde 0x4000 battery/gas gauge hatti ile iliskilidir.",
                    "Batarya data/gas gauge iletisimi olcumle dogrulanmalidir.",
                    80),
            });
        }

        // The same kinds of components are keyed by codes from 0x100000 upward here. An
        // older-family code such as 0x0800 on one of these models therefore falls back to the
        // general table at 70.
        if (Iphone14BaseFamily.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x100000"] = (
                    "Charging Port Flex",
                    string.Empty,
                    "iPhone 14/14 Plus ailesinde 0x100000 charge port hatti ile iliskilidir.",
                    "Dock/charge flex ve board FPC kontrol edilmelidir.",
                    84),
                ["0x200000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone 14/14 Plus ailesinde 0x200000 proximity/front sensor hatti ile iliskilidir.",
                    "Ust sensor/proximity flex kontrol edilmelidir.",
                    80),
                ["0x400000"] = (
                    "Wireless Charging Flex / Back Glass",
                    string.Empty,
                    "iPhone 14/14 Plus ailesinde 0x400000 wireless charging hatti ile iliskilidir.",
                    "Wireless charging bobini ve arka cam baglanti hatti kontrol edilmelidir.",
                    80),
                ["0x500000"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 14/14 Plus ailesinde 0x500000 battery/gas gauge hatti ile iliskilidir.",
                    "Batarya data/gas gauge iletisimi olcumle dogrulanmalidir.",
                    84),
            });
        }

        // The 0x20000 entry exists only in this table. The general table has no such key, so for
        // any other model that code matches nothing and is dropped by Map.
        if (Iphone14ProFamily.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x41"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 14 Pro ailesinde 0x41 battery/gas gauge hatti ile iliskilidir.",
                    "Battery data/gas gauge iletisimi kontrol edilmelidir.",
                    86),
                ["0x20000"] = (
                    "Jiroskop / Gyroscope Iletisim Hatti",
                    "Anakart katmanlari arasi baglanti (sandwich / interconnect)",
                    "iPhone 14 Pro / Pro Max ailesinde sensor array 131072 / 0x20000 jiroskop iletisimiyle iliskilidir.",
                    "Once jiroskop devresi, beslemesi ve lehim/pad baglantilari olculmelidir. Sandwich/interconnect baglantisi olasi nedenlerden biridir; bu log tek basina katman ayrilmasini kanitlamaz.",
                    72),
                ["0x40000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone 14 Pro ailesinde 0x40000 charge/dock flex hatti ile iliskilidir.",
                    "Dock flex, board FPC ve alt moduller olcumle kontrol edilmelidir.",
                    84),
                ["0x80000"] = (
                    "Proximity / Front Sensor Flex",
                    "Charging Port Flex / Dock Flex",
                    "iPhone 14 Pro ailesinde 0x80000 genel tabloda proximity/front sensor tarafina isaret eder.",
                    "TAOI/TAOP veya dock kaniti varsa alt dock hatti da ayrica olculmelidir.",
                    76),
                ["0x100000"] = (
                    "Power Button Flex",
                    string.Empty,
                    "iPhone 14 Pro ailesinde 0x100000 power button flex hatti ile iliskilidir.",
                    "Power/volume flex ve board FPC kontrol edilmelidir.",
                    80),
            });
        }

        // 0xA1 is also a key in the general table; inside this family it carries confidence 86
        // instead of the general 80.
        if (Iphone15BaseFamily.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0xA1"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 15/15 Plus ailesinde 0xA1 battery/gas gauge hatti ile iliskilidir.",
                    "Battery data/gas gauge iletisimi kontrol edilmelidir.",
                    86),
                ["0x80000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone 15/15 Plus ailesinde 0x80000 charge/dock flex hatti ile iliskilidir.",
                    "USB-C dock flex ve board FPC kontrol edilmelidir.",
                    84),
                ["0x100000"] = (
                    "Proximity / Front Sensor Flex",
                    string.Empty,
                    "iPhone 15/15 Plus ailesinde 0x100000 proximity/front sensor hatti ile iliskilidir.",
                    "Ust sensor/proximity flex kontrol edilmelidir.",
                    80),
                ["0x200000"] = (
                    "Wireless Charging Flex / Back Glass",
                    string.Empty,
                    "iPhone 15/15 Plus ailesinde 0x200000 wireless charging hatti ile iliskilidir.",
                    "Wireless charging bobini ve arka cam baglanti hatti kontrol edilmelidir.",
                    80),
            });
        }

        if (Iphone15ProFamily.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0xA1"] = (
                    "Battery Communication",
                    "Battery / Gas Gauge Line",
                    "iPhone 15 Pro ailesinde 0xA1 battery/gas gauge hatti ile iliskilidir.",
                    "Battery data/gas gauge iletisimi kontrol edilmelidir.",
                    86),
                ["0x300000"] = (
                    "Charging Port Flex / Dock Flex",
                    string.Empty,
                    "iPhone 15 Pro ailesinde 0x300000 charge/dock flex hatti ile iliskilidir.",
                    "USB-C dock flex, board FPC ve dock uzerindeki sensor hatlari kontrol edilmelidir.",
                    88),
                ["0x400000"] = (
                    "Wireless Charging Flex / Back Glass",
                    string.Empty,
                    "iPhone 15 Pro ailesinde 0x400000 wireless charging hatti ile iliskilidir.",
                    "Wireless charging bobini ve arka cam baglanti hatti kontrol edilmelidir.",
                    82),
            });
        }

        // Four of the five entries prefer the dock flex, so the code mainly changes the
        // alternative and the confidence, from 76 for 0x200000 to 88 for 0x300000.
        if (Iphone16Family.Contains(detectedModel))
        {
            return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x80000"] = (
                    "Charging Port Flex / Dock Flex",
                    "Proximity / Front Sensor Flex",
                    "iPhone 16/16e ailesinde 0x80000 saha kayitlarinda dock/alt sensor hattiyla gorulebilir.",
                    "USB-C dock flex, board FPC ve dock uzerindeki MIC2/alt mikrofon/air-pressure sensor hatti olcumle ayrilmalidir.",
                    82),
                ["0x100000"] = (
                    "Charging Port Flex / Dock Flex",
                    "Proximity / Front Sensor Flex",
                    "iPhone 16 ailesinde 0x100000 saha kayitlarinda charge/dock hattiyla gorulebilir.",
                    "Dock flex ve proximity ihtimali beraber kontrol edilmelidir; tek basina kesin parca yazilmaz.",
                    80),
                ["0x200000"] = (
                    "Charging Port Flex / Dock Flex",
                    "Wireless Charging Flex / Back Glass",
                    "iPhone 16 ailesinde 0x200000 charge/dock veya wireless alt sistemiyle gorulebilir.",
                    "Dock flex, wireless hatti ve board FPC olcumle ayrilmalidir.",
                    76),
                ["0x300000"] = (
                    "Charging Port Flex / Dock Flex",
                    "Bottom Microphone / Air Pressure Sensor Line",
                    "iPhone 16 Pro/Pro Max ve yeni ailelerde 0x300000 charge/dock hatti ile guclu iliskilidir.",
                    "USB-C dock flex, alt mikrofon/air-pressure sensor modulu ve board FPC olcumle kontrol edilmelidir.",
                    88),
                ["0x400000"] = (
                    "Wireless Charging Flex / Back Glass",
                    string.Empty,
                    "iPhone 16 ailesinde 0x400000 wireless charging hatti ile iliskilidir.",
                    "Wireless charging bobini ve arka cam baglanti hatti kontrol edilmelidir.",
                    82),
            });
        }

        // Reached only for models in none of the sets, such as major 8, or major 12 with minor 2.
        // Returning null here makes CreateMapping use the general table.
        return null;
    }

    /// <summary>
    /// Fallback table for any detected model, with confidences from 66 to 80. A code missing here
    /// as well, for example 0x20000 outside Iphone14ProFamily, yields null and is dropped by Map.
    /// </summary>
    private static ApplePanicModelPriorityResult? CreateGeneralMapping(string detectedModel, string hexCode)
    {
        return CreateFromFamilyTable(detectedModel, hexCode, new Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)>(StringComparer.OrdinalIgnoreCase)
        {
            ["0x0800"] = (
                "Charging Port Flex",
                string.Empty,
                "Genel tabloda 0x0800 charge port sensor hatti ile iliskilidir.",
                "Model ailesi ile dogrulanmalidir.",
                70),
            ["0x1000"] = (
                "Proximity / Front Sensor Flex",
                string.Empty,
                "Genel tabloda 0x1000 proximity/front sensor hatti ile iliskilidir.",
                "Model ailesi ile dogrulanmalidir.",
                68),
            ["0x4000"] = (
                "Battery Communication",
                "Battery / Gas Gauge Line",
                "Genel tabloda 0x4000 battery/gas gauge hatti ile iliskilidir.",
                "Gas Gauge / TG0 sinyalleri varsa guclenir.",
                70),
            ["0x10000"] = (
                "Power Button Flex",
                string.Empty,
                "Genel tabloda 0x10000 power button hatti ile iliskilidir.",
                "Model ailesi ile dogrulanmalidir.",
                70),
            ["0x40000"] = (
                "Charging Port Flex",
                string.Empty,
                "Genel tabloda 0x40000 charge port hatti ile iliskilidir.",
                "Model ailesi ile dogrulanmalidir.",
                74),
            ["0x80000"] = (
                "Sensor Communication Line (Top Sensor / Dock Flex)",
                "Charging Port Flex / Proximity Flex",
                "Genel tabloda 0x80000 modelden modele degisen sensor haberlesme hattidir.",
                "TAOI/TAOP, BSC failure ve model ailesi ile ayrilmalidir.",
                66),
            ["0x100000"] = (
                "Power Button Flex / Charging Port Flex",
                "Proximity / Front Sensor Flex",
                "Genel tabloda 0x100000 modelden modele degisir.",
                "Model ailesi ve eslik eden kanit olmadan kesin parca yazilmaz.",
                66),
            ["0x200000"] = (
                "Wireless Charging Flex / Charging Port Flex",
                string.Empty,
                "Genel tabloda 0x200000 modelden modele degisen wireless/dock hattidir.",
                "Model ailesi ile dogrulanmalidir.",
                66),
            ["0x300000"] = (
                "Charging Port Flex / Dock Flex",
                "Proximity Flex / Front Sensor Flex",
                "0x300000 yeni model ailelerinde charge/dock hattinda sik gorulur.",
                "Model bilgisi yoksa proximity ihtimali tamamen dislanmaz.",
                75),
            ["0x400000"] = (
                "Wireless Charging Flex / Back Glass",
                string.Empty,
                "0x400000 wireless charging hatti ile iliskilidir.",
                "Arka cam/wireless charging bobini kontrol edilmelidir.",
                76),
            ["0x500000"] = (
                "Battery Communication",
                "Battery / Gas Gauge Line",
                "0x500000 battery/gas gauge hatti ile iliskilidir.",
                "Gas Gauge / TG0v / TB0v / TG0B sinyalleri varsa guclenir.",
                80),
            ["0xA1"] = (
                "Battery Communication",
                "Battery / Gas Gauge Line",
                "0xA1 battery/gas gauge hatti ile iliskilidir.",
                "Battery data/gas gauge iletisimi kontrol edilmelidir.",
                80),
        });
    }

    /// <summary>
    /// Shared lookup for every table. The result carries the caller's hexCode spelling, not the
    /// table key, so an input '0xa1' that matched '0xA1' stays '0xa1' in the output.
    /// </summary>
    private static ApplePanicModelPriorityResult? CreateFromFamilyTable(
        string detectedModel,
        string hexCode,
        Dictionary<string, (string PreferredComponent, string AlternativeComponent, string Reason, string Note, int Confidence)> table)
    {
        // A miss returns null instead of a default result; that null is what lets CreateMapping
        // fall back to the general table and Map skip the code.
        if (!table.TryGetValue(hexCode, out var match))
        {
            return null;
        }

        return new ApplePanicModelPriorityResult
        {
            DetectedModel = detectedModel,
            HexCode = hexCode,
            PreferredComponent = match.PreferredComponent,
            AlternativeComponent = match.AlternativeComponent,
            Reason = match.Reason,
            Note = match.Note,
            Confidence = match.Confidence,
        };
    }

    /// <summary>
    /// Adds 5 to the confidence, capped at 95, and appends a sentence to the note when evidence
    /// elsewhere in the same report supports the preferred component. The test compares the whole
    /// PreferredComponent string, so combined names such as 'Charging Port Flex / Dock Flex' never
    /// match. The evidence is report-wide and need not come from the mapping's own code. Each
    /// component matches at most one of the three strings, so a mapping gains at most 5 here.
    /// </summary>
    private static void StrengthenMapping(
        ApplePanicModelPriorityResult mapping,
        HashSet<string> sensorHexes,
        HashSet<string> keywordNames)
    {
        // Charging-port evidence is sensor code 0x0800, keyword Mic1 or keyword Prs0. Example: a
        // model in no family with code 0x40000 gets 'Charging Port Flex' at 74; if the sensor
        // array also held 0x0800, the result rises to 79 and its note gains the extra sentence.
        if (mapping.PreferredComponent.Equals("Charging Port Flex", StringComparison.OrdinalIgnoreCase))
        {
            if (sensorHexes.Contains("0x0800") || keywordNames.Contains("Mic1") || keywordNames.Contains("Prs0"))
            {
                // Math.Min keeps the value at 95 or below: a base of 88 becomes 93, while a base
                // of 92 would become 95, not 97.
                mapping.Confidence = Math.Min(95, mapping.Confidence + 5);
                mapping.Note = AppendNote(mapping.Note, "Sensor/keyword sinyali charging port adayini guclendirdi.");
            }
        }

        // Battery evidence is sensor code 0x4000 or one of the listed gas-gauge keywords, and both
        // spellings TG0B and TGOB are accepted. Example: a model in Iphone15ProFamily with code
        // 0xA1 starts at 86 and becomes 91 when keyword TG0v was found.
        if (mapping.PreferredComponent.Equals("Battery Communication", StringComparison.OrdinalIgnoreCase))
        {
            if (sensorHexes.Contains("0x4000") ||
                keywordNames.Contains("Gas Gauge") ||
                keywordNames.Contains("TG0v") ||
                keywordNames.Contains("TB0v") ||
                keywordNames.Contains("TG0B") ||
                keywordNames.Contains("TGOB"))
            {
                mapping.Confidence = Math.Min(95, mapping.Confidence + 5);
                mapping.Note = AppendNote(mapping.Note, "Battery sensor/keyword sinyali batarya iletisim adayini guclendirdi.");
            }
        }

        // Compares against the exact string 'Proximity Flex'. The evidence is sensor code 0x1000,
        // keyword prox, or the whole keyword 'SCMto: 0'.
        if (mapping.PreferredComponent.Equals("Proximity Flex", StringComparison.OrdinalIgnoreCase))
        {
            if (sensorHexes.Contains("0x1000") || keywordNames.Contains("prox") || keywordNames.Contains("SCMto: 0"))
            {
                mapping.Confidence = Math.Min(95, mapping.Confidence + 5);
                mapping.Note = AppendNote(mapping.Note, "Proximity sensor/keyword sinyali proximity adayini guclendirdi.");
            }
        }
    }

    /// <summary>
    /// Searches ProductModel first, then PanicString, then RawText, and returns the first
    /// identifier found. A later source is read only when the earlier ones are blank or hold no
    /// identifier. When nothing matches, the result is an empty string, never null.
    /// </summary>
    private static string DetectModel(ApplePanicParseResult parseResult)
    {
        var sources = new[]
        {
            parseResult.ProductModel,
            parseResult.PanicString,
            parseResult.RawText,
        };

        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            // Match returns the leftmost identifier in the source, so when a text names several
            // models, only the first one counts.
            var match = ModelRegex.Match(source);
            if (match.Success)
            {
                return NormalizeModel(match.Value);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Rewrites the six-letter prefix to one fixed spelling and keeps the digits. The regex matches
    /// in any case, so a match written in capitals comes back with the same prefix spelling as the
    /// set entries, followed by its digits, for example 15,2. Every regex match is at least nine
    /// characters long, so the blank checks never trigger for input from DetectModel.
    /// </summary>
    private static string NormalizeModel(string rawModel)
    {
        if (string.IsNullOrWhiteSpace(rawModel))
        {
            return string.Empty;
        }

        var trimmed = rawModel.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // The slice from index 6 skips exactly the prefix, which the regex guarantees is six
        // letters at the start of the match.
        return "iPhone" + trimmed[6..];
    }

    /// <summary>
    /// Adds one sentence to a note without repeating it and without leaving a doubled period.
    /// </summary>
    private static string AppendNote(string note, string extra)
    {
        // A blank note is replaced by the extra text rather than joined to it, so the result never
        // starts with a space.
        if (string.IsNullOrWhiteSpace(note))
        {
            return extra;
        }

        // Containment is tested case-insensitively, so applying the same extra text a second time
        // leaves a single copy in the note.
        if (note.Contains(extra, StringComparison.OrdinalIgnoreCase))
        {
            return note;
        }

        // All trailing periods are removed before the space and the extra text are added. Example:
        // note 'A.' with extra 'B.' gives 'A B.'.
        return note.TrimEnd('.') + " " + extra;
    }
}
