using SelriZa.UI.Models.Samsung;
using System.Diagnostics;
using System.Text.Json;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFlashEngineResolver, the program's implementation.</summary>
public interface ISamsungFlashEngineResolver
{
    SamsungResolvedEngine Resolve(string? typedPath);
}
