/*
 * Builds a runtime copy of the Tesseract OCR executable under runtimeRoot. For the first candidate
 * path that exists, it copies the executable, the DLLs in the same folder and a language data
 * folder, and makes sure a non-empty eng.traineddata ends up in the runtime tessdata folder. If no
 * source has that file, it is restored from an embedded resource. Resolve returns the runtime
 * executable and data folder. It returns an empty pair when no candidate exists, and throws with
 * the last failure when every existing candidate failed. A static lock lets only one thread at a
 * time prepare the shared runtime folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelriZa.Apple.Services;

internal static class TesseractRuntimeResolver
{
    /// <summary>
    /// Manifest resource name of the embedded eng.traineddata, used only by RestoreEnglishData.
    /// </summary>
    internal const string EnglishResource = "SelriZa.Ocr.eng.traineddata";
    /// <summary>
    /// Serializes Resolve calls within this process, since they all write to the same runtime
    /// folder.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Checks the directories in the given order, dropping duplicates without regard to case.
    /// Returns the first one holding a non-empty eng.traineddata, or null.
    /// </summary>
    internal static string FindEnglishData(IEnumerable<string> directories)
    {
        return directories
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(HasEnglishData);
    }

    internal static bool HasEnglishData(string directory)
    {
        try
        {
            var file = new FileInfo(Path.Combine(directory, "eng.traineddata"));
            // Only a missing/empty file counts as absent.
            return file is { Exists: true, Length: > 0 };
        }
        catch (IOException)
        {
            // An unreadable directory counts as having no data, so the search goes on to the next
            // candidate.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the native executable together with the packaged runtime libraries.
    /// </summary>
    internal static (string ExecutablePath, string TessDataDirectory) Resolve(
        IEnumerable<string> executablePaths,
        IEnumerable<string> dataDirectories,
        string runtimeRoot)
    {
        // Held for the whole copy, so two callers never copy into the same runtime files at once.
        lock (Gate)
        {
            // Turned into an array once, because it is enumerated again for every executable
            // candidate.
            var sourceDataDirectories = dataDirectories.ToArray();
            Exception? lastFailure = null;
            foreach (var path in executablePaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(path))
                    continue;
                try
                {
                    var executableDirectory = Path.GetDirectoryName(path)!;
                    // Search order is the executable's own tessdata folder, then the caller's
                    // folders, then the runtime tessdata folder itself.
                    var dataDirectory = FindEnglishData([
                        Path.Combine(executableDirectory, "tessdata"),
                        .. sourceDataDirectories,
                        Path.Combine(runtimeRoot, "tessdata")
                    ]);

                    Directory.CreateDirectory(runtimeRoot);
                    var runtimeTesseract = Path.Combine(runtimeRoot, "tesseract.exe");
                    var runtimeDataRoot = Path.Combine(runtimeRoot, "tessdata");
                    Directory.CreateDirectory(runtimeDataRoot);
                    // Copies the executable under the fixed name tesseract.exe. A copy that is
                    // already current is left alone.
                    CopyIfNeeded(path, runtimeTesseract);

                    // Only DLLs directly in the executable's folder are copied. Subfolders are not
                    // searched.
                    foreach (var dll in Directory.GetFiles(executableDirectory, "*.dll"))
                        CopyIfNeeded(dll, Path.Combine(runtimeRoot, Path.GetFileName(dll)));
                    // Copies every file in the chosen data folder, so any other language files
                    // come along as well.
                    if (dataDirectory is not null)
                        foreach (var data in Directory.GetFiles(dataDirectory))
                            CopyIfNeeded(data, Path.Combine(runtimeDataRoot, Path.GetFileName(data)));
                    // Checked again after the restore. A resource that writes an empty file still
                    // ends in the exception below.
                    if (!HasEnglishData(runtimeDataRoot))
                        RestoreEnglishData(runtimeDataRoot);
                    if (!HasEnglishData(runtimeDataRoot))
                        throw new InvalidOperationException("Tesseract dil dosyasi hazirlanamadi: " + Path.Combine(runtimeDataRoot, "eng.traineddata"));
                    return (runtimeTesseract, runtimeDataRoot);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    lastFailure = ex;
                }
            }
            // Reached only when at least one candidate existed and every one of them failed.
            if (lastFailure is not null)
                throw new InvalidOperationException("OCR dosyalari hazirlanamadi. Programin Tools/Tesseract klasorunu tam paketle guncelleyin veya orijinal TXT/IPS kaydini secin. Ayrinti: " + lastFailure.Message, lastFailure);
            // No candidate path existed, so callers get empty strings rather than an exception.
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Throws when the embedded resource is absent. Writes to a unique temporary file and then
    /// moves it over the destination, so eng.traineddata is never left half-written.
    /// </summary>
    private static void RestoreEnglishData(string directory)
    {
        using var stream = typeof(TesseractRuntimeResolver).Assembly.GetManifestResourceStream(EnglishResource)
            ?? throw new InvalidOperationException("Paket icindeki eng.traineddata yedegi bulunamadi.");
        var destination = Path.Combine(directory, "eng.traineddata");
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = File.Create(temporary))
            {
                stream.CopyTo(output);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // Deletes the temporary file if the copy or the move failed before it was renamed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Skips the copy when both paths resolve to the same file, ignoring case. Also skips it when
    /// the destination has the same length and is not older than the source. After a copy, the
    /// destination gets the source's timestamp, so the next call sees the two as matching and
    /// skips.
    /// </summary>
    private static void CopyIfNeeded(string source, string destination)
    {
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            return;
        var sourceInfo = new FileInfo(source);
        var destinationInfo = new FileInfo(destination);
        if (destinationInfo.Exists && destinationInfo.Length == sourceInfo.Length && destinationInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc)
            return;
        File.Copy(source, destination, overwrite: true);
        File.SetLastWriteTimeUtc(destination, sourceInfo.LastWriteTimeUtc);
    }
}
