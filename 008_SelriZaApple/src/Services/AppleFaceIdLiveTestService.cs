/*
 * Judges the health of the Face ID / TrueDepth parts, and whether Wi-Fi and Bluetooth can be read,
 * from text evidence. It works in one of two ways: passively from an existing hardware analysis
 * report, or live by running an idevicesyslog process for a fixed time. AnalyzePassiveSignals
 * first trusts the pre-analysis biometric summary when it is usable. Otherwise it keyword-filters
 * the raw device and diagnostic text and only marks parts "Normal" for Face ID models. RunAsync
 * captures syslog lines, filters them through ExtractEvidence, and PopulateStatuses grades each
 * part with Evaluate and merges the four core parts with CombineCoreStatuses. The only instance
 * state is _runningProcess, which lets Stop kill a capture that RunAsync started.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class AppleFaceIdLiveTestService
{
    /// <summary>
    /// Case-insensitive substrings that ExtractEvidence uses to keep a line. Broad entries such as
    /// "camera" and "springboard" let any line that mentions them through.
    /// </summary>
    private static readonly string[] FaceKeywords =
    {
        "faceid",
        "face id",
        "truedepth",
        "pearl",
        "pearlcamera",
        "biometrickit",
        "infrared",
        "ir camera",
        "dot projector",
        "dot matrix",
        "flood illuminator",
        "distance sensor",
        "proximity",
        "depth camera",
        "front camera",
        "backboardd",
        "springboard",
        "mediaserverd",
        "camera",
        "pearlcam",
        "proximitysensor",
        "applespuappinterface",
        "applespuhidinterface",
        "proximitysensorcalibration",
        "applestockholmcontrol",
        "applestockholmspmi",
        "pearlidcapability",
        "pearlcameracapability"
    };

    /// <summary>
    /// These are matched as plain substrings, so "bt" hits any word that contains those two
    /// letters, such as "debt".
    /// </summary>
    private static readonly string[] WifiBluetoothKeywords =
    {
        "wifi",
        "wi-fi",
        "bluetooth",
        "bt",
        "wifiaddress",
        "bluetoothaddress"
    };

    /// <summary>
    /// Set by RunAsync for the length of one capture and cleared in its finally block. Stop reads
    /// it to kill that capture from outside.
    /// </summary>
    private Process? _runningProcess;

    /// <summary>
    /// The result starts as "Veri yakalanamadi" with a "not found" summary. A null report or a null
    /// DeviceInfo returns that default unchanged.
    /// </summary>
    public AppleFaceIdLiveTestResult AnalyzePassiveSignals(AppleHardwareAnalysisReport report)
    {
        var result = new AppleFaceIdLiveTestResult
        {
            Status = "Veri yakalanamadi",
            Summary = "Pasif TrueDepth verisi bulunamadi."
        };

        if (report?.DeviceInfo == null)
            return result;

        // First path: when the pre-analysis biometric summary has a usable status or matching
        // evidence, its statuses are normalized and used. The method then returns without reading
        // any raw diagnostics.
        var biometric = report.PreAnalysis?.BiometricCamera;
        if (biometric != null && CanUseBiometricSummary(biometric))
        {
            var faceStatus = NormalizeLiveStatus(biometric.FaceIdStatus);
            var trueDepthStatus = NormalizeLiveStatus(biometric.TrueDepthStatus);
            var passiveTrueDepthConfirmed = biometric.EvidenceLines.Any(line =>
                line.Contains("TrueDepth", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Face ID", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("FaceID", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("AppleSPU", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Stockholm", StringComparison.OrdinalIgnoreCase));

            // One Normal status or one matching evidence line confirms all three TrueDepth parts
            // together, unless either status is Sorun Suphesi.
            var faceConfirmed = !string.Equals(faceStatus, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(trueDepthStatus, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase) &&
                                (string.Equals(faceStatus, "Normal", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(trueDepthStatus, "Normal", StringComparison.OrdinalIgnoreCase) ||
                                 passiveTrueDepthConfirmed);

            // When the parts are not confirmed, Face ID takes the normalized face status and both
            // infrared parts take the TrueDepth status. For example, "Desteklenmiyor" and "Veri
            // yakalanamadi" with no matching evidence are copied through as they are.
            result.FaceIdStatus = faceConfirmed ? "Normal" : faceStatus;
            result.InfraredCameraStatus = faceConfirmed ? "Normal" : trueDepthStatus;
            result.InfraredDotMatrixStatus = faceConfirmed ? "Normal" : trueDepthStatus;
            // The distance sensor is also "Normal" when any RawInfo key contains "Proximity", even
            // if the other parts were not confirmed.
            result.DistanceSensorStatus = faceConfirmed || report.DeviceInfo.RawInfo.Keys.Any(key =>
                key.Contains("Proximity", StringComparison.OrdinalIgnoreCase))
                ? "Normal"
                : trueDepthStatus;
            // Wi-Fi and Bluetooth are judged only on whether the address text is readable; syslog
            // or diagnostic evidence plays no part.
            result.WifiStatus = HasReadableIdentity(report.DeviceInfo.WifiAddress) ? "Normal" : "Veri yakalanamadi";
            result.BluetoothStatus = HasReadableIdentity(report.DeviceInfo.BluetoothAddress) ? "Normal" : "Veri yakalanamadi";
            // Example: with no confirmation, both statuses "Veri yakalanamadi" and a Proximity key
            // present, there is one "Normal" among the four, so CombineCoreStatuses returns
            // "Kontrol Gerek".
            result.Status = CombineCoreStatuses(
                result.FaceIdStatus,
                result.InfraredCameraStatus,
                result.InfraredDotMatrixStatus,
                result.DistanceSensorStatus);

            // At most the first six biometric evidence lines are copied, and case-insensitive
            // duplicates are dropped.
            foreach (var line in biometric.EvidenceLines.Take(6))
                AddUnique(result.EvidenceLines, line);

            if (result.EvidenceLines.Count == 0)
                AddUnique(result.EvidenceLines, "TrueDepth / biometric donanim verileri mevcut analizden alindi.");

            result.Summary = "Face ID / TrueDepth durumu mevcut cihaz verileri ve pasif donanim izlerinden uretildi.";
            return result;
        }

        // Second path: RawInfo entries are flattened as "key: value" lines and each non-blank raw
        // diagnostic blob is added. Everything is then split into trimmed, non-empty lines before
        // keyword filtering.
        var evidenceSources = new List<string>();
        evidenceSources.AddRange(report.DeviceInfo.RawInfo.Select(item => item.Key + ": " + item.Value));

        if (!string.IsNullOrWhiteSpace(report.DiagnosticsData?.IdeviceInfoRaw))
            evidenceSources.Add(report.DiagnosticsData.IdeviceInfoRaw);

        if (!string.IsNullOrWhiteSpace(report.DiagnosticsData?.MobileGestaltRaw))
            evidenceSources.Add(report.DiagnosticsData.MobileGestaltRaw);

        if (!string.IsNullOrWhiteSpace(report.DiagnosticsData?.IORegistryRaw))
            evidenceSources.Add(report.DiagnosticsData.IORegistryRaw);

        if (!string.IsNullOrWhiteSpace(report.DiagnosticsData?.DiagnosticsRaw))
            evidenceSources.Add(report.DiagnosticsData.DiagnosticsRaw);

        // ExtractEvidence keeps at most 20 distinct matching lines. hasSpuEvidence and
        // hasProximityEvidence below only ever see those 20, not the full text.
        var extractedEvidence = ExtractEvidence(
            evidenceSources
                .SelectMany(value => value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList());

        // The user sees the short category sentences from BuildCompactEvidence here, not the raw
        // matched lines.
        foreach (var line in BuildCompactEvidence(extractedEvidence))
            AddUnique(result.EvidenceLines, line);

        // Parts are marked "Normal" only when SupportsFaceId accepts the product type and at least
        // one extracted line carries an SPU, TrueDepth or Pearl marker. Lines kept only for Wi-Fi
        // or Bluetooth keywords do not count.
        var supportsFaceId = SupportsFaceId(report.DeviceInfo.ProductType);
        var hasSpuEvidence = extractedEvidence.Any(line =>
            line.Contains("AppleSPU", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("SPUHID", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Stockholm", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Biometric", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("TrueDepth", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Pearl", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("PearlCameraCapability", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("PearlIDCapability", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("fm-spkeys", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("fm-spstatus", StringComparison.OrdinalIgnoreCase));

        var hasProximityEvidence = extractedEvidence.Any(line =>
            line.Contains("Proximity", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Distance", StringComparison.OrdinalIgnoreCase));

        if (supportsFaceId && hasSpuEvidence)
        {
            result.FaceIdStatus = "Normal";
            result.InfraredCameraStatus = "Normal";
            result.InfraredDotMatrixStatus = "Normal";
            result.DistanceSensorStatus = hasProximityEvidence || hasSpuEvidence ? "Normal" : "Veri yakalanamadi";
            result.WifiStatus = HasReadableIdentity(report.DeviceInfo.WifiAddress) ? "Normal" : "Veri yakalanamadi";
            result.BluetoothStatus = HasReadableIdentity(report.DeviceInfo.BluetoothAddress) ? "Normal" : "Veri yakalanamadi";
            result.Status = CombineCoreStatuses(
                result.FaceIdStatus,
                result.InfraredCameraStatus,
                result.InfraredDotMatrixStatus,
                result.DistanceSensorStatus);
            result.Summary = "TrueDepth / biometric donanim izleri pasif okumada bulundu. " +
                             "Canli tus etkilesimi gerekmedi.";

            if (result.EvidenceLines.Count == 0)
                AddUnique(result.EvidenceLines, "TrueDepth / AppleSPU donanim izleri bulundu.");

            return result;
        }

        if (biometric != null)
        {
            var biometricHardFail = string.Equals(biometric.FaceIdStatus, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(biometric.TrueDepthStatus, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase);
            if (biometricHardFail)
            {
                result.FaceIdStatus = biometric.FaceIdStatus;
                result.InfraredCameraStatus = biometric.TrueDepthStatus;
                result.InfraredDotMatrixStatus = biometric.TrueDepthStatus;
                result.DistanceSensorStatus = hasProximityEvidence ? "Normal" : "Veri yakalanamadi";
                result.WifiStatus = HasReadableIdentity(report.DeviceInfo.WifiAddress) ? "Normal" : "Veri yakalanamadi";
                result.BluetoothStatus = HasReadableIdentity(report.DeviceInfo.BluetoothAddress) ? "Normal" : "Veri yakalanamadi";
                result.Status = "Kontrol Gerek";
                result.Summary = "Pasif okumada kisitli TrueDepth izleri bulundu.";
            }
        }

        // Falls through with the default status and summary, keeping any compact evidence lines
        // already added above.
        return result;
    }

    /// <summary>
    /// Starts idevicesyslog for the device, gathers its output for the given duration or until
    /// cancellation, then kills it and grades what it caught. A blank udid or a missing tool
    /// returns early and starts nothing. TestDurationSeconds rounds up, so 2.1 s is stored as 3.
    /// </summary>
    public async Task<AppleFaceIdLiveTestResult> RunAsync(
        string udid,
        string toolPath,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        var result = new AppleFaceIdLiveTestResult
        {
            TestStartedAt = DateTime.Now,
            TestDurationSeconds = (int)Math.Ceiling(duration.TotalSeconds)
        };

        if (string.IsNullOrWhiteSpace(udid))
        {
            result.ErrorMessage = "Cihaz yok";
            result.Status = "Cihaz yok";
            result.Summary = "Face ID canli test icin bagli cihaz bulunamadi.";
            return result;
        }

        if (string.IsNullOrWhiteSpace(toolPath) || !File.Exists(toolPath))
        {
            result.ErrorMessage = "idevicesyslog araci bulunamadi.";
            result.Status = "Arac eksik";
            result.Summary = "Face ID canli test icin idevicesyslog araci bulunamadi.";
            return result;
        }

        try
        {
            // The linked token fires after the duration or when the caller cancels. Either one
            // ends both reader loops and the delay below.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(duration);

            var lines = new List<string>();
            var errors = new List<string>();
            using var process = new Process();
            _runningProcess = process;
            // ArgumentList passes the udid as a single argument with no manual quoting. The
            // working directory is the tool's own folder.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = toolPath,
                ArgumentList = { "-u", udid },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(toolPath) ?? AppContext.BaseDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // Prepends the tool's folder to PATH, using ";" as the separator, so programs and
            // libraries in that folder are found first.
            var workingDirectory = process.StartInfo.WorkingDirectory;
            var currentPath = process.StartInfo.EnvironmentVariables["PATH"] ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(workingDirectory))
                process.StartInfo.EnvironmentVariables["PATH"] = workingDirectory + ";" + currentPath;

            process.Start();

            // The stdout reader keeps at most 400 trimmed, non-blank lines and keeps reading past
            // the cap, which drains the pipe. Cancellation is checked only between lines. A
            // pending ReadLineAsync ends when the killed process closes its stream.
            var readStdOut = Task.Run(async () =>
            {
                while (!process.StandardOutput.EndOfStream && !linkedCts.Token.IsCancellationRequested)
                {
                    var line = await process.StandardOutput.ReadLineAsync();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lock (lines)
                        {
                            if (lines.Count < 400)
                                lines.Add(line.Trim());
                        }
                    }
                }
            }, linkedCts.Token);

            // The stderr reader works the same way, with a cap of 40 lines.
            var readStdErr = Task.Run(async () =>
            {
                while (!process.StandardError.EndOfStream && !linkedCts.Token.IsCancellationRequested)
                {
                    var line = await process.StandardError.ReadLineAsync();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lock (errors)
                        {
                            if (errors.Count < 40)
                                errors.Add(line.Trim());
                        }
                    }
                }
            }, linkedCts.Token);

            try
            {
                // Both the timeout and a caller cancellation are caught here. So a caller
                // cancellation still goes on to kill the process and grade whatever was captured.
                await Task.Delay(duration, linkedCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Intentional stop.
            }

            try
            {
                // Kills the whole process tree. Errors are ignored because the process may exit
                // between the check and the kill.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best effort.
            }

            // The ContinueWith wrappers turn faulted or canceled reader tasks into completed ones,
            // so WhenAll never throws. Both readers finish before the lists are read.
            await Task.WhenAll(readStdOut.ContinueWith(_ => { }), readStdErr.ContinueWith(_ => { }));

            // RawSyslogLines gets the same list the reader filled, so it holds at most 400 lines.
            result.RawSyslogLines = lines;
            foreach (var line in ExtractEvidence(lines))
                AddUnique(result.EvidenceLines, line);

            // The first five stderr lines become warnings only when no evidence was found.
            if (errors.Count > 0 && result.EvidenceLines.Count == 0)
                result.Warnings.AddRange(errors.Take(5));

            // Statuses are worked out before the placeholder line below is added, so that
            // placeholder never counts as evidence.
            PopulateStatuses(result);

            if (lines.Count > 0 && result.EvidenceLines.Count == 0)
                AddUnique(result.EvidenceLines, "Syslog baglantisi kuruldu ancak Face ID / TrueDepth icin anlamli iz yakalanamadi.");
        }
        catch (OperationCanceledException)
        {
            result.Status = "Veri yakalanamadi";
            result.Summary = "Face ID canli test durduruldu.";
        }
        catch
        {
            result.ErrorMessage = "Face ID canli test tamamlanamadi.";
            result.Status = "Okunamadi";
            result.Summary = result.ErrorMessage;
        }
        finally
        {
            // Cleared on every exit path, so Stop does nothing once the run is over. The process
            // object itself is disposed by the using when the try block ends.
            _runningProcess = null;
        }

        return result;
    }

    /// <summary>
    /// Kills the tree of a running capture. RunAsync still waits for its delay to elapse or be
    /// canceled before it grades the lines.
    /// </summary>
    public void Stop()
    {
        try
        {
            if (_runningProcess != null && !_runningProcess.HasExited)
                _runningProcess.Kill(entireProcessTree: true);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Keeps lines that contain any face or Wi-Fi/Bluetooth keyword and drops case-insensitive
    /// duplicates, keeping the first. It returns at most 20 lines in input order.
    /// </summary>
    private static List<string> ExtractEvidence(List<string> lines)
    {
        return lines
            .Where(line => FaceKeywords.Any(keyword => line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           WifiBluetoothKeywords.Any(keyword => line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Each part is graded against the evidence lines with its own keyword set. Serials come from
    /// the first matching line that has a serial field. The overall status uses only the four core
    /// parts, so Wi-Fi and Bluetooth never change it.
    /// </summary>
    private static void PopulateStatuses(AppleFaceIdLiveTestResult result)
    {
        result.FaceIdStatus = Evaluate(result.EvidenceLines, "faceid", "face id", "truedepth", "pearl", "biometrickit", "applespu", "stockholm");
        result.InfraredCameraStatus = Evaluate(result.EvidenceLines, "infrared camera", "ir camera", "infrared", "depth camera", "pearlcamera");
        result.InfraredDotMatrixStatus = Evaluate(result.EvidenceLines, "dot matrix", "dot projector", "flood illuminator", "pearl", "applespu");
        result.DistanceSensorStatus = Evaluate(result.EvidenceLines, "distance sensor", "proximity", "proximitysensorcalibration");
        result.WifiStatus = Evaluate(result.EvidenceLines, "wifi", "wi-fi", "wifiaddress");
        result.BluetoothStatus = Evaluate(result.EvidenceLines, "bluetooth", "bt", "bluetoothaddress");
        result.InfraredCameraSerial = ExtractSerial(result.EvidenceLines, "infrared", "ir camera", "pearlcamera");
        result.InfraredDotMatrixSerial = ExtractSerial(result.EvidenceLines, "dot", "pearl");
        result.DistanceSensorSerial = ExtractSerial(result.EvidenceLines, "distance", "proximity");
        result.Status = CombineCoreStatuses(
            result.FaceIdStatus,
            result.InfraredCameraStatus,
            result.InfraredDotMatrixStatus,
            result.DistanceSensorStatus);

        // With no evidence and no error, the status is already "Veri yakalanamadi". This branch
        // adds the matching summary and a warning that asks the user to handle the device and
        // press the power button.
        if (result.EvidenceLines.Count == 0 && string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            result.Status = "Veri yakalanamadi";
            result.Summary = "Canli testte anlamli syslog verisi yakalanamadi.";
            result.Warnings.Add("Cihazi elinize alin, ekrana bakin ve power tusuna 3-6 defa basin.");
            return;
        }

        result.Summary = $"Face ID canli test durumu: {result.Status}. Face ID: {result.FaceIdStatus}, IR Camera: {result.InfraredCameraStatus}, Dot Matrix: {result.InfraredDotMatrixStatus}.";
    }

    /// <summary>
    /// Precedence: no matching line gives "Veri yakalanamadi"; any match with error, fail or panic
    /// gives "Sorun Suphesi" even if other lines look good. Otherwise any positive marker gives
    /// "Normal", else "Kontrol Gerek". Example: "PearlCamera capability" with key "pearlcamera"
    /// matches, has no bad word and contains "capability", so it is "Normal".
    /// </summary>
    private static string Evaluate(IEnumerable<string> lines, params string[] keys)
    {
        var matches = lines.Where(line => keys.Any(key => line.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        if (matches.Count == 0)
            return "Veri yakalanamadi";

        var bad = matches.Any(line =>
            line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("panic", StringComparison.OrdinalIgnoreCase) >= 0);
        if (bad)
            return "Sorun Suphesi";

        // "ok" must be a whole word, so "token" does not count. The other markers are plain
        // substrings.
        var good = matches.Any(line =>
            Regex.IsMatch(line, @"\bok\b", RegexOptions.IgnoreCase) ||
            line.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0 ||
            Regex.IsMatch(line, @"serial\s*[:=]", RegexOptions.IgnoreCase) ||
            line.IndexOf("capability", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("calibration", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("AppleSPU", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("Stockholm", StringComparison.OrdinalIgnoreCase) >= 0);
        return good ? "Normal" : "Kontrol Gerek";
    }

    /// <summary>
    /// Returns the value after "serial:" or "serial=" on the first line that contains one of the
    /// keys. The value is letters, digits, hyphens or underscores; for example, "IR camera serial:
    /// AB-12" gives "AB-12". It returns an empty string when nothing matches.
    /// </summary>
    private static string ExtractSerial(IEnumerable<string> lines, params string[] keys)
    {
        foreach (var line in lines)
        {
            if (!keys.Any(key => line.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0))
                continue;

            var match = Regex.Match(line, @"serial\s*[:=]\s*(?<value>[A-Za-z0-9\-_]+)", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups["value"].Value.Trim();
        }

        return string.Empty;
    }

    private static string CombineStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
            return "Sorun Suphesi";
        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
            return "Kontrol Gerek";
        if (statuses.Any(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase)))
            return "Normal";
        return "Veri yakalanamadi";
    }

    /// <summary>
    /// Any "Sorun Suphesi" wins. Otherwise two or more "Normal" give "Normal", and any "Kontrol
    /// Gerek" or exactly one "Normal" gives "Kontrol Gerek". Example: Normal, Normal, Kontrol
    /// Gerek, Veri yakalanamadi gives "Normal". Statuses such as "Desteklenmiyor" count toward
    /// nothing.
    /// </summary>
    private static string CombineCoreStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
            return "Sorun Suphesi";

        var normalCount = statuses.Count(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase));
        if (normalCount >= 2)
            return "Normal";

        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)) || normalCount == 1)
            return "Kontrol Gerek";

        return "Veri yakalanamadi";
    }

    /// <summary>
    /// Skips blank values and case-insensitive duplicates by scanning the list, keeping insertion
    /// order.
    /// </summary>
    private static void AddUnique(List<string> target, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        if (!target.Contains(value, StringComparer.OrdinalIgnoreCase))
            target.Add(value);
    }

    /// <summary>
    /// Produces up to four fixed sentences, one for each category that has a matching line, always
    /// in the same order.
    /// </summary>
    private static List<string> BuildCompactEvidence(IEnumerable<string> evidence)
    {
        var lines = new List<string>();

        if (evidence.Any(line => line.Contains("AppleSPU", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("Stockholm", StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add("AppleSPU / TrueDepth donanim izi bulundu.");
        }

        if (evidence.Any(line => line.Contains("Proximity", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("Distance", StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add("Proximity / Distance Sensor izi bulundu.");
        }

        if (evidence.Any(line => line.Contains("Biometric", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("Face ID", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("FaceID", StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add("Biometric / Face ID izi bulundu.");
        }

        if (evidence.Any(line => line.Contains("infrared", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("depth camera", StringComparison.OrdinalIgnoreCase) ||
                                 line.Contains("PearlCameraCapability", StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add("Infrared / Depth Camera izi bulundu.");
        }

        return lines;
    }

    /// <summary>
    /// Requires the "iPhone" prefix. Three listed identifiers are rejected and two are accepted;
    /// any other identifier needs a major number before the comma of at least 11. "iPhone13,2"
    /// gives 13, so true, and "iPhone10,1" gives 10, so false. "iPhone" alone leaves an empty
    /// string, which fails to parse, so false.
    /// </summary>
    private static bool SupportsFaceId(string? productType)
    {
        if (string.IsNullOrWhiteSpace(productType))
            return false;

        if (!productType.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
            return false;

        if (productType.Equals("iPhone12,8", StringComparison.OrdinalIgnoreCase) ||
            productType.Equals("iPhone14,6", StringComparison.OrdinalIgnoreCase) ||
            productType.Equals("iPhone17,3", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (productType.Equals("iPhone10,3", StringComparison.OrdinalIgnoreCase) ||
            productType.Equals("iPhone10,6", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var numericPortion = productType.Substring("iPhone".Length);
        var commaIndex = numericPortion.IndexOf(',');
        if (commaIndex > 0)
            numericPortion = numericPortion.Substring(0, commaIndex);

        return int.TryParse(numericPortion, out var major) && major >= 11;
    }

    /// <summary>
    /// Maps case-insensitively onto the known status words, and any other text becomes "Veri
    /// yakalanamadi". "Kontrol Gerek" and "Sorun Suphesi" are returned with the input's own casing.
    /// "Normal" and "Desteklenmiyor" come back in their canonical form.
    /// </summary>
    private static string NormalizeLiveStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Veri yakalanamadi";

        if (string.Equals(value, "Normal", StringComparison.OrdinalIgnoreCase))
            return "Normal";

        if (string.Equals(value, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        if (string.Equals(value, "Desteklenmiyor", StringComparison.OrdinalIgnoreCase))
            return "Desteklenmiyor";

        return "Veri yakalanamadi";
    }

    /// <summary>
    /// True when either status is non-blank and not an unreadable marker, or when any evidence line
    /// mentions TrueDepth, Face ID or AppleSPU.
    /// </summary>
    private static bool CanUseBiometricSummary(AppleBiometricCameraAnalysisResult biometric)
    {
        var hasUsableStatus = IsUsableBiometricStatus(biometric.FaceIdStatus) ||
                              IsUsableBiometricStatus(biometric.TrueDepthStatus);

        if (hasUsableStatus)
            return true;

        return biometric.EvidenceLines.Any(line =>
            line.Contains("TrueDepth", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Face ID", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("AppleSPU", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The three unreadable markers are rejected only on an exact, case-insensitive match, so any
    /// other wording counts as usable.
    /// </summary>
    private static bool IsUsableBiometricStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return !string.Equals(value, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value, "Okunamadi", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value, "Veri yakalanamadi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks only that the value is non-blank and not "Unknown" or "Okunamadi". The address format
    /// itself is never checked.
    /// </summary>
    private static bool HasReadableIdentity(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value, "Okunamadi", StringComparison.OrdinalIgnoreCase);
    }
}
