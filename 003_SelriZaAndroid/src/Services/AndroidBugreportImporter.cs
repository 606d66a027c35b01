/*
 * Turns an Android bugreport in a .txt or .zip file into an AndroidAdbSnapshot. ImportAsync checks
 * the extension and size and hashes the stored file with SHA-256. It then reads either the text
 * file or the zip's single root bugreport*.txt entry through ReadBoundedAsync, which caps the
 * bytes it reads. Parse rejects text without bugreport markers or with more than one product
 * model, then routes lines into named sections by their header lines. It builds one read per
 * collector command and passes the snapshot to the analyzer.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Android.Models;
using SelriZa.Device;

namespace SelriZa.Android.Services;

public static class AndroidBugreportImporter
{
    /// <summary>
    /// Byte limits: 32 MiB for text, 128 MiB for a zip.
    /// </summary>
    public const int MaxTextBytes = 32 * 1024 * 1024, MaxZipBytes = 128 * 1024 * 1024;
    public static async Task<AndroidAdbSnapshot> ImportAsync(string path, CancellationToken ct)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length == 0) throw new InvalidDataException("Bugreport dosyası boş veya bulunamadı.");
        var isZip = file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
        if (!isZip && !file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("TXT veya ZIP bugreport seçin.");
        // For a zip this limits only the compressed file; the extracted entry is limited
        // separately below.
        if (file.Length > (isZip ? MaxZipBytes : MaxTextBytes)) throw new InvalidDataException("Dosya boyut sınırını aşıyor (TXT 32 MB, ZIP 128 MB).");
        await using var input = file.OpenRead();
        var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, ct));
        // Hashing reads the stream to its end, so it is rewound before the content is read; the
        // hash covers the stored bytes, which for a zip means the archive rather than the text.
        input.Position = 0;
        string text;
        // Only root-level entries (no '/' or '\' in FullName) named bugreport*.txt count, and
        // Take(2) is enough to tell one match from several. leaveOpen is true because input is
        // disposed by its own using.
        if (isZip) { using var zip=new ZipArchive(input,ZipArchiveMode.Read,true); var matches=zip.Entries.Where(e=>!e.FullName.Contains('/')&&!e.FullName.Contains('\\')&&e.Name.StartsWith("bugreport",StringComparison.OrdinalIgnoreCase)&&e.Name.EndsWith(".txt",StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (matches.Length != 1) throw new InvalidDataException("ZIP içinde tek bir ana bugreport*.txt bulunmalı. Birden çok cihaz raporu birleştirilmez.");
            // This is the uncompressed size the archive declares; ReadBoundedAsync still enforces
            // the limit while reading.
            if (matches[0].Length > MaxTextBytes) throw new InvalidDataException("ZIP içindeki ana rapor 32 MB sınırını aşıyor.");
            await using var data = matches[0].Open(); text = await ReadBoundedAsync(data, ct); }
        else text = await ReadBoundedAsync(input, ct);
        return Parse(text,file.Name,hash,ct);
    }
    private static async Task<string> ReadBoundedAsync(Stream stream, CancellationToken ct)
    {
        using var output=new MemoryStream(); var buffer=new byte[16*1024]; int read;
        // The check runs before each write, so the buffer never exceeds MaxTextBytes: with 32 MiB
        // already buffered, even a 1-byte read throws.
        while((read=await stream.ReadAsync(buffer,ct))>0){ if(output.Length+read>MaxTextBytes) throw new InvalidDataException("Açılan rapor boyut sınırını aşıyor."); await output.WriteAsync(buffer.AsMemory(0,read),ct); }
        output.Position=0; using var reader=new StreamReader(output,Encoding.UTF8,true); return await reader.ReadToEndAsync(ct);
    }
    public static AndroidAdbSnapshot Parse(string text,string name,string hash="",CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested(); if(text.Length>MaxTextBytes) throw new InvalidDataException("Rapor boyut sınırını aşıyor.");
        // Some line must start with a dumpstate, service-dump, log or property marker; the
        // one-second timeout bounds regex time on large input.
        if (!Regex.IsMatch(text, @"(?im)^\s*(?:==\s*dumpstate|DUMP OF SERVICE |------\s*(?:SYSTEM LOG|KERNEL LOG|SYSTEM PROPERTIES)|\[ro\.product\.model\])", RegexOptions.None, TimeSpan.FromSeconds(1))) throw new InvalidDataException("Android bugreport yapısı tanınmadı. Eğitim posteri veya serbest metin cihaz kanıtı olarak alınmaz.");
        // Repeats of one model are fine; a second distinct model (case-insensitive) is rejected.
        if (Regex.Matches(text, @"(?m)^\s*\[ro\.product\.model\]:\s*\[(?<v>[^\]\r\n]+)\]", RegexOptions.None, TimeSpan.FromSeconds(1)).Select(m => m.Groups["v"].Value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() > 1) throw new InvalidDataException("Birden çok cihaz modeli içeren rapor birleştirilemez.");
        var snap=new AndroidAdbSnapshot{Source="Bugreport içe aktarımı: "+Path.GetFileName(name),SourceHash=hash};
        var sections=new Dictionary<string,StringBuilder>();
        var truncated=new HashSet<string>();
        string? current=null;
        var identity=new StringBuilder();
        using var reader=new StringReader(text); string? line;
        while((line=reader.ReadLine())!=null)
        {
            ct.ThrowIfCancellationRequested();
            line=line.TrimStart();
            // Identity lines are collected regardless of the current section, up to 128 K
            // characters; lines past that are dropped without a truncation flag.
            if(line.StartsWith("[ro.product.",StringComparison.Ordinal)||line.StartsWith("[ro.build.version.release]",StringComparison.Ordinal)||line.StartsWith("[ro.boot.bootreason]",StringComparison.Ordinal)||line.StartsWith("[sys.boot_completed]",StringComparison.Ordinal)||line.StartsWith("[sys.boot.",StringComparison.Ordinal)){ if(identity.Length+line.Length<128*1024) identity.AppendLine(line); }
            if(line.StartsWith("------",StringComparison.Ordinal)||line.StartsWith("DUMP OF SERVICE ",StringComparison.Ordinal)){
                // Every header line ends the previous section, so content under an unrecognised
                // header is skipped, and the header itself is never stored.
                current=null; var low=line.ToLowerInvariant();
                if(low.StartsWith("dump of service battery:")) current="Battery";
                else if(low.StartsWith("dump of service thermalservice:")) current="Thermal";
                else if(low.StartsWith("dump of service usb:")) current="USB";
                else if(low.Contains("system log (")||low.Contains("main log (")||low.Contains("events log (")) current="Logcat";
                else if(low.Contains("kernel log (")) current="Kernel";
                else if(low.Contains("memory info (")) current="Memory";
                else if(low.Contains("disk free (")) current="Storage";
                continue;
            }
            if(current!=null){
                if(!sections.TryGetValue(current,out var s)) sections[current]=s=new StringBuilder();
                // A line that would push the section past 128 K characters is dropped and the
                // section is flagged truncated; a later, shorter line can still fit.
                if(s.Length+line.Length+1<=128*1024) s.AppendLine(line); else truncated.Add(current);
            }
        }
        snap.Reads.Add(new AndroidAdbRead("Identity",identity.Length>0?AndroidReadStatus.Read:AndroidReadStatus.Unavailable,identity.ToString(),"",false));
        // Sections with non-blank text are classified as if read with exit code 0; command names
        // the parser never produces always end up Unavailable.
        foreach(var (section,_) in AndroidAdbEvidenceCollector.Commands.Where(c=>c.Name!="Identity")){var read=sections.TryGetValue(section,out var s)&&!string.IsNullOrWhiteSpace(s.ToString())?AndroidEvidenceProcessRunner.Classify(section,0,s.ToString(),"",truncated.Contains(section)): new AndroidAdbRead(section,AndroidReadStatus.Unavailable,"","Bu bölüm raporda bulunamadı.",false); snap.Reads.Add(read);}
        AndroidAdbEvidenceAnalyzer.Analyze(snap);
        return snap;
    }
}
