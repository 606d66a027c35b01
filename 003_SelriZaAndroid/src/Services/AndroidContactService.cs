/*
 * Runs contact backup, contact restore and a device hardware test on an Android phone from the PC
 * by driving a helper app over ADB. Export and import first make sure the helper APK is installed,
 * then start its activity with an action extra. Export polls the helper's private storage for the
 * JSON file it writes and reads it through run-as; if that fails, it queries the contacts provider
 * directly and writes the JSON itself. The hardware test always reinstalls the helper, starts it
 * with a session id, and then polls session-named log, status and summary files plus tagged logcat
 * lines until a final status or a timeout. Test lines go to the log callback and to an optional PC
 * mirror file, and the run ends with an RF summary report. All device commands go through one ADB
 * command service, and results come back as OperationResult values built by Ok and Fail.
 */
using SelriZa.Android.Interfaces;
using SelriZa.Android.Models;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;
using SelriZa.Device.Services;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriZa.Android.Services;

/// <summary>
/// Holds no per-call state apart from the injected log callback and the helper objects created once
/// per instance; each public call works out its ADB serial from the DeviceInfo it is given.
/// </summary>
public class AndroidContactService : IAndroidContactService
{
	private const string HelperPackageName = "com.evvara.backup";
	private const string HelperActivityName = "com.evvara.backup/.MainActivity";
	private const string HelperApkFileName = "SelriZaHelper.apk";
	private const string BackupContactsAction = "backup_contacts";
	private const string RestoreContactsAction = "restore_contacts";
	private const string RunDeviceTestAction = "run_device_test";
	private const string PcConnectedAtExtraName = "pc_connected_at";
	/// <summary>
	/// Folder on shared storage that the PC can write with adb push; restore uploads here and the
	/// hardware-test log, status and summary files are read from here.
	/// </summary>
	private const string HelperRemoteFolder = "/sdcard/Android/data/com.evvara.backup/files/SelriZa";
	private const string HelperRemoteContactsFile = "/sdcard/Android/data/com.evvara.backup/files/SelriZa/contacts.json";
	/// <summary>
	/// Path relative to the helper's private data directory, used with run-as; the display path
	/// below is only shown in log messages.
	/// </summary>
	private const string HelperInternalContactsRelativePath = "files/SelriZa/contacts.json";
	private const string HelperInternalContactsDisplayPath = "/data/user/0/com.evvara.backup/files/SelriZa/contacts.json";
	private const string ManualInstallRemoteFolder = "/sdcard/Download/SelriZa";
	private const string ManualInstallRemoteApkPath = "/sdcard/Download/SelriZa/SelriZaHelper.apk";
	private const string HardwareTestLogcatTag = "SelriZaHW";
	private const string HardwareTestLogPrefix = "hardware_test_log_";
	private const string HardwareTestStatusPrefix = "hardware_test_status_";
	private const string HardwareTestSummaryPrefix = "hardware_test_summary_";
	private const string HardwareTestFileSuffix = ".txt";
	private const int HardwareTestPollDelayMs = 1500;
	/// <summary>
	/// 300000 ms is five minutes of wall-clock time for the whole hardware-test monitor loop.
	/// </summary>
	private const int HardwareTestTimeoutMs = 300000;
	/// <summary>
	/// Number of most recent logcat lines fetched on each poll, so consecutive polls can return
	/// overlapping lines.
	/// </summary>
	private const int HardwareTestLogcatTailLines = 400;
	/// <summary>
	/// Export polling waits up to 15 × 1000 ms, about fifteen seconds plus command time, for the
	/// helper's contacts file.
	/// </summary>
	private const int ContactsExportPollAttempts = 15;
	private const int ContactsExportPollDelayMs = 1000;

	private readonly IAdbCommandService _adb;
	private readonly AndroidHelperSessionService _helperSessionService;
	private readonly Action<string>? _log;
	private readonly RfSummaryParser _rfSummaryParser = new();
	private readonly RfDiagnosticAdvisor _rfDiagnosticAdvisor = new();

	/// <summary>
	/// Creates its own ADB and session services. The log callback is optional; every message goes
	/// through `_log?.Invoke`, so passing null silences all progress output.
	/// </summary>
	public AndroidContactService(Action<string>? log = null)
	{
		_adb = new AdbCommandService();
		_helperSessionService = new AndroidHelperSessionService();
		_log = log;
	}

	public OperationResult ExportContacts(DeviceInfo deviceInfo, string outputPath)
	{
		// GetAdbDeviceId returns an empty string for a null DeviceInfo, so calling it before the
		// null check cannot throw.
		var adbDeviceId = GetAdbDeviceId(deviceInfo);

		if (deviceInfo == null || string.IsNullOrWhiteSpace(adbDeviceId))
			return Fail("Cihaz bilgisi bulunamadi.");

		try
		{
			// Creates the output folder before either export path runs, because both the helper
			// pull and the ADB fallback write to outputPath.
			EnsureOutputDirectory(outputPath);

			var helperResult = ExportWithHelperApp(adbDeviceId, outputPath);

			if (helperResult.Success)
				return helperResult;

			// The helper failure is only logged; if the fallback also finds nothing, the caller
			// gets the fallback message instead.
			_log?.Invoke(helperResult.Message);
			_log?.Invoke("Fallback ADB content query basladi...");

			var contacts = ReadContactsWithAdb(adbDeviceId);

			// An empty list covers both an empty phone book and a query that could not be parsed,
			// and both are reported as failure.
			if (contacts.Count == 0)
				return Fail("Rehber alinamadi. Telefonda SelriZa APK kurulu ve izinli olmali.");

			WriteJson(outputPath, contacts);

			return Ok($"Rehber yedeklendi ({contacts.Count} kisi) [ADB]");
		}
		catch (Exception ex)
		{
			return Fail("Rehber export hatasi: " + ex.Message);
		}
	}

	public OperationResult ImportContacts(DeviceInfo deviceInfo, string inputPath)
	{
		var adbDeviceId = GetAdbDeviceId(deviceInfo);
		if (deviceInfo == null || string.IsNullOrWhiteSpace(adbDeviceId))
			return Fail("Cihaz bilgisi bulunamadi.");

		if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
			return Fail("Geri yuklenecek rehber dosyasi bulunamadi.");

		try
		{
			// Repairs garbled names in the caller's file in place before upload, so the phone
			// receives the repaired UTF-8 text.
			var repaired = AndroidContactService.NormalizeContactBackupFile(inputPath);
			if (repaired)
				_log?.Invoke("Rehber karakter kodlamasi UTF-8 icin duzeltildi.");

			var helperResult = EnsureHelperAppInstalled(adbDeviceId);
			if (!helperResult.Success)
				return helperResult;

			_log?.Invoke("Rehber JSON telefona gonderiliyor...");
			// Makes sure the helper's shared-storage folder exists before the push; the result of
			// this mkdir is not checked.
			_adb.ExecuteShellCommand(adbDeviceId, $"mkdir -p \"{HelperRemoteFolder}\"");
			var pushOutput = _adb.ExecuteAdbCommand($"-s {adbDeviceId} push \"{inputPath}\" \"{HelperRemoteContactsFile}\"");

			// Only the phrases recognised by ContainsAdbError count as failure, so any other push
			// output is treated as success.
			if (ContainsAdbError(pushOutput))
				return Fail("Rehber JSON telefona kopyalanamadi: " + pushOutput.Trim());

			_log?.Invoke("Telefonda rehber ice aktarma tetikleniyor...");
			// Sends a heartbeat, then passes the current Unix time in milliseconds as a long extra
			// (--el) alongside the restore action.
			_helperSessionService.SendHeartbeat(adbDeviceId);
			var pcConnectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var restoreOutput = _adb.ExecuteShellCommand(
				adbDeviceId,
				$"am start -n {HelperActivityName} --es action {RestoreContactsAction} --el {PcConnectedAtExtraName} {pcConnectedAt}");

			if (ContainsAdbError(restoreOutput))
				return Fail("Rehber ice aktarma baslatilamadi: " + restoreOutput.Trim());

			// Waits 1.5 seconds and then reports only that the command was sent; whether the
			// restore finished on the phone is not checked.
			Thread.Sleep(HardwareTestPollDelayMs);
			return Ok("Rehber geri yukleme komutu gonderildi.");
		}
		catch (Exception ex)
		{
			return Fail("Rehber import hatasi: " + ex.Message);
		}
	}

