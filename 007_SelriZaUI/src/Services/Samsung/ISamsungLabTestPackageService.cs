using SelriZa.UI.Models.Samsung;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungLabTestPackageService, the program's implementation.</summary>
public interface ISamsungLabTestPackageService
{
    Task<SamsungLabTestPackageResult> SaveAsync(SamsungLabTestPackage package, CancellationToken cancellationToken);
}
