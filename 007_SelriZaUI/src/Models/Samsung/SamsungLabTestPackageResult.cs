/*
 * Reports whether building a lab test package succeeded, with the package path, a separate SHA-256
 * file path, the package's SHA-256 and a message; CreatedAt uses local time.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungLabTestPackageResult
{
    public bool Success { get; set; }
    public string PackagePath { get; set; } = string.Empty;
    public string Sha256Path { get; set; } = string.Empty;
    public string PackageSha256 { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Message { get; set; } = string.Empty;
}
