using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.IO;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFlashCommandPlanBuilder, the program's implementation.</summary>
public interface ISamsungFlashCommandPlanBuilder
{
    IReadOnlyList<SamsungFlashCommand> Build(SamsungFlashPlan plan);
}
