using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungExternalCommandValidationService, the program's implementation.</summary>
public interface ISamsungExternalCommandValidationService
{
    void ValidatePreviewScope( SamsungExternalCommandPreview preview, SamsungFlashPlan plan, IReadOnlyList<SamsungFlashCommand> commands, SamsungFlashConfirmationSnapshot? snapshot);
}