	public OperationResult StartHardwareTest(DeviceInfo deviceInfo)
	{
		var adbDeviceId = GetAdbDeviceId(deviceInfo);

		if (deviceInfo == null || string.IsNullOrWhiteSpace(adbDeviceId))
			return Fail("Cihaz bilgisi bulunamadi.");

		try
		{
			// Unlike the contact paths, this always runs an install, so an older helper already on
			// the device is replaced first.
			var helperResult = EnsureHardwareTestHelperReady(adbDeviceId);
			if (!helperResult.Success)
				return helperResult;

			var sessionId = CreateHardwareTestSessionId();
			// The mirror may be null when the file cannot be created; `using var` disposes it when
			// this method returns, which is after monitoring ends.
			using var pcLogMirror = StartHardwareTestPcLogMirror(adbDeviceId, deviceInfo.Model);
			_log?.Invoke("Telefon tarafinda cihaz donanim testi baslatiliyor...");
			var startOutput = StartHardwareTestActivity(adbDeviceId, sessionId);

			if (ContainsAdbError(startOutput))
			{
				var message = "Cihaz donanim testi baslatilamadi: " + startOutput.Trim();
				_log?.Invoke(message);
				return Fail(message);
			}

			_log?.Invoke("Cihaz donanim testi komutu telefona gonderildi.");
			_log?.Invoke("PC eslestirme beklenmeden cihazdaki test loglari izleniyor...");
			// Blocks the calling thread until the test reaches a final status, the connection
			// drops or the five-minute timeout passes.
			return MonitorHardwareTest(adbDeviceId, sessionId, pcLogMirror, deviceInfo.Model);
		}
		catch (Exception ex)
		{
			return Fail("Cihaz donanim testi hatasi: " + ex.Message);
		}
	}

	/// <summary>
	/// Starts the helper with three extras: the test action, the session id the device tags its
	/// files and logcat lines with, and a boolean that asks for ADB-readable logs.
	/// </summary>
	private string StartHardwareTestActivity(string adbDeviceId, string sessionId)
	{
		return _adb.ExecuteShellCommand(
			adbDeviceId,
			$"am start -n {HelperActivityName} --es action {RunDeviceTestAction} --es session_id {sessionId} --ez adb_log_pull true");
	}

