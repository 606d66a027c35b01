/*
 * Inspects a single firmware archive in the background and reports its MD5 state, the tar entries
 * and the known partition images it finds. The MD5 check runs first and hashes every byte before
 * the trailing hex digest. Next, the tar walk reads each 512-byte header, records the entry and
 * skips past the padded content. All failures, including cancellation, end up as text in the
 * result instead of being thrown, and the elapsed time is always filled in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class SamsungFirmwareArchiveAnalyzerService : ISamsungFirmwareArchiveAnalyzerService
{
    private const int TarBlockSize = 512;
    /// <summary>
    /// Files of 3 GiB (3,221,225,472 bytes) or more are flagged as large.
    /// </summary>
    private const long LargeFileThresholdBytes = 3L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Entry names are compared by base name only, ignoring case, so a/b/BOOT.IMG matches boot.img.
    /// </summary>
    private static readonly HashSet<string> KnownPartitionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "boot.img",
        "recovery.img",
        "system.img",
        "vendor.img",
        "product.img",
        "odm.img",
        "modem.bin",
        "sboot.bin",
        "cm.bin",
        "vbmeta.img",
        "dtbo.img",
        "super.img",
        "userdata.img",
        "cache.img",
        "hidden.img",
        "param.bin",
        "up_param.bin"
    };

    /// <summary>
    /// Task.Run with the token returns a cancelled task if cancellation happens before the work
    /// starts. After the work has started, cancellation is reported through the result's Error
    /// instead.
    /// </summary>
    public Task<SamsungFirmwareArchiveAnalysis> AnalyzeAsync(SamsungFirmwareFile file, CancellationToken cancellationToken)
    {
        return Task.Run(() => Analyze(file, cancellationToken), cancellationToken);
    }

    private static SamsungFirmwareArchiveAnalysis Analyze(SamsungFirmwareFile file, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new SamsungFirmwareArchiveAnalysis
        {
            Slot = file.Slot,
            FilePath = file.FilePath,
            FileName = file.FileName,
            FileSizeBytes = file.SizeBytes,
            IsLargeFile = file.SizeBytes >= LargeFileThresholdBytes
        };

        try
        {
            if (!File.Exists(file.FilePath))
            {
                result.Error = "Arşiv dosyası bulunamadı.";
                return result;
            }

            // This uses the size recorded on the input file object, not the current length on
            // disk.
            if (file.SizeBytes <= 0)
            {
                result.Error = "Arşiv dosya boyutu 0.";
                return result;
            }

            // The MD5 step reads the whole hashed prefix before the tar walk begins, so large
            // files are read twice.
            result.Md5 = ValidateMd5Tail(file.FilePath, cancellationToken);
            ReadTarEntries(result, cancellationToken);
            // The archive counts as readable as soon as one header has been parsed, even if a
            // later entry triggered a size warning.
            result.IsReadable = result.Entries.Count > 0;
            if (!result.IsReadable && string.IsNullOrWhiteSpace(result.Error))
            {
                result.Warning = "Arşiv içeriği okunamadı veya boş görünüyor.";
            }
        }
        catch (OperationCanceledException)
        {
            result.Error = "Arşiv analizi iptal edildi.";
        }
        catch (Exception ex)
        {
            result.Error = "Arşiv okunamadı: " + ex.Message;
        }
        finally
        {
            stopwatch.Stop();
            result.AnalysisDuration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Walks the archive as a tar file. It stops at the end of the file, at an all-zero block, at a
    /// header with a blank name, or when an entry would run past the end of the file.
    /// </summary>
    private static void ReadTarEntries(SamsungFirmwareArchiveAnalysis result, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(result.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[TarBlockSize];

        while (stream.Position + TarBlockSize <= stream.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = ReadExact(stream, header, TarBlockSize);
            if (read < TarBlockSize)
            {
                break;
            }

            if (IsZeroBlock(header))
            {
                break;
            }

            if (!TryReadEntryName(header, out var entryName))
            {
                break;
            }

            // Uses the ustar layout: the size is 12 octal bytes at offset 124, the name is 100
            // bytes at offset 0, and the prefix is 155 bytes at offset 345.
            var entrySize = ParseOctal(header, 124, 12);
            var baseName = Path.GetFileName(entryName.Replace('\\', '/'));
            var isKnownPartition = KnownPartitionNames.Contains(baseName);
            result.Entries.Add(new SamsungFirmwareArchiveEntry
            {
                Name = entryName,
                SizeBytes = entrySize,
                IsKnownPartition = isKnownPartition
            });

            // Partition names are kept without duplicates, ignoring case, in the order and
            // spelling in which they were first seen.
            if (isKnownPartition && !result.PartitionNames.Contains(baseName, StringComparer.OrdinalIgnoreCase))
            {
                result.PartitionNames.Add(baseName);
            }

            // Content is padded to whole blocks: a 1000-byte entry skips 1024 bytes, and a 0-byte
            // entry skips nothing.
            var contentSize = RoundUpToTarBlock(entrySize);
            // The entry has already been added, so it stays in the list even when this bounds
            // check stops the walk.
            if (contentSize < 0 || stream.Position + contentSize > stream.Length)
            {
                result.Warning = "Arşiv entry boyutu beklenen sınırların dışında.";
                break;
            }

            stream.Seek(contentSize, SeekOrigin.Current);
        }
    }

    /// <summary>
    /// Only .tar.md5 files are checked, and only if they are at least 64 bytes long. The method
    /// takes the last run of 32 hex characters in the final 4096 bytes and hashes everything before
    /// it. Example: in a 10,000-byte file the tail starts at 5904; a match at index 4000 gives
    /// offset 9904, so the first 9904 bytes are hashed.
    /// </summary>
    private static SamsungMd5ValidationResult ValidateMd5Tail(string filePath, CancellationToken cancellationToken)
    {
        var result = new SamsungMd5ValidationResult
        {
            IsTarMd5 = filePath.EndsWith(".tar.md5", StringComparison.OrdinalIgnoreCase)
        };

        if (!result.IsTarMd5)
        {
            result.Message = ".tar dosyası; MD5 kuyruğu beklenmedi.";
            return result;
        }

        var length = new FileInfo(filePath).Length;
        if (length < 64)
        {
            result.Message = "MD5 kuyruğu için dosya çok küçük.";
            return result;
        }

        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var tailLength = (int)Math.Min(4096, length);
            stream.Seek(-tailLength, SeekOrigin.End);
            var tail = new byte[tailLength];
            _ = stream.Read(tail, 0, tail.Length);

            var tailText = Encoding.ASCII.GetString(tail);
            // A longer hex run also matches, and taking the last match picks the run closest to
            // the end of the file.
            var matches = Regex.Matches(tailText, @"[a-fA-F0-9]{32}");
            if (matches.Count == 0)
            {
                result.Message = "MD5 kuyruğu beklenen formatta bulunamadı.";
                return result;
            }

            var match = matches[^1];
            // Turns the match index inside the tail into an absolute file offset, so the hash
            // stops exactly where the digest text begins.
            var hashStartOffset = length - tailLength + match.Index;
            result.ExpectedHash = match.Value.ToLowerInvariant();
            result.WasChecked = true;

            using var prefixStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var md5 = MD5.Create();
            var hashBytes = ComputeHashForPrefix(prefixStream, hashStartOffset, md5, cancellationToken);
            result.ActualHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
            result.IsValid = string.Equals(result.ExpectedHash, result.ActualHash, StringComparison.OrdinalIgnoreCase);
            result.Message = result.IsValid ? "MD5 doğrulandı." : "MD5 doğrulaması başarısız.";
        }

        return result;
    }

    /// <summary>
    /// Feeds the first length bytes to the algorithm in 1 MiB chunks and stops early if the stream
    /// ends. TransformFinalBlock must run before Hash can be read.
    /// </summary>
    private static byte[] ComputeHashForPrefix(FileStream stream, long length, HashAlgorithm algorithm, CancellationToken cancellationToken)
    {
        var buffer = new byte[1024 * 1024];
        var remaining = length;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var toRead = (int)Math.Min(buffer.Length, remaining);
            var read = stream.Read(buffer, 0, toRead);
            if (read <= 0)
            {
                break;
            }

            algorithm.TransformBlock(buffer, 0, read, null, 0);
            remaining -= read;
        }

        algorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return algorithm.Hash ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Fails on a blank name, which the tar walk treats as the end of the archive. A non-blank
    /// ustar prefix is joined to the name with a single slash.
    /// </summary>
    private static bool TryReadEntryName(byte[] header, out string name)
    {
        name = ReadNullTerminatedAscii(header, 0, 100);
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var prefix = ReadNullTerminatedAscii(header, 345, 155);
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            name = prefix.TrimEnd('/') + "/" + name;
        }

        return true;
    }

    /// <summary>
    /// Reads up to the first zero byte or the end of the field, whichever comes first, and trims
    /// surrounding whitespace.
    /// </summary>
    private static string ReadNullTerminatedAscii(byte[] buffer, int offset, int count)
    {
        int end = offset;
        var maxEnd = offset + count;
        while (end < maxEnd && buffer[end] != 0)
        {
            end++;
        }

        return Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
    }

    /// <summary>
    /// Parsing stops at the first non-octal character; a blank field gives 0. Example: 00000001750
    /// gives 1×512 + 7×64 + 5×8 + 0 = 1000.
    /// </summary>
    private static long ParseOctal(byte[] buffer, int offset, int count)
    {
        var text = ReadNullTerminatedAscii(buffer, offset, count).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        long value = 0;
        foreach (var c in text)
        {
            if (c is < '0' or > '7')
            {
                break;
            }

            value = (value * 8) + (c - '0');
        }

        return value;
    }

    /// <summary>
    /// Rounds up to a multiple of 512, so 1 becomes 512 and 512 stays 512. Zero and negative input
    /// give 0.
    /// </summary>
    private static long RoundUpToTarBlock(long value)
    {
        if (value <= 0)
        {
            return 0;
        }

        return ((value + TarBlockSize - 1) / TarBlockSize) * TarBlockSize;
    }

    private static bool IsZeroBlock(byte[] block)
    {
        return block.All(x => x == 0);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the count is filled. At
    /// end of stream it returns a shorter count.
    /// </summary>
    private static int ReadExact(Stream stream, byte[] buffer, int count)
    {
        int offset = 0;
        while (offset < count)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read <= 0)
            {
                break;
            }

            offset += read;
        }

        return offset;
    }
}
