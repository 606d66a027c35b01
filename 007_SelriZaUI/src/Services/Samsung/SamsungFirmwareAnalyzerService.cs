/*
 * Sorts firmware files into flashing slots by file-name prefix and collects problems as either
 * blocking errors or warnings. A folder scan filters the files and hands them to the file-list
 * analysis. That analysis checks each file, records the PIT file separately, and fills one file
 * per slot. It then checks that a writable slot exists, warns about empty optional slots, and
 * flags the case where both CSC variants were supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class SamsungFirmwareAnalyzerService : ISamsungFirmwareAnalyzerService
{
    private static readonly string[] AcceptedExtensions = [".tar", ".md5", ".pit"];

    /// <summary>
    /// A missing or blank folder gives a result that holds only one blocking error and an empty
    /// package. Directory.EnumerateFiles without options lists only the top level, so subfolders
    /// are not scanned.
    /// </summary>
    public SamsungFirmwareValidationResult AnalyzeFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return new SamsungFirmwareValidationResult
            {
                BlockingErrors = { "Firmware klasörü bulunamadı." }
            };
        }

        var files = Directory.EnumerateFiles(folderPath).Where(IsAcceptedFile).ToList();
        return AnalyzeFiles(files);
    }

    public SamsungFirmwareValidationResult AnalyzeFiles(IEnumerable<string> filePaths)
    {
        var result = new SamsungFirmwareValidationResult();
        var homeCscNames = new List<string>();

        // Checks run in this order: blank paths are dropped silently, missing and unsupported
        // files become warnings, zero-length files become blocking errors, .pit files go to the
        // PIT fields, and names with no recognised prefix become warnings.
        foreach (var filePath in filePaths.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (!File.Exists(filePath))
            {
                result.Warnings.Add("Dosya bulunamadı: " + Path.GetFileName(filePath));
                continue;
            }

            if (!IsAcceptedFile(filePath))
            {
                result.Warnings.Add("Desteklenmeyen dosya atlandı: " + Path.GetFileName(filePath));
                continue;
            }

            var info = new FileInfo(filePath);
            if (info.Length <= 0)
            {
                result.BlockingErrors.Add("Dosya boyutu 0: " + info.Name);
                continue;
            }

            // PIT files are handled before prefix detection, so they need no slot prefix. If
            // several are given, the last one replaces the earlier PIT path and size.
            if (string.Equals(info.Extension, ".pit", StringComparison.OrdinalIgnoreCase))
            {
                result.Package.PitFilePath = info.FullName;
                result.Package.PitSizeBytes = info.Length;
                continue;
            }

            if (!TryDetectSlot(info, out var detected))
            {
                result.Warnings.Add("Slot tanınamadı: " + info.Name);
                continue;
            }

            if (detected.Slot == SamsungFirmwareSlot.CSC)
            {
                homeCscNames.Add(detected.FilePath);
            }

            // Each slot holds one file, so a later file for the same slot overwrites an earlier
            // one. With both CSC_ and HOME_CSC_ files present, whichever comes last is kept.
            result.Package.Files[detected.Slot] = detected;
        }

        // CSC counts as writable only when the kept CSC file is a HOME_CSC one. A folder that
        // holds only CSC_x.tar.md5 therefore gets the blocking error.
        var hasWritableSlot = result.Package.Files.ContainsKey(SamsungFirmwareSlot.BL) ||
                              result.Package.Files.ContainsKey(SamsungFirmwareSlot.AP) ||
                              result.Package.Files.ContainsKey(SamsungFirmwareSlot.CP) ||
                              result.Package.GetFile(SamsungFirmwareSlot.CSC)?.IsHomeCsc == true;
        if (!hasWritableSlot)
        {
            result.BlockingErrors.Add("En az bir yazilabilir slot secilmelidir: BL, AP, CP veya HOME_CSC.");
        }

        // Warnings are added for BL, CP, CSC and USERDATA; AP is not in that list.
        AddMissingSlotWarnings(result);

        // Despite its name, homeCscNames holds the path of every CSC-slot file of either kind, so
        // both prefixes are tested here.
        var hasNormalCsc = homeCscNames.Any(x => Path.GetFileName(x).StartsWith("CSC_", StringComparison.OrdinalIgnoreCase));
        var hasHomeCsc = homeCscNames.Any(x => Path.GetFileName(x).StartsWith("HOME_CSC_", StringComparison.OrdinalIgnoreCase));
        if (hasNormalCsc && hasHomeCsc)
        {
            result.Warnings.Add("CSC ve HOME_CSC aynı klasörde bulundu. Son seçilen CSC slotuna yerleştirildi; servis senaryosuna göre seçim yapın.");
        }

        return result;
    }

    private static void AddMissingSlotWarnings(SamsungFirmwareValidationResult result)
    {
        foreach (var slot in new[]
                 {
                     SamsungFirmwareSlot.BL,
                     SamsungFirmwareSlot.CP,
                     SamsungFirmwareSlot.CSC,
                     SamsungFirmwareSlot.USERDATA
                 })
        {
            if (!result.Package.Files.ContainsKey(slot))
            {
                result.Warnings.Add($"{slot} slotu boş. Bu engelleyici hata değildir.");
            }
        }
    }

    /// <summary>
    /// Matches the file name against the prefixes case-insensitively and stops at the first match.
    /// A name with no known prefix returns false with an empty file object.
    /// </summary>
    private static bool TryDetectSlot(FileInfo info, out SamsungFirmwareFile file)
    {
        file = new SamsungFirmwareFile();
        var name = info.Name;

        if (name.StartsWith("HOME_CSC_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.CSC, isHomeCsc: true, out file);
        }

        if (name.StartsWith("BL_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.BL, isHomeCsc: false, out file);
        }

        if (name.StartsWith("AP_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.AP, isHomeCsc: false, out file);
        }

        if (name.StartsWith("CP_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.CP, isHomeCsc: false, out file);
        }

        if (name.StartsWith("CSC_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.CSC, isHomeCsc: false, out file);
        }

        if (name.StartsWith("USERDATA_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFile(info, SamsungFirmwareSlot.USERDATA, isHomeCsc: false, out file);
        }

        return false;
    }

    /// <summary>
    /// Always succeeds. IsSuspiciousName is true when the name ends in neither .tar nor .tar.md5.
    /// </summary>
    private static bool BuildFile(FileInfo info, SamsungFirmwareSlot slot, bool isHomeCsc, out SamsungFirmwareFile file)
    {
        file = new SamsungFirmwareFile
        {
            Slot = slot,
            FilePath = info.FullName,
            FileName = info.Name,
            SizeBytes = info.Length,
            IsHomeCsc = isHomeCsc,
            IsSuspiciousName = !HasExpectedExtension(info.FullName)
        };

        return true;
    }

    /// <summary>
    /// Accepts names ending in .tar or .tar.md5, plus any .pit file. For example, notes.md5 is
    /// rejected because it does not end in .tar.md5.
    /// </summary>
    private static bool IsAcceptedFile(string filePath)
    {
        return HasExpectedExtension(filePath) || string.Equals(Path.GetExtension(filePath), ".pit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the end of the whole file name rather than using Path.GetExtension, because
    /// GetExtension returns only .md5 for a.tar.md5.
    /// </summary>
    private static bool HasExpectedExtension(string filePath)
    {
        var name = Path.GetFileName(filePath);
        return name.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".tar.md5", StringComparison.OrdinalIgnoreCase);
    }
}