	/// <summary>
	/// Polls until a final status is found. Each pass checks the ADB connection, reads the
	/// session's remote files through the transfer coordinator, and then falls back to tagged
	/// logcat lines. A non-RUNNING status from either source flushes the summary and ends the test,
	/// and every exit goes through Finish so the coordinator always gets the final state and the
	/// last content seen.
	/// </summary>
	private OperationResult MonitorHardwareTest(
		string adbDeviceId,
		string sessionId,
		HardwareTestPcLogMirror? pcLogMirror,
		string? deviceModel)
	{
		var startedAt = DateTime.UtcNow;
		// Logcat is dumped fresh on each poll and repeats earlier lines, so this ordinal set makes
		// sure each exact line is handled only once.
		var seenLogcatLines = new HashSet<string>(StringComparer.Ordinal);
		var sawHardwareLog = false;
		var overallStatus = string.Empty;
		var lastLogContent = string.Empty;
		var lastSummaryContent = string.Empty;
		using var transferCancellation = new CancellationTokenSource();
		// Empty serial or model values are stored as "unknown" so the transfer record always has
		// text in these fields.
		var transferSession = new HardwareTestLogTransferSession
		{
			DeviceSerial = string.IsNullOrWhiteSpace(adbDeviceId) ? "unknown" : adbDeviceId,
			DeviceModel = string.IsNullOrWhiteSpace(deviceModel) ? "unknown" : deviceModel,
			SessionId = sessionId,
			StartedAt = DateTime.Now,
			MirrorPath = pcLogMirror?.Path
		};
		var transferCoordinator = new HardwareTestLogTransferCoordinator(_adb, _log);

		// Local wrapper used by every return: it cancels the transfer token only for the Cancelled
		// state, then hands the last log and summary text to the coordinator before passing the
		// result through unchanged.
		OperationResult Finish(OperationResult result, HardwareTestLogTransferState state)
		{
			if (state == HardwareTestLogTransferState.Cancelled)
				transferCancellation.Cancel();

			transferCoordinator.Complete(transferSession, state, lastLogContent, lastSummaryContent);

			return result;
		}

		// The timeout is measured in elapsed wall time, so slow ADB commands use up the same
		// five-minute budget as the 1.5 s sleeps.
		while ((DateTime.UtcNow - startedAt).TotalMilliseconds < HardwareTestTimeoutMs)
		{
			// Checks the connected-device list before each read so a removed cable ends the loop
			// with Failed instead of waiting for the timeout.
			if (!IsAdbDeviceConnected(adbDeviceId))
			{
				_log?.Invoke("ADB baglantisi kesildi, alinabilen loglar saklandi.");
				return Finish(
					Fail("Telefonun ADB baglantisi kesildi. USB kablo ve USB hata ayiklama baglantisini kontrol edin."),
					HardwareTestLogTransferState.Failed);
			}

			var transfer = transferCoordinator.ReadRemoteFiles(adbDeviceId, transferSession, transferCancellation.Token);
			var remoteLogContent = transfer.RemoteLogContent;
			var hasRemoteLog = !string.IsNullOrWhiteSpace(remoteLogContent);
			if (hasRemoteLog)
			{
				sawHardwareLog = true;
				// Only the part of the remote log added since the previous poll is printed;
				// lastLogContent is updated through the ref argument.
				FlushNewHardwareLogLines(remoteLogContent, ref lastLogContent, pcLogMirror);
			}

			if (!string.IsNullOrWhiteSpace(transfer.RemoteSummaryContent))
				lastSummaryContent = transfer.RemoteSummaryContent;

			// The status file is checked before logcat, so when it already holds a final value the
			// logcat status lines are never looked at.
			var remoteStatus = transfer.RemoteStatusContent.Trim();
			if (!string.IsNullOrWhiteSpace(remoteStatus) && !remoteStatus.Equals("RUNNING", StringComparison.OrdinalIgnoreCase))
			{
				// The summary is flushed for every final status, including ABORTED and unknown
				// ones, before the result message is chosen.
				overallStatus = FlushHardwareTestSummary(adbDeviceId, sessionId, pcLogMirror, lastSummaryContent);
				if (remoteStatus.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase))
				{
					var successMessage = "Cihaz donanim testi tamamlandi. Detaylar log ekranina yazildi.";
					if (!string.IsNullOrWhiteSpace(overallStatus))
						successMessage += " Genel durum: " + overallStatus + ".";

					return Finish(Ok(successMessage), HardwareTestLogTransferState.Completed);
				}

				if (remoteStatus.Equals("ABORTED", StringComparison.OrdinalIgnoreCase))
					return Finish(Fail("Cihaz donanim testi telefonda sonlandirildi."), HardwareTestLogTransferState.Failed);

				return Finish(Fail("Cihaz donanim testi tamamlanamadi: " + remoteStatus), HardwareTestLogTransferState.Failed);
			}

			// Dumps and exits (-d), takes only the last 400 lines (-t), and with -s keeps
			// info-level lines of the test tag while silencing every other tag.
			transferCoordinator.MarkLogcatFallbackChecked();
			var logcatOutput = _adb.ExecuteAdbCommand($"-s {adbDeviceId} logcat -d -t {HardwareTestLogcatTailLines} -s {HardwareTestLogcatTag}:I *:S");
			// A connection-error phrase only ends the test when the device list also confirms that
			// the serial is gone; otherwise this pass simply finds no lines.
			if (ContainsDeviceConnectionError(logcatOutput) && !IsAdbDeviceConnected(adbDeviceId))
			{
				_log?.Invoke("ADB baglantisi kesildi, alinabilen loglar saklandi.");
				return Finish(
					Fail("Telefonun ADB baglantisi kesildi. USB kablo ve USB hata ayiklama baglantisini kontrol edin."),
					HardwareTestLogTransferState.Failed);
			}

			foreach (var logcatLine in ExtractHardwareLogcatLines(logcatOutput, sessionId))
			{
				// A line seen before is skipped even though it still sets sawHardwareLog on its
				// first appearance only.
				if (!seenLogcatLines.Add(logcatLine))
					continue;

				sawHardwareLog = true;

				var normalizedLine = NormalizeHardwareLogcatLine(logcatLine, sessionId);
				if (string.IsNullOrWhiteSpace(normalizedLine))
					continue;

				// When the file log is present, its lines were already printed, so logcat lines
				// are dropped here apart from status lines and the overall-status value, which is
				// still captured.
				if (hasRemoteLog && !normalizedLine.StartsWith("__STATUS__:", StringComparison.OrdinalIgnoreCase))
				{
					if (normalizedLine.StartsWith("GENEL DURUM:", StringComparison.OrdinalIgnoreCase))
						overallStatus = normalizedLine["GENEL DURUM:".Length..].Trim();

					continue;
				}

				// A logcat status is handled like the file status: RUNNING is ignored, COMPLETED
				// succeeds, and ABORTED or any other value fails after the summary step.
				if (normalizedLine.StartsWith("__STATUS__:", StringComparison.OrdinalIgnoreCase))
				{
					var statusValue = normalizedLine["__STATUS__:".Length..].Trim();
					if (statusValue.Equals("RUNNING", StringComparison.OrdinalIgnoreCase))
						continue;

					if (statusValue.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase))
					{
						overallStatus = FlushHardwareTestSummary(adbDeviceId, sessionId, pcLogMirror, lastSummaryContent);
						var successMessage = "Cihaz donanim testi tamamlandi. Detaylar log ekranina yazildi.";
						if (!string.IsNullOrWhiteSpace(overallStatus))
							successMessage += " Genel durum: " + overallStatus + ".";

						return Finish(Ok(successMessage), HardwareTestLogTransferState.Completed);
					}

					if (statusValue.Equals("ABORTED", StringComparison.OrdinalIgnoreCase))
						return Finish(Fail("Cihaz donanim testi telefonda sonlandirildi."), HardwareTestLogTransferState.Failed);

					return Finish(Fail("Cihaz donanim testi tamamlanamadi: " + statusValue), HardwareTestLogTransferState.Failed);
				}

				if (normalizedLine.StartsWith("GENEL DURUM:", StringComparison.OrdinalIgnoreCase))
					overallStatus = normalizedLine["GENEL DURUM:".Length..].Trim();

				// Lines printed from logcat are also recorded with the coordinator, so the
				// transfer record holds them when no file log was available.
				var outputLine = $"[TEST] {normalizedLine}";
				transferCoordinator.RecordLogcatFallbackLine(outputLine);
				LogHardwareLine(outputLine, pcLogMirror);
			}

