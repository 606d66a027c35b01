/*
 * Never reads the image. It returns an already completed failed result with a fixed error message,
 * keeping the given path, or an empty string when the path is null.
 */
using System.Threading.Tasks;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicVisionReaderService
{
    public Task<ApplePanicVisionReadResult> ReadAsync(string imagePath)
    {
        return Task.FromResult(new ApplePanicVisionReadResult
        {
            Success = false,
            SourceImagePath = imagePath ?? string.Empty,
            ErrorMessage = "Gorsel-anlama API devre disi. Ucretsiz lokal OCR kullaniliyor.",
            IsFallbackUsed = false
        });
    }
}
