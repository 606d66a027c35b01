using System.Diagnostics;
using System.Text;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Reads the text of a panic screenshot or photo with the local tesseract OCR program
/// (Tools/Tesseract beside the program, its Windows install folder, or PATH), prepared by
/// TesseractRuntimeResolver.
/// </summary>
public class ApplePanicImageOcrService
{
    private const int TimeoutMs = 60000;

    public async Task<ApplePanicVisionReadResult> ExtractTextAsync(string imagePath)
    {
        var result = new ApplePanicVisionReadResult { SourceImagePath = imagePath ?? string.Empty };
        if (!File.Exists(imagePath))
        {
            result.ErrorMessage = "Resim dosyasi bulunamadi.";
            return result;
        }

        try
        {
            var (executable, tessData) = TesseractRuntimeResolver.Resolve(ExecutableCandidates(), DataCandidates(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "Tesseract"));
            if (string.IsNullOrWhiteSpace(executable))
            {
                result.ErrorMessage = "Tesseract OCR bulunamadi. Programin Tools/Tesseract klasorunu ekleyin veya orijinal TXT/IPS kaydini secin.";
                return result;
            }

            var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
            foreach (var argument in new[] { imagePath, "stdout", "--tessdata-dir", tessData, "-l", "eng" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeoutMs);
            await process.WaitForExitAsync(timeout.Token);
            result.ExtractedText = (await output).Trim();
            result.Success = process.ExitCode == 0 && result.ExtractedText.Length > 0;
            if (!result.Success)
                result.ErrorMessage = "OCR basarisiz; metin cikarilamadi. " + (await error).Trim();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            result.Success = false;
            result.ErrorMessage = "OCR basarisiz: " + ex.Message;
        }

        return result;
    }

    private static IEnumerable<string> ExecutableCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "Tools", "Tesseract", "tesseract.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR", "tesseract.exe");
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            yield return Path.Combine(folder, "tesseract.exe");
            yield return Path.Combine(folder, "tesseract");
        }
    }

    private static IEnumerable<string> DataCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "Tools", "Tesseract", "tessdata");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR", "tessdata");
        if (Environment.GetEnvironmentVariable("TESSDATA_PREFIX") is { Length: > 0 } prefix)
            yield return prefix;
    }
}
