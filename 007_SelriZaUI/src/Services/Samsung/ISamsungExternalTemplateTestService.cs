using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.Linq;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungExternalTemplateTestService, the program's implementation.</summary>
public interface ISamsungExternalTemplateTestService
{
    IReadOnlyList<SamsungExternalTemplateTestResult> RunTemplateChecks(SamsungExternalEngineProfile profile, ISamsungExternalArgumentEscaper argumentEscaper);
}
