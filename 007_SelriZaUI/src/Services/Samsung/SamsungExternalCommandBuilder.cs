/*
 * Assembles a preview of an external flash engine's command line from a Samsung flash plan,
 * without running it. BuildPreview maps the BL, AP, CP and CSC files to named arguments and
 * escapes them into a display string. It then attaches the preflight service's result and the
 * template test results, and lets the validation service fill in the blocked reason. Each
 * collaborator can be injected; any left null falls back to its default implementation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung
{
    public class SamsungExternalCommandBuilder : ISamsungExternalCommandBuilder
    {
        private readonly ISamsungExternalCommandValidationService _validationService;
        private readonly ISamsungExternalArgumentEscaper _argumentEscaper;
        private readonly ISamsungExternalPreflightService _preflightService;
        private readonly ISamsungExternalTemplateTestService _templateTestService;

        public SamsungExternalCommandBuilder(
            ISamsungExternalCommandValidationService? validationService = null,
            ISamsungExternalArgumentEscaper? argumentEscaper = null,
            ISamsungExternalPreflightService? preflightService = null,
            ISamsungExternalTemplateTestService? templateTestService = null)
        {
            _validationService = validationService ?? new SamsungExternalCommandValidationService();
            _argumentEscaper = argumentEscaper ?? new SamsungExternalArgumentEscaper();
            _preflightService = preflightService ?? new SamsungExternalPreflightService();
            _templateTestService = templateTestService ?? new SamsungExternalTemplateTestService();
        }

        /// <summary>
        /// OperationId reuses the confirmation snapshot's id when there is one, so preview and
        /// confirmation share it; otherwise it is a fresh GUID in "N" format, 32 hex digits with no
        /// hyphens. IsRunnableInCurrentPhase is always false here.
        /// </summary>
        public SamsungExternalCommandPreview BuildPreview(
            SamsungExternalEngineOptions options,
            SamsungFlashPlan plan,
            IReadOnlyList<SamsungFlashCommand> commands,
            SamsungFlashConfirmationSnapshot? snapshot)
        {
            var preview = new SamsungExternalCommandPreview
            {
                OperationId = snapshot?.OperationId ?? Guid.NewGuid().ToString("N"),
                Profile = options.Profile,
                EngineExecutablePath = options.ExecutablePath,
                WorkingDirectory = options.WorkingDirectory,
                IsRunnableInCurrentPhase = false,
                CreatedAt = DateTime.Now
            };

            // Order values 1 to 4 fix the final token order, since BuildEscapedArguments sorts by
            // Order rather than by insertion. Only AP is marked required. A missing AP adds
            // neither an argument nor a warning here.
            AddSlotArgument(preview, 1, options.Profile.BlArgumentName, plan.Package.GetFile(SamsungFirmwareSlot.BL), isRequired: false);
            AddSlotArgument(preview, 2, options.Profile.ApArgumentName, plan.Package.GetFile(SamsungFirmwareSlot.AP), isRequired: true);
            AddSlotArgument(preview, 3, options.Profile.CpArgumentName, plan.Package.GetFile(SamsungFirmwareSlot.CP), isRequired: false);
            AddSlotArgument(preview, 4, options.Profile.HomeCscArgumentName, plan.Package.GetFile(SamsungFirmwareSlot.CSC), isRequired: false);
            // Must run after the four AddSlotArgument calls, because it reads preview.Arguments.
            BuildEscapedArguments(preview);

            // With a blank executable path, a placeholder is escaped and shown in its place, so
            // the display line always starts with an engine token.
            preview.ArgumentsMaskedForDisplay = _argumentEscaper.Escape(string.IsNullOrWhiteSpace(preview.EngineExecutablePath) ? "<external-engine.exe>" : preview.EngineExecutablePath) + " " + string.Join(" ", preview.EscapedArguments);
            // Counts escaped tokens, not files: two per argument, so BL plus AP gives 4.
            preview.RawArgumentCount = preview.EscapedArguments.Count;
            preview.PreflightResult = _preflightService.Validate(options, plan, commands, snapshot);
            preview.CrossCheckResult = preview.PreflightResult.CrossCheckResult;
            preview.ReadyForNextPhase = preview.PreflightResult.ReadyForNextPhase;
            preview.ReadyForRealFlashCandidate = preview.PreflightResult.ReadyForRealFlashCandidate;
            foreach (var warning in preview.PreflightResult.Warnings)
                preview.Warnings.Add(warning);
            foreach (var result in _templateTestService.RunTemplateChecks(preview.Profile, _argumentEscaper))
                preview.TemplateTestResults.Add(result);
            // Runs last because it reads PreflightResult, which is set above.
            _validationService.ValidatePreviewScope(preview, plan, commands, snapshot);
            // Fallback text applies only when the validation service leaves BlockedReason blank.
            if (string.IsNullOrWhiteSpace(preview.BlockedReason))
                preview.BlockedReason = "Faz 8B-3 guvenlik modu: engine-specific mapping on kontrolu tamamlandi, gercek flash calistirilmaz.";
            return preview;
        }

        /// <summary>
        /// A null file adds a warning only for optional slots and returns before any argument or
        /// mapping is added.
        /// </summary>
        private static void AddSlotArgument(SamsungExternalCommandPreview preview, int order, string name, SamsungFirmwareFile? file, bool isRequired)
        {
            if (file == null)
            {
                if (!isRequired)
                    preview.Warnings.Add(name + " dosyasi secilmedi.");
                return;
            }
            // A HOME_CSC-named argument given a plain CSC file is renamed to "CSC", and the
            // mapping below records it under that name.
            if (name.Contains("HOME_CSC", StringComparison.OrdinalIgnoreCase) && !file.IsHomeCsc)
            {
                preview.Warnings.Add("CSC slotunda HOME_CSC yerine normal CSC secili.");
                name = "CSC";
            }
            preview.Arguments.Add(new SamsungExternalCommandArgument { Order = order, Name = name, Value = file.FilePath, IsFilePath = true, IsRequired = isRequired });
            // In scope means BL, AP, CP, or CSC only when the file is a home CSC. A plain CSC gets
            // the blocked message instead of the "slot -> name" text.
            preview.SlotMappings.Add(new SamsungExternalSlotMapping
            {
                Slot = file.Slot,
                SlotName = file.Slot.ToString(),
                ArgumentName = name,
                FilePath = file.FilePath,
                IsHomeCsc = file.IsHomeCsc,
                IsSupportedInCurrentScope = file.Slot is SamsungFirmwareSlot.BL or SamsungFirmwareSlot.AP or SamsungFirmwareSlot.CP || (file.Slot == SamsungFirmwareSlot.CSC && file.IsHomeCsc),
                Message = file.Slot == SamsungFirmwareSlot.CSC && !file.IsHomeCsc ? "Normal CSC blocked; ilk gercek test kapsami HOME_CSC." : $"{file.Slot} -> {name}"
            });
        }

        /// <summary>
        /// Each argument becomes two tokens escaped separately: the profile prefix joined to the
        /// name, then the value. A prefix "--" and the name "AP" give "--AP" followed by the
        /// escaped path.
        /// </summary>
        private void BuildEscapedArguments(SamsungExternalCommandPreview preview)
        {
            foreach (var argument in preview.Arguments.OrderBy(x => x.Order))
            {
                preview.EscapedArguments.Add(_argumentEscaper.Escape(preview.Profile.SlotArgumentPrefix + argument.Name));
                preview.EscapedArguments.Add(_argumentEscaper.Escape(argument.Value));
            }
        }
    }
}