			Thread.Sleep(HardwareTestPollDelayMs);
		}

		// If any test output arrived before the timeout, the run is marked Partial rather than
		// Failed, because the test may still be running on the phone.
		if (sawHardwareLog)
		{
			return Finish(
				Fail("Cihaz donanim testi zaman asimina ugradi. Telefonda test devam ediyorsa loglari kontrol edin."),
				HardwareTestLogTransferState.Partial);
		}

		return Finish(Fail("Cihaz donanim testi loglari alinamadi."), HardwareTestLogTransferState.Failed);
	}

	/// <summary>
	/// Errors while creating the mirror file are logged and swallowed, so the test still runs with
	/// output sent only to the log callback.
	/// </summary>
	private HardwareTestPcLogMirror? StartHardwareTestPcLogMirror(string adbDeviceId, string? deviceModel)
	{
		try
		{
			var mirror = HardwareTestPcLogMirror.Start(adbDeviceId, deviceModel, _log);
			_log?.Invoke("Donanim test log dosyasi: " + mirror.Path);
			return mirror;
		}
		catch (Exception ex)
		{
			_log?.Invoke("Donanim test log dosyasi hazirlanamadi: " + ex.Message);
			return null;
		}
	}

	private void LogHardwareLine(string line, HardwareTestPcLogMirror? pcLogMirror)
	{
		_log?.Invoke(line);
		pcLogMirror?.Append(line);
	}

	/// <summary>
	/// Prints only newly appended text. For example, if last was "A\nB\n" and latest is
	/// "A\nB\nC\n", only "C" is printed. If latest no longer starts with last, because the file was
	/// rewritten or this is the first read, the whole content is printed again. CR characters are
	/// removed and blank lines are skipped.
	/// </summary>
	private void FlushNewHardwareLogLines(
		string latestContent,
		ref string lastLogContent,
		HardwareTestPcLogMirror? pcLogMirror)
	{
		string newContent;

		if (!string.IsNullOrEmpty(lastLogContent)
			&& latestContent.StartsWith(lastLogContent, StringComparison.Ordinal))
		{
			newContent = latestContent[lastLogContent.Length..];
		}
		else
		{
			newContent = latestContent;
		}

		lastLogContent = latestContent;

		var lines = newContent
			.Replace("\r", string.Empty)
			.Split('\n', StringSplitOptions.RemoveEmptyEntries);

		foreach (var rawLine in lines)
		{
			var normalizedLine = rawLine.Trim();
			if (string.IsNullOrWhiteSpace(normalizedLine))
				continue;

			LogHardwareLine("[TEST] " + normalizedLine, pcLogMirror);
		}
	}

	/// <summary>
	/// Returns the raw, untrimmed cat output, or an empty string when the output is blank or holds
	/// a missing-file or permission-denied message.
	/// </summary>
	private string ReadRemoteTextFile(string adbDeviceId, string remotePath)
	{
		var output = _adb.ExecuteShellCommand(adbDeviceId, $"cat \"{remotePath}\"");
		if (string.IsNullOrWhiteSpace(output))
			return string.Empty;

		var trimmed = output.Trim();
		if (trimmed.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase) ||
			trimmed.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
		{
			return string.Empty;
		}

		return output;
	}

	/// <summary>
	/// Keeps only the lines that contain "[sessionId]", so output from earlier test sessions under
	/// the same tag is left out.
	/// </summary>
	private IEnumerable<string> ExtractHardwareLogcatLines(string logcatOutput, string sessionId)
	{
		if (string.IsNullOrWhiteSpace(logcatOutput))
			yield break;

		var marker = $"[{sessionId}]";
		var lines = logcatOutput.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);
		foreach (var line in lines)
		{
			if (line.Contains(marker, StringComparison.Ordinal))
				yield return line.Trim();
		}
	}

	/// <summary>
	/// Returns the text after the session marker with a leading colon removed. For example, "I
	/// SelriZaHW: [hwtest_x]: __STATUS__:COMPLETED" becomes "__STATUS__:COMPLETED". A line without
	/// the marker gives an empty string.
	/// </summary>
	private static string NormalizeHardwareLogcatLine(string logcatLine, string sessionId)
	{
		if (string.IsNullOrWhiteSpace(logcatLine))
			return string.Empty;

		var marker = $"[{sessionId}]";
		var markerIndex = logcatLine.IndexOf(marker, StringComparison.Ordinal);
		if (markerIndex < 0)
			return string.Empty;

		var payload = logcatLine[(markerIndex + marker.Length)..].Trim();
		return payload.TrimStart(':').Trim();
	}

	/// <summary>
	/// Built from local time to the second, so two tests started within the same second get the
	/// same id and therefore share the same remote file names.
	/// </summary>
	private static string CreateHardwareTestSessionId()
	{
		return $"hwtest_{DateTime.Now:yyyyMMdd_HHmmss}";
	}

	/// <summary>
	/// Queries the full device list each time and compares serials case-insensitively.
	/// </summary>
	private bool IsAdbDeviceConnected(string adbDeviceId)
	{
		return _adb.GetConnectedDeviceIds().Any(x => x.Equals(adbDeviceId, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Produces HelperRemoteFolder + "/hardware_test_log_" + sessionId + ".txt"; the status and
	/// summary paths below follow the same pattern with their own prefixes.
	/// </summary>
	private static string GetRemoteHardwareTestLogPath(string sessionId)
	{
		return $"{HelperRemoteFolder}/{HardwareTestLogPrefix}{sessionId}{HardwareTestFileSuffix}";
	}

	private static string GetRemoteHardwareTestStatusPath(string sessionId)
	{
		return $"{HelperRemoteFolder}/{HardwareTestStatusPrefix}{sessionId}{HardwareTestFileSuffix}";
	}

	private static string GetRemoteHardwareTestSummaryPath(string sessionId)
	{
		return $"{HelperRemoteFolder}/{HardwareTestSummaryPrefix}{sessionId}{HardwareTestFileSuffix}";
	}

	/// <summary>
	/// Uses the summary already fetched by the transfer coordinator when there is one, and
	/// otherwise reads the remote summary file. It echoes each line with a "[TEST-OZET]" prefix and
	/// then runs the RF parser and advisor on the whole text. It returns the value after the last
	/// "Genel Durum:" line, or an empty string when there is no summary or no such line.
	/// </summary>
	private string FlushHardwareTestSummary(
		string adbDeviceId,
		string sessionId,
		HardwareTestPcLogMirror? pcLogMirror,
		string? existingSummaryContent = null)
	{
		var summaryContent = !string.IsNullOrWhiteSpace(existingSummaryContent)
			? existingSummaryContent
			: ReadRemoteTextFile(adbDeviceId, GetRemoteHardwareTestSummaryPath(sessionId));

		if (string.IsNullOrWhiteSpace(summaryContent))
		{
			LogHardwareLine("[RF-OZET] RF detay blogu bulunamadi.", pcLogMirror);
			return string.Empty;
		}

		LogHardwareLine("[TEST-OZET] ----------------", pcLogMirror);
		var overallStatus = string.Empty;

		var lines = summaryContent
			.Replace("\r", string.Empty)
			.Split('\n', StringSplitOptions.RemoveEmptyEntries);

		foreach (var rawLine in lines)
		{
			var normalizedLine = rawLine.Trim();
			if (string.IsNullOrWhiteSpace(normalizedLine))
				continue;

			// Matching ignores case, and a later "Genel Durum:" line replaces an earlier one.
			if (normalizedLine.StartsWith("Genel Durum:", StringComparison.OrdinalIgnoreCase))
				overallStatus = normalizedLine["Genel Durum:".Length..].Trim();

			LogHardwareLine("[TEST-OZET] " + normalizedLine, pcLogMirror);
		}

		// A null parse result means no RF block was found; the overall status is still returned
		// and no JSON report is written.
		var rfSummary = _rfSummaryParser.Parse(summaryContent);
		if (rfSummary is null)
		{
			LogHardwareLine("[RF-OZET] RF detay blogu bulunamadi.", pcLogMirror);
			LogHardwareLine("[RF-SONUC] RF verisi bulunamadi.", pcLogMirror);
			return overallStatus;
		}

		// The diagnostic is attached before logging and saving, so both the log lines and the JSON
		// report include the score and recommendations.
		rfSummary.Diagnostic = _rfDiagnosticAdvisor.Evaluate(rfSummary);
		WriteRfSummaryLog(rfSummary, pcLogMirror);
		SaveRfSummaryReport(rfSummary);

		return overallStatus;
	}

	private void WriteRfSummaryLog(RfTestSummary summary, HardwareTestPcLogMirror? pcLogMirror)
	{
		LogHardwareLine("[RF-OZET] ----------------", pcLogMirror);
		LogHardwareLine($"[RF-OZET] Operator: {SafeText(summary.OperatorName)}", pcLogMirror);
		LogHardwareLine($"[RF-OZET] SIM: {SafeText(summary.SimState)}", pcLogMirror);
		LogHardwareLine($"[RF-OZET] Baseband: {SafeText(summary.BasebandVersion)}", pcLogMirror);
		LogHardwareLine($"[RF-OZET] Hucre Sayisi: {SafeText(summary.CellCount)}", pcLogMirror);

		foreach (var cell in summary.Cells)
		{
			// Missing cell values print as "Unknown" for frequency and "-" for the signal fields,
			// so every cell line keeps the same column layout.
			var freq = !string.IsNullOrWhiteSpace(cell.FrequencyMhz) ? cell.FrequencyMhz : "Unknown";
			var rsrp = !string.IsNullOrWhiteSpace(cell.Rsrp) ? cell.Rsrp : "-";
			var rsrq = !string.IsNullOrWhiteSpace(cell.Rsrq) ? cell.Rsrq : "-";
			var sinr = !string.IsNullOrWhiteSpace(cell.Sinr) ? cell.Sinr : "-";
			var rssi = !string.IsNullOrWhiteSpace(cell.Rssi) ? cell.Rssi : "-";
			LogHardwareLine($"[RF-OZET] {SafeText(cell.Rat)} {SafeText(cell.Band)} {freq} MHz RSRP {rsrp} RSRQ {rsrq} SINR {sinr} RSSI {rssi}", pcLogMirror);
		}

		if (summary.Diagnostic is not null)
		{
			LogHardwareLine("[RF-SONUC] ----------------", pcLogMirror);
			LogHardwareLine($"[RF-SONUC] Skor: {summary.Diagnostic.Score}/100", pcLogMirror);
			LogHardwareLine($"[RF-SONUC] Durum: {SafeText(summary.Diagnostic.OverallStatus)}", pcLogMirror);
			LogHardwareLine($"[RF-SONUC] {SafeText(summary.Diagnostic.Summary)}", pcLogMirror);
			if (summary.Diagnostic.Recommendations.Count > 0)
				LogHardwareLine($"[RF-SONUC] Muhtemel kontrol noktalari: {string.Join(" | ", summary.Diagnostic.Recommendations)}", pcLogMirror);
		}
	}

	/// <summary>
	/// Writes the summary, including its diagnostic, as indented UTF-8 JSON to a HardwareTests
	/// folder on the desktop. The file name uses a timestamp to the second, so a second report
	/// within the same second overwrites the first. Any error is only logged.
	/// </summary>
	private void SaveRfSummaryReport(RfTestSummary summary)
	{
		try
		{
			var rootFolder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
				"EVVARA Backup",
				"HardwareTests");

			Directory.CreateDirectory(rootFolder);

			var fileName = $"rf-summary-{DateTime.Now:yyyyMMdd-HHmmss}.json";
			var outputPath = Path.Combine(rootFolder, fileName);

			var json = JsonSerializer.Serialize(summary, new JsonSerializerOptions
			{
				WriteIndented = true
			});

			File.WriteAllText(outputPath, json, Encoding.UTF8);
			_log?.Invoke("[RF-OZET] RF JSON raporu kaydedildi: " + outputPath);
		}
		catch (Exception ex)
		{
			_log?.Invoke("[RF-OZET] RF JSON raporu kaydedilemedi: " + SafeText(ex.Message));
		}
	}

	/// <summary>
	/// Turns null or whitespace into "-" and trims other values, so a missing field never leaves a
	/// blank gap in a log line.
	/// </summary>
	private static string SafeText(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
	}

	/// <summary>
	/// Installs the helper if needed and deletes both the local output file and the helper's old
	/// contacts file, so a file found later can only come from this run. It then launches the
	/// backup action and polls up to fifteen times. A successful pull returns at once; a failed
	/// pull keeps its message as the reason and polling goes on.
	/// </summary>
	private OperationResult ExportWithHelperApp(string adbDeviceId, string outputPath)
	{
		var helperResult = EnsureHelperAppInstalled(adbDeviceId);
		if (!helperResult.Success)
			return helperResult;

		_log?.Invoke("SelriZa APK ile rehber yedegi tetikleniyor...");
		ClearLocalOutputFile(outputPath);
		DeleteHelperInternalContactsFile(adbDeviceId);

		_helperSessionService.SendHeartbeat(adbDeviceId);
		var pcConnectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var launchOutput = _adb.ExecuteShellCommand(
			adbDeviceId,
			$"am start -n {HelperActivityName} --es action {BackupContactsAction} --el {PcConnectedAtExtraName} {pcConnectedAt}");

		if (ContainsAdbError(launchOutput))
		{
			return Fail("APK rehber yedegi baslatilamadi: " + launchOutput.Trim());
		}

		_log?.Invoke("APK export tetiklendi");
		_log?.Invoke($"Remote dosya bekleniyor: {HelperInternalContactsDisplayPath}");

		var failureReason = "APK rehber yedegi dosyasi bulunamadi.";
		for (var attempt = 1; attempt <= ContactsExportPollAttempts; attempt++)
		{
			// Sleeps before the first check so the helper has time to start; the device connection
			// is checked after each sleep.
			Thread.Sleep(ContactsExportPollDelayMs);
			if (!IsAdbDeviceConnected(adbDeviceId))
			{
				return Fail("Telefonun ADB baglantisi kesildi. USB kablo ve USB hata ayiklama baglantisini kontrol edin.");
			}

			// A heartbeat is sent on every attempt, not just before the launch.
			_helperSessionService.SendHeartbeat(adbDeviceId);
			_log?.Invoke($"Kontrol {attempt}/{ContactsExportPollAttempts}");

			if (HelperInternalContactsFileExists(adbDeviceId))
			{
				_log?.Invoke("Remote dosya bulundu");
				var pullResult = PullHelperContactsJson(adbDeviceId, outputPath);
				if (pullResult.Success)
					return pullResult;

				// Only the most recent pull failure is kept; if the file never appears, the
				// default not-found message is returned.
				failureReason = pullResult.Message;
			}
		}

		return Fail(failureReason);
	}

	/// <summary>
	/// Lists the file as the helper package through run-as. Blank output, a missing-file message or
	/// a run-as access error all count as absent, and otherwise the output must name the file.
	/// </summary>
	private bool HelperInternalContactsFileExists(string adbDeviceId)
	{
		var statOutput = _adb.ExecuteShellCommand(adbDeviceId, "run-as com.evvara.backup ls \"files/SelriZa/contacts.json\"");
		if (string.IsNullOrWhiteSpace(statOutput))
			return false;

		var normalizedOutput = statOutput.Trim();
		if (ContainsFileMissingError(normalizedOutput) || ContainsRunAsAccessError(normalizedOutput))
			return false;

		return normalizedOutput.Contains("contacts.json", StringComparison.OrdinalIgnoreCase)
			|| normalizedOutput.Contains(HelperInternalContactsRelativePath, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Reads the file with run-as cat, because the helper's private folder is not reachable by a
	/// plain adb pull. The trimmed output is written as UTF-8, its names are repaired, and the file
	/// is then checked by deserializing it and counting the records.
	/// </summary>
	private OperationResult PullHelperContactsJson(string adbDeviceId, string outputPath)
	{
		try
		{
			_log?.Invoke("ADB pull basladi");
			var catOutput = _adb.ExecuteShellCommand(adbDeviceId, "run-as com.evvara.backup cat \"files/SelriZa/contacts.json\"");
			if (string.IsNullOrWhiteSpace(catOutput))
			{
				return Fail("Remote contacts.json bulundu ancak icerigi okunamadi.");
			}

			var normalizedOutput = catOutput.Trim();
			if (ContainsRunAsAccessError(normalizedOutput))
			{
				return Fail("APK contacts.json dosyasina erisim saglanamadi: " + normalizedOutput);
			}

			if (ContainsFileMissingError(normalizedOutput))
			{
				return Fail("Remote contacts.json okuma sirasinda dosya bulunamadi.");
			}

			EnsureOutputDirectory(outputPath);
			File.WriteAllText(outputPath, normalizedOutput, Encoding.UTF8);
			// A name repair here rewrites the file just written, before it is validated.
			if (NormalizeContactBackupFile(outputPath))
				_log?.Invoke("Rehber karakter kodlamasi UTF-8 icin duzeltildi.");

			if (!File.Exists(outputPath))
			{
				return Fail("Local contacts.json olusturulamadi.");
			}

			_log?.Invoke("Local contacts.json olustu");
			// Validation passes for any JSON array of objects, and the record count shown to the
			// user comes from this deserialization.
			if (!TryReadJsonRecordCount(outputPath, out var recordCount, out var validationError))
			{
				return Fail("Local contacts.json dogrulanamadi: " + validationError);
			}

			_log?.Invoke("JSON kayit sayisi: " + recordCount);
			return Ok($"Rehber yedeklendi ({recordCount} kisi) [SelriZa APK]");
		}
		catch (Exception ex)
		{
			return Fail("Remote contacts.json local dosyaya aktarilamadi: " + ex.Message);
		}
	}

	/// <summary>
	/// The rm output is ignored; -f means a missing file is not an error.
	/// </summary>
	private void DeleteHelperInternalContactsFile(string adbDeviceId)
	{
		_adb.ExecuteShellCommand(adbDeviceId, "run-as com.evvara.backup rm -f \"files/SelriZa/contacts.json\"");
	}

	/// <summary>
	/// Any delete error is swallowed, so a locked file stays in place and is overwritten later.
	/// </summary>
	private static void ClearLocalOutputFile(string outputPath)
	{
		if (string.IsNullOrWhiteSpace(outputPath))
			return;

		try
		{
			if (File.Exists(outputPath))
				File.Delete(outputPath);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns false with a short reason for a missing file, blank content, a JSON null or any
	/// exception, such as malformed JSON, whose message becomes the reason.
	/// </summary>
	private static bool TryReadJsonRecordCount(string outputPath, out int recordCount, out string validationError)
	{
		recordCount = 0;
		validationError = string.Empty;

		try
		{
			if (!File.Exists(outputPath))
			{
				validationError = "dosya bulunamadi";
				return false;
			}

			var content = File.ReadAllText(outputPath, Encoding.UTF8);
			if (string.IsNullOrWhiteSpace(content))
			{
				validationError = "dosya bos";
				return false;
			}

			var contacts = JsonSerializer.Deserialize<List<ContactBackupItem>>(content);
			if (contacts is null)
			{
				validationError = "JSON parse edilemedi";
				return false;
			}

			recordCount = contacts.Count;
			return true;
		}
		catch (Exception ex)
		{
			validationError = ex.Message;
			return false;
		}
	}

	private static bool ContainsFileMissingError(string output)
	{
		if (string.IsNullOrWhiteSpace(output))
			return false;

		return output.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Treats the listed run-as failures and any "Permission denied" text as an access error; the
	/// match ignores case.
	/// </summary>
	private static bool ContainsRunAsAccessError(string output)
	{
		if (string.IsNullOrWhiteSpace(output))
			return false;

		return output.Contains("run-as: package not debuggable", StringComparison.OrdinalIgnoreCase)
			|| output.Contains("run-as: unknown package", StringComparison.OrdinalIgnoreCase)
			|| output.Contains("run-as: Could not set capabilities", StringComparison.OrdinalIgnoreCase)
			|| output.Contains("Permission denied", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Tries the data table first, which groups rows by raw contact, and queries the phones table
	/// only when that gives no contact with a phone number.
	/// </summary>
	private List<(string, string)> ReadContactsWithAdb(string adbDeviceId)
	{
		var advancedOutput = _adb.ExecuteShellCommand(adbDeviceId, "content query --uri content://com.android.contacts/data");
		var contacts = ParseAdvanced(advancedOutput);

		if (contacts.Count > 0)
			return contacts;

		var basicOutput = _adb.ExecuteShellCommand(adbDeviceId, "content query --uri content://com.android.contacts/phones");
		return ParseBasic(basicOutput);
	}

	/// <summary>
	/// Checks three ways in turn: `pm path`, the package list, and activity resolution. Any one
	/// match counts as installed, which covers devices where one of these commands gives no useful
	/// output.
	/// </summary>
	private bool IsHelperAppInstalled(string adbDeviceId)
	{
		var pmPath = _adb.ExecuteShellCommand(adbDeviceId, $"pm path {HelperPackageName}");
		if (!string.IsNullOrWhiteSpace(pmPath) && pmPath.Contains("package:", StringComparison.OrdinalIgnoreCase))
			return true;

		var litePath = _adb.ExecuteShellCommand(adbDeviceId, $"pm list packages {HelperPackageName}");
		if (!string.IsNullOrWhiteSpace(litePath) && litePath.Contains("package:" + HelperPackageName, StringComparison.OrdinalIgnoreCase))
			return true;

		var activityResolve = _adb.ExecuteShellCommand(adbDeviceId, $"cmd package resolve-activity {HelperActivityName}");
		return !string.IsNullOrWhiteSpace(activityResolve)
			&& activityResolve.Contains(HelperPackageName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Succeeds at once when the helper is already installed, so an existing older helper is not
	/// updated here. A failed install copies the APK to the Download folder for manual install and
	/// still returns Fail.
	/// </summary>
	private OperationResult EnsureHelperAppInstalled(string adbDeviceId)
	{
		var apkPath = GetHelperApkPath();
		if (string.IsNullOrWhiteSpace(apkPath) || !File.Exists(apkPath))
		{
			_log?.Invoke("SelriZa helper APK dosyasi bulunamadi.");
			return Fail("SelriZa helper APK bulunamadi. EXE ile birlikte SelriZaHelper.apk dagitilmali.");
		}

		var alreadyInstalled = IsHelperAppInstalled(adbDeviceId);
		if (alreadyInstalled)
		{
			_log?.Invoke("SelriZa helper zaten kurulu.");
			return Ok("SelriZa helper hazir.");
		}

		_log?.Invoke("SelriZa helper cihazda bulunamadi. Otomatik kurulum baslatiliyor...");

		var installOutput = InstallHelperApk(adbDeviceId, apkPath);

		// A failed pm install reports "Failure [...]" rather than an "error:" line, so both
		// patterns are checked.
		if (ContainsAdbError(installOutput) || installOutput.Contains("Failure", StringComparison.OrdinalIgnoreCase))
		{
			_log?.Invoke("SelriZa helper kurulumu basarisiz oldu.");

			var fallback = CopyHelperApkForManualInstall(adbDeviceId, apkPath);
			if (fallback.Success)
			{
				return Fail("SelriZa helper otomatik kurulamadi. APK telefona kopyalandi: " + ManualInstallRemoteApkPath + ". Dosya Yonetici > Download > SelriZa altindan manuel kurulum yapin. Detay: " + installOutput.Trim());
			}

			return Fail("SelriZa helper kurulamadi: " + installOutput.Trim());
		}

		// Gives the package manager up to ten one-second checks to show the new install before
		// falling back to the manual copy.
		for (var attempt = 0; attempt < 10; attempt++)
		{
			Thread.Sleep(ContactsExportPollDelayMs);

			if (IsHelperAppInstalled(adbDeviceId))
			{
				_log?.Invoke("SelriZa helper cihaza kuruldu.");
				return Ok("SelriZa helper kuruldu.");
			}
		}

		_log?.Invoke("SelriZa helper kurulumu dogrulanamadi.");

		var manualFallback = CopyHelperApkForManualInstall(adbDeviceId, apkPath);
		if (manualFallback.Success)
		{
			return Fail("SelriZa helper kurulumu dogrulanamadi. APK telefona kopyalandi: " + ManualInstallRemoteApkPath + ". Dosya Yonetici > Download > SelriZa altindan manuel kurulum yapin.");
		}

		return Fail("SelriZa helper kurulumu dogrulanamadi.");
	}

	/// <summary>
	/// Installs with -r even when the helper is present, so the test always runs the bundled APK.
	/// If the install fails, the test is refused instead of running against the existing helper.
	/// </summary>
	private OperationResult EnsureHardwareTestHelperReady(string adbDeviceId)
	{
		var apkPath = GetHelperApkPath();
		if (string.IsNullOrWhiteSpace(apkPath) || !File.Exists(apkPath))
		{
			_log?.Invoke("SelriZa helper APK dosyasi bulunamadi.");
			return Fail("SelriZa helper APK bulunamadi. EXE ile birlikte SelriZaHelper.apk dagitilmali.");
		}

		_log?.Invoke("Donanim testi icin SelriZa helper hazirlaniyor...");
		var alreadyInstalled = IsHelperAppInstalled(adbDeviceId);
		_log?.Invoke(alreadyInstalled
			? "SelriZa helper cihazda kurulu. Donanim test log protokolu icin guncelleme kontrolu yapiliyor..."
			: "SelriZa helper cihazda bulunamadi. Otomatik kurulum baslatiliyor...");

		var installOutput = InstallHelperApk(adbDeviceId, apkPath);

		if (ContainsAdbError(installOutput) || installOutput.Contains("Failure", StringComparison.OrdinalIgnoreCase))
		{
			_log?.Invoke(alreadyInstalled
				? "SelriZa helper guncellenemedi. Eski APK ile donanim testi baslatilmadi."
				: "SelriZa helper donanim testi icin hazirlanamadi.");

			var fallback = CopyHelperApkForManualInstall(adbDeviceId, apkPath);
			if (fallback.Success)
			{
				return Fail((alreadyInstalled
					? "Telefondaki SelriZa helper guncellenemedi. Eski APK ile test baslatilmadi. Guncel APK telefona kopyalandi: "
					: "SelriZa helper otomatik kurulamadi. APK telefona kopyalandi: ")
					+ ManualInstallRemoteApkPath
					+ ". Dosya Yonetici > Download > SelriZa altindan manuel kurulum yapin. Detay: "
					+ installOutput.Trim());
			}

			return Fail((alreadyInstalled
				? "Telefondaki SelriZa helper guncellenemedi. Eski APK ile test baslatilmadi: "
				: "SelriZa helper kurulamadi: ")
				+ installOutput.Trim());
		}

		for (var attempt = 0; attempt < 10; attempt++)
		{
			Thread.Sleep(ContactsExportPollDelayMs);

			if (IsHelperAppInstalled(adbDeviceId))
			{
				_log?.Invoke(alreadyInstalled
					? "SelriZa helper donanim testi icin guncellendi."
					: "SelriZa helper donanim testi icin hazir.");
				return Ok(alreadyInstalled
					? "SelriZa helper donanim testi icin guncellendi."
					: "SelriZa helper donanim testi icin hazir.");
			}
		}

		_log?.Invoke("SelriZa helper donanim testi kurulumu dogrulanamadi.");
		return Fail("SelriZa helper donanim testi icin dogrulanamadi.");
	}

	private string InstallHelperApk(string adbDeviceId, string apkPath)
	{
		// Tries a replace install that also grants runtime permissions (-g). Only when the output
		// says that grant permission is missing does it retry without -g; any other failure is
		// returned as it is.
		var installOutput = _adb.ExecuteAdbCommand($"-s {adbDeviceId} install -r -g \"{apkPath}\"");
		if (!RequiresInstallWithoutGrant(installOutput))
			return installOutput;

		_log?.Invoke("Bu cihaz -g ile kurulum izni vermedi. Normal kurulum deneniyor...");
		return _adb.ExecuteAdbCommand($"-s {adbDeviceId} install -r \"{apkPath}\"");
	}

	/// <summary>
	/// Pushes the APK into a Download subfolder so the user can install it from a file manager. A
	/// push output containing "failed" also counts as failure.
	/// </summary>
	private OperationResult CopyHelperApkForManualInstall(string adbDeviceId, string apkPath)
	{
		try
		{
			_log?.Invoke("Otomatik kurulum basarisiz. APK telefon hafizasina kopyalaniyor...");
			_adb.ExecuteShellCommand(adbDeviceId, $"mkdir -p \"{ManualInstallRemoteFolder}\"");

			var pushOutput = _adb.ExecuteAdbCommand($"-s {adbDeviceId} push \"{apkPath}\" \"{ManualInstallRemoteApkPath}\"");
			if (ContainsAdbError(pushOutput) || pushOutput.Contains("failed", StringComparison.OrdinalIgnoreCase))
			{
				_log?.Invoke("APK telefon hafizasina kopyalanamadi.");
				return Fail("APK telefon hafizasina kopyalanamadi: " + pushOutput.Trim());
			}

			_log?.Invoke("SelriZa helper telefona kopyalandi.");
			_log?.Invoke("Manuel kurulum yolu: Dahili Depolama/Download/SelriZa/SelriZaHelper.apk");
			return Ok("APK manuel kurulum icin telefona kopyalandi.");
		}
		catch (Exception ex)
		{
			_log?.Invoke("APK telefona kopyalanirken hata olustu.");
			return Fail("APK telefona kopyalanamadi: " + ex.Message);
		}
	}

	/// <summary>
	/// Looks next to the executable first and then in its Resources subfolder, and returns an empty
	/// string when neither file exists.
	/// </summary>
	private static string GetHelperApkPath()
	{
		var baseDir = AppDomain.CurrentDomain.BaseDirectory;
		var directPath = Path.Combine(baseDir, HelperApkFileName);

		if (File.Exists(directPath))
			return directPath;

		var resourcesPath = Path.Combine(baseDir, "Resources", HelperApkFileName);
		if (File.Exists(resourcesPath))
			return resourcesPath;

		return string.Empty;
	}

	/// <summary>
	/// An explicit AdbDeviceId wins; otherwise DeviceId is used only for ADB connections, and every
	/// other connection type gives an empty string.
	/// </summary>
	private static string GetAdbDeviceId(DeviceInfo deviceInfo)
	{
		if (deviceInfo == null)
			return string.Empty;

		if (!string.IsNullOrWhiteSpace(deviceInfo.AdbDeviceId))
			return deviceInfo.AdbDeviceId;

		return deviceInfo.ConnectionType switch
		{
			DeviceConnectionType.Adb => deviceInfo.DeviceId,
			_ => string.Empty
		};
	}

	/// <summary>
	/// A bare file name has no directory part, so nothing is created and the file goes to the
	/// current directory.
	/// </summary>
	private static void EnsureOutputDirectory(string outputPath)
	{
		var directory = Path.GetDirectoryName(outputPath);

		if (!string.IsNullOrWhiteSpace(directory))
			Directory.CreateDirectory(directory);
	}

	private static bool IsValidBackupFile(string path)
	{
		return File.Exists(path) && new FileInfo(path).Length > 2;
	}

	/// <summary>
	/// Lowercases once and looks for a fixed set of ADB error phrases; blank output is never
	/// treated as an error.
	/// </summary>
	private static bool ContainsAdbError(string output)
	{
		if (string.IsNullOrWhiteSpace(output))
			return false;

		var lower = output.ToLowerInvariant();

		return lower.Contains("error:")
			|| lower.Contains("adb.exe: error")
			|| lower.Contains("exception occurred")
			|| lower.Contains("no devices/emulators found");
	}

	private static bool ContainsDeviceConnectionError(string output)
	{
		if (string.IsNullOrWhiteSpace(output))
			return false;

		var lower = output.ToLowerInvariant();

		return lower.Contains("device not found")
			|| lower.Contains("device offline")
			|| lower.Contains("no devices/emulators found");
	}

	/// <summary>
	/// Detects the message a device gives when it refuses the -g grant flag, which triggers the
	/// retry without -g.
	/// </summary>
	private static bool RequiresInstallWithoutGrant(string output)
	{
		if (string.IsNullOrWhiteSpace(output))
			return false;

		var lower = output.ToLowerInvariant();

		return lower.Contains("install_grant_runtime_permissions")
			|| lower.Contains("you need the android.permission.install_grant_runtime_permissions permission");
	}

	/// <summary>
	/// Parses each line of the phones query for display_name and data1. Lines without a number are
	/// skipped, and exceptions on a line are swallowed so one bad row does not stop parsing.
	/// </summary>
	private List<(string, string)> ParseBasic(string? input)
	{
		var list = new List<(string, string)>();

		if (string.IsNullOrWhiteSpace(input))
			return list;

		foreach (var line in input.Split('\n'))
		{
			try
			{
				var display = Extract(line, "display_name=");
				var number = Extract(line, "data1=");

				if (string.IsNullOrWhiteSpace(number))
					continue;

				list.Add((display, number));
			}
			catch
			{
			}
		}

		// Distinct compares both tuple fields, so the same number under two different names is
		// kept twice.
		return [.. list.Distinct()];
	}

	/// <summary>
	/// Merges data rows by raw_contact_id into one name-and-phone pair. For example, rows
	/// "raw_contact_id=7, mimetype=…/name, data1=Ali" and "raw_contact_id=7, mimetype=…/phone_v2,
	/// data1=555" give ("Ali", "555"). Any mimetype containing "name" or "phone" counts, and later
	/// rows overwrite earlier values for the same id.
	/// </summary>
	private List<(string, string)> ParseAdvanced(string? input)
	{
		var dict = new Dictionary<string, (string name, string phone)>();

		if (string.IsNullOrWhiteSpace(input))
			return [];

		foreach (var line in input.Split('\n'))
		{
			try
			{
				if (!line.Contains("raw_contact_id"))
					continue;

				var rawId = Extract(line, "raw_contact_id=");
				var data1 = Extract(line, "data1=");
				var mime = Extract(line, "mimetype=");

				if (string.IsNullOrWhiteSpace(rawId) || string.IsNullOrWhiteSpace(data1))
					continue;

				// Starts a contact with empty name and phone so rows can fill either field in any
				// order.
				if (!dict.ContainsKey(rawId))
					dict[rawId] = ("", "");

				// The tuple is a value copy, so it must be written back to the dictionary after
				// the fields are changed.
				var c = dict[rawId];

				if (mime.Contains("name", StringComparison.OrdinalIgnoreCase))
					c.name = data1;

				if (mime.Contains("phone", StringComparison.OrdinalIgnoreCase))
					c.phone = data1;

				dict[rawId] = c;
			}
			catch
			{
			}
		}

		// Contacts that got a name but never a phone number are dropped.
		return [.. dict.Values.Where(x => !string.IsNullOrWhiteSpace(x.phone)).Distinct()];
	}

	/// <summary>
	/// Removes duplicate pairs, repairs names, changes null fields to empty strings and writes
	/// indented UTF-8 JSON in the same name/phone shape that the helper path checks.
	/// </summary>
	private static void WriteJson(string path, List<(string name, string phone)> contacts)
	{
		var json = JsonSerializer.Serialize(
			contacts.Distinct().Select(x => new ContactBackupItem
			{
				Name = RepairMojibake(x.name ?? string.Empty),
				Phone = x.phone ?? string.Empty
			}).ToList(),
			new JsonSerializerOptions
			{
				WriteIndented = true
			});

		File.WriteAllText(path, json, Encoding.UTF8);
	}

	/// <summary>
	/// Rewrites a backup file only when at least one name changed. It returns true only after that
	/// rewrite, and returns false for a missing file, an empty list, no changes or any read, parse
	/// or write error.
	/// </summary>
	public static bool NormalizeContactBackupFile(string path)
	{
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
			return false;

		try
		{
			var content = File.ReadAllText(path, Encoding.UTF8);
			// Case-insensitive matching lets keys like "Name" or "NAME" load as well as "name".
			var contacts = JsonSerializer.Deserialize<List<ContactBackupItem>>(content, new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			});

			if (contacts is null || contacts.Count == 0)
				return false;

			var changed = false;
			foreach (var contact in contacts)
			{
				var repairedName = RepairMojibake(contact.Name);
				if (!string.Equals(contact.Name, repairedName, StringComparison.Ordinal))
				{
					contact.Name = repairedName;
					changed = true;
				}
			}

			if (!changed)
				return false;

			var updatedJson = JsonSerializer.Serialize(contacts, new JsonSerializerOptions
			{
				WriteIndented = true
			});

			File.WriteAllText(path, updatedJson, Encoding.UTF8);
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Replaces each listed multi-character sequence with the single Turkish letter or punctuation
	/// mark on its right. The replacements run in order on the whole string; empty or null input
	/// gives an empty string.
	/// </summary>
	private static string RepairMojibake(string value)
	{
		if (string.IsNullOrEmpty(value))
			return string.Empty;

		return value
			.Replace("Ã‡", "Ç", StringComparison.Ordinal)
			.Replace("Ã§", "ç", StringComparison.Ordinal)
			.Replace("Ä°", "İ", StringComparison.Ordinal)
			.Replace("Ä±", "ı", StringComparison.Ordinal)
			.Replace("Ã–", "Ö", StringComparison.Ordinal)
			.Replace("Ã¶", "ö", StringComparison.Ordinal)
			.Replace("Åž", "Ş", StringComparison.Ordinal)
			.Replace("ÅŸ", "ş", StringComparison.Ordinal)
			.Replace("Ãœ", "Ü", StringComparison.Ordinal)
			.Replace("Ã¼", "ü", StringComparison.Ordinal)
			.Replace("ÄŸ", "ğ", StringComparison.Ordinal)
			.Replace("Äž", "Ğ", StringComparison.Ordinal)
			.Replace("â€™", "'", StringComparison.Ordinal)
			.Replace("â€˜", "'", StringComparison.Ordinal)
			.Replace("â€œ", "\"", StringComparison.Ordinal)
			.Replace("â€\u009d", "\"", StringComparison.Ordinal)
			.Replace("â€“", "-", StringComparison.Ordinal)
			.Replace("â€”", "-", StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns the trimmed text after the first occurrence of key up to the next comma, or to the
	/// end of the line. For example, key "data1=" on "x, data1=555 12, y" gives "555 12". A value
	/// that itself contains a comma is cut at that comma.
	/// </summary>
	private static string Extract(string source, string key)
	{
		var index = source.IndexOf(key, StringComparison.Ordinal);

		if (index == -1)
			return string.Empty;

		var value = source[(index + key.Length)..];
		var comma = value.IndexOf(',');

		if (comma != -1)
			value = value[..comma];

		return value.Trim();
	}

	private static OperationResult Ok(string msg)
	{
		return new OperationResult
		{
			Success = true,
			Message = msg
		};
	}

	private static OperationResult Fail(string msg)
	{
		return new OperationResult
		{
			Success = false,
			Message = msg
		};
	}

	/// <summary>
	/// JSON record for one contact, with the property names fixed to "name" and "phone"; missing
	/// fields stay empty strings.
	/// </summary>
	private sealed class ContactBackupItem
	{
		[JsonPropertyName("name")]
		public string Name { get; set; } = string.Empty;

		[JsonPropertyName("phone")]
		public string Phone { get; set; } = string.Empty;
	}
}
