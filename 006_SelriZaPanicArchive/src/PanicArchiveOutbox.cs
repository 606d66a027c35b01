/*
 * Stores panic report payloads on disk as gzip-compressed JSON files, one folder per owner, and
 * later hands them to a caller-supplied sender. The folder name is the SHA-256 hex of the trimmed
 * token. EnqueueAsync and FlushAsync share a one-slot semaphore, so a write and a flush on the
 * same instance never overlap. Enqueue writes a temporary file and then moves it into place, and
 * flush deletes a file only after the send callback returns true.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelriZa.PanicArchive;
/// <summary>
/// MaxReportBytes limits the UTF-8 byte count of ReportText, not its character count.
/// </summary>
public sealed record PanicArchivePayload{ public const int MaxReportBytes=8*1024*1024; public Guid Id{get;init;}=Guid.NewGuid(); public DateTimeOffset AnalyzedAtUtc{get;init;}=DateTimeOffset.UtcNow; public string ClientVersion{get;init;}=""; public string SourceType{get;init;}=""; public string FileName{get;init;}=""; public string DeviceModel{get;init;}=""; public string Category{get;init;}=""; public string Summary{get;init;}=""; public string ReportText{get;init;}=""; }
public sealed class PanicArchiveOutbox { readonly string _root; readonly SemaphoreSlim _gate=new(1); public PanicArchiveOutbox(string root){_root=Path.GetFullPath(root);} static string Owner(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim()))).ToLowerInvariant();
 /// <summary>
 /// A payload whose Id already has a file is skipped silently. The quota of 500 files or 64 MiB
 /// counts files across all owner folders. Size is checked again after compression: 63 MiB queued
 /// plus a 2 MiB temp file throws, and the finally block removes the temp file.
 /// </summary>
 public async Task EnqueueAsync(PanicArchivePayload payload,string token){ if(string.IsNullOrWhiteSpace(token))throw new InvalidOperationException("Panic arşivi için lisans oturumu bulunamadı."); if(payload.Id==Guid.Empty||string.IsNullOrWhiteSpace(payload.ReportText)||Encoding.UTF8.GetByteCount(payload.ReportText)>PanicArchivePayload.MaxReportBytes)throw new InvalidDataException("Rapor boş veya 8 MiB sınırını aşıyor; metin kesilmedi."); await _gate.WaitAsync();try{string d=Path.Combine(_root,Owner(token));Directory.CreateDirectory(d);string f=Path.Combine(d,payload.Id.ToString("N")+".json.gz"); if(File.Exists(f))return; var entries=Directory.GetFiles(_root,"*.json.gz",SearchOption.AllDirectories).Select(p=>new FileInfo(p)).ToArray(); if(entries.Length>=500||entries.Sum(p=>p.Length)>=64L*1024*1024)throw new IOException("Panic gönderim kuyruğu dolu. Mevcut kayıtlar korunuyor."); string tmp=f+".tmp";try{await using(var s=File.Create(tmp))await using(var z=new GZipStream(s,CompressionLevel.Fastest))await JsonSerializer.SerializeAsync(z,payload); if(entries.Sum(p=>p.Length)+new FileInfo(tmp).Length>64L*1024*1024)throw new IOException("Panic gönderim kuyruğu boyut sınırına ulaştı."); File.Move(tmp,f);}finally{if(File.Exists(tmp))File.Delete(tmp);}}finally{_gate.Release();}}
 /// <summary>
 /// WaitAsync(0) returns 0 at once if the gate is busy. The loop takes the 100 oldest files by
 /// creation time and stops at the first false, leaving that file and later ones queued.
 /// </summary>
 public async Task<int> FlushAsync(string token,Func<PanicArchivePayload,CancellationToken,Task<bool>> send,CancellationToken cancellationToken=default){if(string.IsNullOrWhiteSpace(token)||!await _gate.WaitAsync(0,cancellationToken))return 0;try{string d=Path.Combine(_root,Owner(token));if(!Directory.Exists(d))return 0;int sent=0;foreach(string f in Directory.GetFiles(d,"*.json.gz").OrderBy(File.GetCreationTimeUtc).Take(100)){cancellationToken.ThrowIfCancellationRequested();PanicArchivePayload item;await using(var s=File.OpenRead(f))await using(var z=new GZipStream(s,CompressionMode.Decompress))item=await JsonSerializer.DeserializeAsync<PanicArchivePayload>(z,cancellationToken:cancellationToken)??throw new InvalidDataException("Kuyruktaki panic raporu okunamadı.");if(!await send(item,cancellationToken))break;File.Delete(f);sent++;}return sent;}finally{_gate.Release();}}
}
