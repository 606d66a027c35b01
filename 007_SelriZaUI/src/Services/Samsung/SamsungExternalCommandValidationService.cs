/*
 * Gathers every reason a command preview may not run into one list and writes it to the preview's
 * BlockedReason. Reasons come from the preview itself, from its preflight result, from whether the
 * engine file exists, and from the plan, the package files, the commands and the confirmation
 * snapshot. Expert mode lifts several checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung
{
    public class SamsungExternalCommandValidationService : ISamsungExternalCommandValidationService
    {
        public void ValidatePreviewScope(
            SamsungExternalCommandPreview preview,
            SamsungFlashPlan plan,
            IReadOnlyList<SamsungFlashCommand> commands,
            SamsungFlashConfirmationSnapshot? snapshot)
        {
            var blocked = new List<string>();
            // Expert mode needs both the flag and a non-blank model code; the flag alone unlocks
            // nothing.
            var expertMode = plan.Options.ExpertServiceMode && !string.IsNullOrWhiteSpace(plan.Options.ExpertModelCode);

            // The builder always sets this to false, so through that path at least one reason is
            // always added.
            if (!preview.IsRunnableInCurrentPhase)
                blocked.Add("Faz 8B-2 guvenlik modu: external flash komutu bu fazda calistirilmaz.");
            if (preview.PreflightResult != null)
                blocked.AddRange(preview.PreflightResult.BlockedReasons);
            // A blank path skips the existence check; only a non-blank path that does not exist is
            // blocked.
            if (!string.IsNullOrWhiteSpace(preview.EngineExecutablePath) && !File.Exists(preview.EngineExecutablePath))
                blocked.Add("External engine dosyasi bulunamadi.");
            if (plan.BlockingErrors.Count > 0)
                blocked.Add("Flash planinda engelleyici hata var.");
            // A CSC file counts as writable only when it is a home CSC, so a plain CSC alone still
            // trips this check.
            if (plan.Package.GetFile(SamsungFirmwareSlot.BL) == null &&
                plan.Package.GetFile(SamsungFirmwareSlot.AP) == null &&
                plan.Package.GetFile(SamsungFirmwareSlot.CP) == null &&
                plan.Package.GetFile(SamsungFirmwareSlot.CSC)?.IsHomeCsc != true)
                blocked.Add("En az bir yazilabilir slot secilmelidir: BL, AP, CP veya HOME_CSC.");

            var csc = plan.Package.GetFile(SamsungFirmwareSlot.CSC);
            if (csc == null)
                preview.Warnings.Add("HOME_CSC secilmedi; tek BL/AP/CP flash icin zorunlu degil.");
            else if (!csc.IsHomeCsc && !expertMode)
                blocked.Add("Normal CSC clean flash Faz 8B-1 kapsaminda calistirilamaz; HOME_CSC secilmelidir.");

            // Each of these checks looks at both the package or options and the command list, so a
            // risky step is caught from either source.
            if (!expertMode)
            {
                if (plan.Package.GetFile(SamsungFirmwareSlot.USERDATA) != null || commands.Any(x => x.CommandType == SamsungFlashCommandType.FlashUserData))
                    blocked.Add("USERDATA Faz 8B-1 kapsaminda kapali.");
            }
            if (!expertMode)
            {
                if (!string.IsNullOrWhiteSpace(plan.Package.PitFilePath) || commands.Any(x => x.CommandType == SamsungFlashCommandType.SendPit))
                    blocked.Add("PIT write/preview Faz 8B-1 kapsaminda kapali.");
            }
            if (!expertMode)
            {
                if (plan.Options.RePartition || commands.Any(x => x.CommandType == SamsungFlashCommandType.RePartition))
                    blocked.Add("Re-Partition Faz 8B-1 kapsaminda kapali.");
            }
            if (!expertMode)
            {
                if (plan.Options.NandErase || commands.Any(x => x.CommandType == SamsungFlashCommandType.NandErase))
                    blocked.Add("NAND Erase Faz 8B-1 kapsaminda kapali.");
            }
            if (plan.RiskLevel == SamsungFlashRiskLevel.Critical && !expertMode)
                blocked.Add("Critical risk seviyesinde external preview calistirilabilir olarak isaretlenmez.");
            // A null checklist also counts as incomplete, because null is not equal to true.
            if (snapshot == null || snapshot.Checklist?.IsComplete != true)
                blocked.Add("Safety checklist tamamlanmadan preview runnable gorunmez.");

            // Distinct drops repeated reasons, for example a preflight reason that matches one
            // added here. When nothing is blocked, any BlockedReason already on the preview stays
            // unchanged.
            if (blocked.Count > 0)
                preview.BlockedReason = string.Join(" ", blocked.Distinct());
        }
    }
}
