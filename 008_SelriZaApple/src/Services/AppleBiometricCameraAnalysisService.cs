/*
 * Estimates Face ID, TrueDepth, Touch ID and front/rear camera health for an Apple device by
 * merging device info, diagnostics dumps, crash collection and panic-to-hardware links into one
 * newline-separated text. Analyze builds that text, pulls keyword-matching lines per feature, adds
 * fixed hardware-trace lines when certain registry markers appear, then rates each feature with
 * EvaluateFeatureStatus using model-based support from the product type and panic areas from the
 * link result. Per-feature statuses are folded into biometric and camera totals by
 * CombineStatuses' priority order. Any exception is caught and recorded as an error message and
 * warning on the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class AppleBiometricCameraAnalysisService
{
    /// <summary>
    /// Matched case-insensitively as substrings anywhere in a line, so short entries hit any line
    /// containing those letters; lines matching any entry become Face ID evidence, and the same
    /// lines later feed both the Face ID and TrueDepth ratings.
    /// </summary>
    private static readonly string[] FaceIdKeywords =
    {
        "faceid",
        "face id",
        "truedepth",
        "pearl",
        "pearlcamera",
        "dot projector",
        "flood illuminator",
        "ir camera",
        "infrared",
        "depth camera",
        "applespuappinterface",
        "applespuhidinterface",
        "proximitysensorcalibration",
        "applestockholmcontrol",
        "applestockholmspmi",
        "pearlidcapability",
        "pearlcameracapability",
        "frontfacingcameracapability",
        "wirelessboardserialnumber"
    };

    /// <summary>
    /// Touch ID keywords, matched the same way; "sep" and "mesa" are plain substrings, so they also
    /// match inside longer words.
    /// </summary>
    private static readonly string[] TouchIdKeywords =
    {
        "touchid",
        "touch id",
        "mesa",
        "biometrickit",
        "secure enclave",
        "sep",
        "fingerprint"
    };

    /// <summary>
    /// Camera keywords; every camera evidence line later goes to the front or rear rating (or both)
    /// through the substring filters in Analyze.
    /// </summary>
    private static readonly string[] CameraKeywords =
    {
        "camera",
        "frontcamera",
        "rearcamera",
        "backcamera",
        "isp",
        "appleh10",
        "appleh13",
        "camera sensor",
        "still-camera",
        "video-camera",
        "avcapture",
        "mediaserverd camera"
    };

    /// <summary>
    /// Each input object is dereferenced without null checks; a null input or null collection
    /// inside one throws, which the catch turns into ErrorMessage, leaving any statuses already set
    /// in place.
    /// </summary>
    public AppleBiometricCameraAnalysisResult Analyze(
        AppleDeviceInfoResult deviceInfo,
        AppleDiagnosticsRawResult diagnosticsData,
        AppleCrashPanicCollectionResult collection,
        ApplePanicHardwareLinkResult panicHardwareLink)
    {
        var result = new AppleBiometricCameraAnalysisResult();

        try
        {
            var combinedRaw = BuildCombinedRaw(deviceInfo, diagnosticsData, collection, panicHardwareLink);
            var ioRegistryRaw = diagnosticsData.IORegistryRaw ?? string.Empty;
            // Checked directly on the registry dump and on the combined text, so the camera trace
            // lines are added even if the registry text reaches the combined text by another
            // segment.
            var hasIoRegistryCameraIdentity =
                ioRegistryRaw.Contains("\"name\": \"camera\"", StringComparison.OrdinalIgnoreCase)
                || combinedRaw.Contains("\"name\": \"camera\"", StringComparison.OrdinalIgnoreCase)
                || ioRegistryRaw.Contains("RearFacingCameraCapability", StringComparison.OrdinalIgnoreCase)
                || ioRegistryRaw.Contains("FrontFacingCameraCapability", StringComparison.OrdinalIgnoreCase);

            var faceIdEvidence = ExtractEvidence(combinedRaw, FaceIdKeywords);
            var touchIdEvidence = ExtractEvidence(combinedRaw, TouchIdKeywords);
            var cameraEvidence = ExtractEvidence(combinedRaw, CameraKeywords);

            // Runs after extraction, so its fixed lines are appended after the up-to-12 matched
            // lines and escape the Take(12) cap.
            PromotePassiveHardwareEvidence(combinedRaw, faceIdEvidence, cameraEvidence);

            if (hasIoRegistryCameraIdentity)
            {
                // PromotePassiveHardwareEvidence adds these same three lines for the same markers;
                // AddUnique keeps each line only once.
                AddUnique(cameraEvidence, "IODeviceTree / Camera donanim izi bulundu.");
                AddUnique(cameraEvidence, "Rear camera donanim izi bulundu.");
                AddUnique(cameraEvidence, "Front camera donanim izi bulundu.");
            }

            // Merges all evidence in Face ID, Touch ID, camera order, dropping case-insensitive
            // duplicates, so a line matching several keyword sets appears once.
            foreach (var line in faceIdEvidence.Concat(touchIdEvidence).Concat(cameraEvidence))
            {
                AddUnique(result.EvidenceLines, line);
            }

            var faceIdSupported = DetermineFaceIdSupport(deviceInfo.ProductType);
            var touchIdSupported = DetermineTouchIdSupport(deviceInfo.ProductType);
            var cameraSupported = DetermineCameraSupport(deviceInfo.ProductType);
            // Any matched area containing "Camera" counts as a panic signal for Face ID, TrueDepth
            // and both cameras; only "SEP" areas feed Touch ID.
            var hasLinkedPanicSignal = panicHardwareLink.MatchedHardwareAreas.Any(x => x.Contains("Camera", StringComparison.OrdinalIgnoreCase));
            var hasSepPanicSignal = panicHardwareLink.MatchedHardwareAreas.Any(x => x.Contains("SEP", StringComparison.OrdinalIgnoreCase));

            result.FaceIdStatus = EvaluateFeatureStatus(
                faceIdSupported,
                faceIdEvidence,
                hasLinkedPanicSignal,
                "Face ID / TrueDepth tarafinda sorun suphesi var.",
                "Face ID / TrueDepth icin belirgin hata izi bulunmadi.");

            // Uses exactly the same inputs as the Face ID rating, so it always gets the same
            // status value; only the summary texts differ.
            result.TrueDepthStatus = EvaluateFeatureStatus(
                faceIdSupported,
                faceIdEvidence,
                hasLinkedPanicSignal,
                "TrueDepth tarafinda sorun suphesi var.",
                "TrueDepth icin belirgin hata izi bulunmadi.");

            result.TouchIdStatus = EvaluateFeatureStatus(
                touchIdSupported,
                touchIdEvidence,
                hasSepPanicSignal,
                "Touch ID tarafinda sorun suphesi var.",
                "Touch ID icin belirgin hata izi bulunmadi.");

            // Front camera sees only camera lines mentioning "front", "truedepth" or "depth"; e.g.
            // "Front camera donanim izi bulundu." qualifies, "IODeviceTree / Camera donanim izi
            // bulundu." does not.
            result.FrontCameraStatus = EvaluateFeatureStatus(
                cameraSupported,
                cameraEvidence.Where(line => line.Contains("front", StringComparison.OrdinalIgnoreCase) || line.Contains("truedepth", StringComparison.OrdinalIgnoreCase) || line.Contains("depth", StringComparison.OrdinalIgnoreCase)).ToList(),
                hasLinkedPanicSignal,
                "On kamera tarafinda sorun suphesi var.",
                "On kamera icin belirgin hata izi bulunmadi.");

            // Rear camera takes every line that lacks "front", plus front lines naming "rear" or
            // "back"; generic lines such as "IODeviceTree / Camera donanim izi bulundu." therefore
            // count as rear evidence.
            result.RearCameraStatus = EvaluateFeatureStatus(
                cameraSupported,
                cameraEvidence.Where(line => line.Contains("rear", StringComparison.OrdinalIgnoreCase) || line.Contains("back", StringComparison.OrdinalIgnoreCase) || !line.Contains("front", StringComparison.OrdinalIgnoreCase)).ToList(),
                hasLinkedPanicSignal,
                "Arka kamera tarafinda sorun suphesi var.",
                "Arka kamera icin belirgin hata izi bulunmadi.");

            if (touchIdSupported == false)
            {
                result.TouchIdStatus = "Desteklenmiyor";
            }

            // When camera support is known and a hardware-trace line exists, an unreadable camera
            // rating is lifted to "Normal"; ratings of "Kontrol Gerek" or "Sorun Suphesi" are left
            // unchanged.
            if (cameraSupported == true && cameraEvidence.Any(line =>
                    line.Contains("camera donanim izi bulundu", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("rear camera", StringComparison.OrdinalIgnoreCase)))
            {
                if (result.RearCameraStatus.Equals("Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
                {
                    result.RearCameraStatus = "Normal";
                }

                if (result.FrontCameraStatus.Equals("Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
                {
                    result.FrontCameraStatus = "Normal";
                }
            }

            // Combined by priority, so a single "Sorun Suphesi" among the three outweighs two
            // "Normal" values.
            result.BiometricOverallStatus = CombineStatuses(new[]
            {
                result.FaceIdStatus,
                result.TrueDepthStatus,
                result.TouchIdStatus
            });

            result.CameraOverallStatus = CombineStatuses(new[]
            {
                result.FrontCameraStatus,
                result.RearCameraStatus
            });

            // Either support value being null means the product type was empty or did not match
            // the iPhone rules, so the ratings rest on evidence alone.
            if (!faceIdSupported.HasValue || !touchIdSupported.HasValue)
            {
                result.Warnings.Add("Model destegi kisitli dogrulandi; biyometrik yorum yaklasik aile kurallarina dayanir.");
            }

            result.Warnings.Add("Apple Parts and Service History bilgisi cihazin Ayarlar > Genel > Hakkinda ekranindan ayrica dogrulanmalidir.");

            result.Summary =
                $"Biometric: {result.BiometricOverallStatus}. Kamera: {result.CameraOverallStatus}.";
        }
        catch
        {
            result.ErrorMessage = "Biometric/kamera on analizi tamamlanamadi.";
            result.Warnings.Add(result.ErrorMessage);
        }

        return result;
    }

    /// <summary>
    /// Each segment may span many lines; joining with newlines lets ExtractEvidence split and test
    /// the whole text line by line.
    /// </summary>
    private static string BuildCombinedRaw(
        AppleDeviceInfoResult deviceInfo,
        AppleDiagnosticsRawResult diagnosticsData,
        AppleCrashPanicCollectionResult collection,
        ApplePanicHardwareLinkResult panicHardwareLink)
    {
        var segments = new List<string>();

        // Device info key/value pairs become "Key: Value" lines so keywords can match either key
        // names or values.
        segments.AddRange(deviceInfo.RawInfo.Select(item => item.Key + ": " + item.Value));

        if (!string.IsNullOrWhiteSpace(diagnosticsData.IdeviceInfoRaw))
        {
            segments.Add(diagnosticsData.IdeviceInfoRaw);
        }

        if (diagnosticsData.IdeviceInfoDomains.Count > 0)
        {
            // Each domain gets a "[name]" header line before its content; the header itself is
            // matched against keywords like any other line.
            segments.AddRange(diagnosticsData.IdeviceInfoDomains
                .Select(item => $"[{item.Key}]{Environment.NewLine}{item.Value}"));
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.MobileGestaltRaw))
        {
            segments.Add(diagnosticsData.MobileGestaltRaw);
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.IORegistryRaw))
        {
            segments.Add(diagnosticsData.IORegistryRaw);
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.DiagnosticsRaw))
        {
            segments.Add(diagnosticsData.DiagnosticsRaw);
        }

        if (!string.IsNullOrWhiteSpace(collection.RawSummary))
        {
            segments.Add(collection.RawSummary);
        }

        if (!string.IsNullOrWhiteSpace(panicHardwareLink.RawPanicSummary))
        {
            segments.Add(panicHardwareLink.RawPanicSummary);
        }

        // Panic evidence lines are included, so panic text can supply keyword matches and negative
        // tokens such as "panic" to the feature ratings.
        segments.AddRange(panicHardwareLink.EvidenceLines);

        // Blank segments, including blank panic evidence lines, are dropped before joining.
        return string.Join(Environment.NewLine, segments.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Returns trimmed, de-duplicated lines containing any keyword, at most the first 12 in input
    /// order; empty or whitespace input yields an empty list.
    /// </summary>
    private static List<string> ExtractEvidence(string rawText, IEnumerable<string> keywords)
    {
        var matches = new List<string>();
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return matches;
        }

        var lines = rawText
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        foreach (var line in lines)
        {
            // Lines longer than 220 characters or judged to be encoded blobs are skipped even if
            // they contain a keyword.
            if (line.Length > 220 || LooksLikeEncodedNoise(line))
            {
                continue;
            }

            if (keywords.Any(keyword => line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                AddUnique(matches, line);
            }
        }

        // The cap is applied after de-duplication, so 12 distinct lines survive when more match.
        return matches.Take(12).ToList();
    }

    /// <summary>
    /// Adds fixed summary lines when specific registry markers appear anywhere in the combined
    /// text, giving positive evidence even if no single line survived extraction.
    /// </summary>
    private static void PromotePassiveHardwareEvidence(string combinedRaw, List<string> faceIdEvidence, List<string> cameraEvidence)
    {
        if (string.IsNullOrWhiteSpace(combinedRaw))
        {
            return;
        }

        // A camera name node alone also counts as a TrueDepth trace here, not only the Pearl or
        // SPU markers.
        if (combinedRaw.Contains("AppleSPUHIDInterface", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("AppleSPUAppInterface", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("pearl-sep", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("\"name\": \"camera\"", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("PearlCameraCapability", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("PearlIDCapability", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(faceIdEvidence, "AppleSPU / TrueDepth donanim izi bulundu.");
        }

        if (combinedRaw.Contains("ProximitySensorCalibration", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("ProximitySensorCapability", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(faceIdEvidence, "Proximity / Distance Sensor izi bulundu.");
        }

        if (combinedRaw.Contains("\"name\": \"camera\"", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("RearFacingCameraCapability", StringComparison.OrdinalIgnoreCase) ||
            combinedRaw.Contains("FrontFacingCameraCapability", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(cameraEvidence, "IODeviceTree / Camera donanim izi bulundu.");
            AddUnique(cameraEvidence, "Rear camera donanim izi bulundu.");
            AddUnique(cameraEvidence, "Front camera donanim izi bulundu.");
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: unsupported, no evidence with unknown
    /// support, negative plus panic, negative, positive, supported with any evidence, else
    /// unreadable. The summary strings passed in are not used in the returned value.
    /// </summary>
    private static string EvaluateFeatureStatus(
        bool? supported,
        List<string> evidence,
        bool hasLinkedPanicSignal,
        string suspectSummary,
        string normalSummary)
    {
        if (supported == false)
        {
            return "Desteklenmiyor";
        }

        // Unknown support with no evidence is unreadable; known support with no evidence also ends
        // as "Kisitli / Okunamadi" further down, since no token check can match an empty list.
        if (evidence.Count == 0 && supported is null)
        {
            return "Kisitli / Okunamadi";
        }

        // E.g. evidence "camera timeout" with a Camera panic area gives "Sorun Suphesi"; the same
        // line without the panic signal gives "Kontrol Gerek".
        if (ContainsNegativeEvidence(evidence) && hasLinkedPanicSignal)
        {
            return "Sorun Suphesi";
        }

        if (ContainsNegativeEvidence(evidence))
        {
            return "Kontrol Gerek";
        }

        // Negative tokens are checked first, so a line like "PearlIDCapability error" rates as a
        // problem even though it also holds a positive token.
        if (ContainsPositiveEvidence(evidence))
        {
            return "Normal";
        }

        // Supported features whose evidence has neither negative nor positive tokens still count
        // as "Normal".
        if ((supported ?? false) && evidence.Count > 0)
        {
            return "Normal";
        }

        if (!(supported ?? false))
        {
            return "Kisitli / Okunamadi";
        }

        return "Kisitli / Okunamadi";
    }

    /// <summary>
    /// True when any line contains any token as a case-insensitive substring, e.g. "failed" matches
    /// "fail".
    /// </summary>
    private static bool ContainsNegativeEvidence(IEnumerable<string> evidence)
    {
        string[] negativeTokens =
        {
            "error",
            "fail",
            "panic",
            "timeout",
            "missing",
            "not found",
            "unresponsive",
            "invalid"
        };

        return evidence.Any(line => negativeTokens.Any(token => line.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
    }

    /// <summary>
    /// Tokens include the fixed lines added in Analyze and PromotePassiveHardwareEvidence, so those
    /// added lines always rate as positive unless a negative token is also present.
    /// </summary>
    private static bool ContainsPositiveEvidence(IEnumerable<string> evidence)
    {
        string[] positiveTokens =
        {
            "capability",
            "serial",
            "calibration",
            "applespu",
            "stockholm",
            "proximitysensorcalibration",
            "wirelessboardserialnumber",
            "pearlidcapability",
            "pearlcameracapability",
            "biometric / face id izi bulundu",
            "truedepth / biometric donanim verileri",
            "truedepth donanim izi bulundu",
            "camera donanim izi bulundu",
            "rear camera donanim izi bulundu",
            "front camera donanim izi bulundu",
            "infrared / depth camera izi bulundu",
            "proximity / distance sensor izi bulundu"
        };

        return evidence.Any(line => positiveTokens.Any(token => line.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
    }

    /// <summary>
    /// Returns true or false only for "iPhone..." product types; empty, non-iPhone or unparsable
    /// values give null, e.g. "iPad8,1" gives null.
    /// </summary>
    private static bool? DetermineFaceIdSupport(string productType)
    {
        if (string.IsNullOrWhiteSpace(productType))
        {
            return null;
        }

        var normalized = productType.Trim();
        if (normalized.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
        {
            // Explicit model lists are checked before the major-number rule, overriding it in both
            // directions; e.g. "iPhone12,8" gives false although its major 12 would give true.
            if (normalized.Equals("iPhone10,3", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone10,6", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.Equals("iPhone12,8", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone14,6", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone17,3", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "iPhone13,2" parses to 13, giving true; "iPhone9,1" parses to 9, giving false; a
            // parse result of 0 falls through to null.
            var major = ParseMajor(normalized, "iPhone");
            if (major >= 11)
            {
                return true;
            }

            if (major > 0)
            {
                return false;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirror of DetermineFaceIdSupport with every true and false swapped, using the same explicit
    /// lists and the same major threshold of 11.
    /// </summary>
    private static bool? DetermineTouchIdSupport(string productType)
    {
        if (string.IsNullOrWhiteSpace(productType))
        {
            return null;
        }

        var normalized = productType.Trim();
        if (normalized.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
        {
            if (normalized.Equals("iPhone10,3", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone10,6", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (normalized.Equals("iPhone12,8", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone14,6", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("iPhone17,3", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var major = ParseMajor(normalized, "iPhone");
            if (major >= 11)
            {
                return false;
            }

            if (major > 0)
            {
                return true;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the digits between the prefix and the first comma, e.g. "iPhone13,2" gives 13; a comma
    /// right after the prefix, as in "iPhone,1", is not cut off, so the parse fails and 0 is
    /// returned.
    /// </summary>
    private static int ParseMajor(string value, string prefix)
    {
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var suffix = value.Substring(prefix.Length);
        var commaIndex = suffix.IndexOf(',');
        if (commaIndex > 0)
        {
            suffix = suffix.Substring(0, commaIndex);
        }

        // A result of 0 means the value could not be read; callers treat only values above 0 as a
        // known model.
        return int.TryParse(suffix, out var major) ? major : 0;
    }

    /// <summary>
    /// Any iPhone or iPad product type counts as having cameras; every other value gives null
    /// rather than false.
    /// </summary>
    private static bool? DetermineCameraSupport(string productType)
    {
        if (string.IsNullOrWhiteSpace(productType))
        {
            return null;
        }

        if (productType.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase) ||
            productType.StartsWith("iPad", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return null;
    }

    /// <summary>
    /// Priority order is "Sorun Suphesi", "Kontrol Gerek", "Normal", "Desteklenmiyor", then
    /// "Kisitli / Okunamadi"; e.g. {"Desteklenmiyor", "Normal", "Kisitli / Okunamadi"} gives
    /// "Normal". An empty input gives "Kisitli / Okunamadi".
    /// </summary>
    private static string CombineStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
        {
            return "Sorun Suphesi";
        }

        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
        {
            return "Kontrol Gerek";
        }

        if (statuses.Any(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase)))
        {
            return "Normal";
        }

        if (statuses.Any(status => string.Equals(status, "Desteklenmiyor", StringComparison.OrdinalIgnoreCase)))
        {
            return "Desteklenmiyor";
        }

        return "Kisitli / Okunamadi";
    }

    /// <summary>
    /// Ignores blank values and stores the trimmed text only if no case-insensitive equal entry
    /// exists, so list order reflects first insertion.
    /// </summary>
    private static void AddUnique(List<string> target, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!target.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value.Trim());
        }
    }

    /// <summary>
    /// Treats a line as encoded data only when its space-free form has at least 60 characters and
    /// 50 letters or digits, and then either contains "==" or has more than a third of its
    /// characters as 'A'.
    /// </summary>
    private static bool LooksLikeEncodedNoise(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var compact = value.Replace(" ", string.Empty);
        var alnumCount = compact.Count(char.IsLetterOrDigit);
        if (compact.Length < 60 || alnumCount < 50)
        {
            return false;
        }

        if (!compact.Contains("==", StringComparison.Ordinal))
        {
            // E.g. a 90-character compact line without "==" is flagged when it contains 31 or more
            // 'A' characters, since 90 / 3 is 30.
            return compact.Count(ch => ch == 'A') > compact.Length / 3;
        }

        return true;
    }
}
