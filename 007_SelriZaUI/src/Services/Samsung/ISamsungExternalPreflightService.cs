using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public interface ISamsungExternalPreflightService
{
    SamsungExternalPreflightResult Validate(SamsungExternalEngineOptions options, SamsungFlashPlan plan, IReadOnlyList<SamsungFlashCommand> commands, SamsungFlashConfirmationSnapshot? snapshot);
}
