using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungExternalCommandBuilder, the program's implementation.</summary>
public interface ISamsungExternalCommandBuilder
{
    SamsungExternalCommandPreview BuildPreview( SamsungExternalEngineOptions options, SamsungFlashPlan plan, IReadOnlyList<SamsungFlashCommand> commands, SamsungFlashConfirmationSnapshot? snapshot);
}
