/*
 * Turns a validated flash plan into an ordered list of dry-run commands, each tagged with a slot,
 * a file, a criticality flag and a description. The list always runs from device and firmware
 * validation, through optional PIT, partition and erase steps and the slot flashes in a fixed slot
 * order, to an optional reboot and a closing finish step. One shared counter, passed by ref,
 * numbers the commands as they are added.
 */
using System.Collections.Generic;
using System.IO;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class SamsungFlashCommandPlanBuilder : ISamsungFlashCommandPlanBuilder
{
    /// <summary>
    /// A plan with any blocking error gives an empty list. Order numbers start at 1 with no gaps,
    /// because the counter advances only when a command is added. Example: a plan with only AP and
    /// CSC and no options gives 1 ValidateDevice, 2 ValidateFirmware, 3 FlashAP, 4 FlashCSC, 5
    /// Finish.
    /// </summary>
    public IReadOnlyList<SamsungFlashCommand> Build(SamsungFlashPlan plan)
    {
        if (plan.BlockingErrors.Count > 0)
        {
            return [];
        }

        var commands = new List<SamsungFlashCommand>();
        var order = 1;

        AddCommand(commands, ref order, SamsungFlashCommandType.ValidateDevice, null, null, false, "Download Mode cihaz secimi read-only olarak dogrulanir.");
        AddCommand(commands, ref order, SamsungFlashCommandType.ValidateFirmware, null, null, false, "Firmware slotlari, MD5, arsiv ve PIT on analiz sonuclari kontrol edilir.");

        // The PIT, Re-Partition and NAND Erase steps are marked critical. Among the slot flashes,
        // only USERDATA is.
        if (!string.IsNullOrWhiteSpace(plan.Package.PitFilePath))
        {
            AddCommand(commands, ref order, SamsungFlashCommandType.SendPit, null, plan.Package.PitFilePath, true, "PIT dosyasi planda yer alir. Bu fazda cihaza gonderilmez.");
        }

        if (plan.Options.RePartition)
        {
            AddCommand(commands, ref order, SamsungFlashCommandType.RePartition, null, null, true, "Re-Partition dry-run komutu. Bu fazda partition yazma yapilmaz.");
        }

        if (plan.Options.NandErase)
        {
            AddCommand(commands, ref order, SamsungFlashCommandType.NandErase, null, null, true, "NAND Erase dry-run komutu. Bu fazda silme islemi yapilmaz.");
        }

        AddSlotCommand(commands, ref order, plan, SamsungFirmwareSlot.BL, SamsungFlashCommandType.FlashBL, critical: false);
        AddSlotCommand(commands, ref order, plan, SamsungFirmwareSlot.AP, SamsungFlashCommandType.FlashAP, critical: false);
        AddSlotCommand(commands, ref order, plan, SamsungFirmwareSlot.CP, SamsungFlashCommandType.FlashCP, critical: false);
        AddSlotCommand(commands, ref order, plan, SamsungFirmwareSlot.CSC, SamsungFlashCommandType.FlashCSC, critical: false);
        AddSlotCommand(commands, ref order, plan, SamsungFirmwareSlot.USERDATA, SamsungFlashCommandType.FlashUserData, critical: true);

        if (plan.Options.AutoReboot)
        {
            AddCommand(commands, ref order, SamsungFlashCommandType.AutoReboot, null, null, false, "Auto Reboot dry-run komutu.");
        }

        AddCommand(commands, ref order, SamsungFlashCommandType.Finish, null, null, false, "Dry-run plan tamamlanir. Bu fazda cihaza yazma yapilmaz.");
        return commands;
    }

    /// <summary>
    /// Absent slots add nothing. A CSC file that is not HOME_CSC gets the data-loss wording, and
    /// the file size becomes the size estimate.
    /// </summary>
    private static void AddSlotCommand(List<SamsungFlashCommand> commands, ref int order, SamsungFlashPlan plan, SamsungFirmwareSlot slot, SamsungFlashCommandType commandType, bool critical)
    {
        var file = plan.Package.GetFile(slot);
        if (file == null)
        {
            return;
        }

        var description = slot == SamsungFirmwareSlot.CSC && !file.IsHomeCsc
            ? "CSC flash dry-run komutu. Veri silme riski vardir; bu fazda yazma yapilmaz."
            : $"{slot} flash dry-run komutu. Bu fazda yazma yapilmaz.";
        AddCommand(commands, ref order, commandType, slot, file.FilePath, critical, description, file.SizeBytes);
    }

    /// <summary>
    /// order++ stores the current number and then advances the caller's counter. A null path is
    /// stored as an empty string, and non-slot commands keep an estimated size of 0.
    /// </summary>
    private static void AddCommand(List<SamsungFlashCommand> commands, ref int order, SamsungFlashCommandType commandType, SamsungFirmwareSlot? slot, string? filePath, bool isCritical, string description, long estimatedSizeBytes = 0)
    {
        commands.Add(new SamsungFlashCommand
        {
            Order = order++,
            CommandType = commandType,
            Slot = slot,
            FilePath = filePath ?? string.Empty,
            DisplayName = BuildDisplayName(commandType, slot, filePath),
            EstimatedSizeBytes = estimatedSizeBytes,
            IsCritical = isCritical,
            Description = description
        });
    }

    /// <summary>
    /// Example results: a slot with a file gives AP - AP_x.tar.md5, a file with no slot gives
    /// SendPit - x.pit, and a command with neither gives its type name, such as Finish.
    /// </summary>
    private static string BuildDisplayName(SamsungFlashCommandType commandType, SamsungFirmwareSlot? slot, string? filePath)
    {
        if (slot.HasValue && !string.IsNullOrWhiteSpace(filePath))
        {
            return $"{slot.Value} - {Path.GetFileName(filePath)}";
        }

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            return $"{commandType} - {Path.GetFileName(filePath)}";
        }

        return commandType.ToString();
    }
}
