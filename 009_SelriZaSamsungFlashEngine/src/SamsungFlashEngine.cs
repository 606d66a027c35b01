/*
 * Validates firmware-flash command-line options, runs a built-in self test, and listens on a
 * serial port, all without sending anything to a device. The validator checks options in a fixed
 * order (arguments, mode, PIT and re-partition flags, then each supplied slot file and the PIT
 * file). It returns the first failure, or an Ok result with one summary message per accepted item.
 * The self test builds five minimal tar files in a new temp folder, runs named checks against the
 * write lock, capabilities, validator, transfer plan builder and error mapper, and deletes the
 * folder afterwards. The probe opens a port, only reads for a set duration, and classifies the
 * bytes by ASCII substring.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using K4os.Compression.LZ4.Streams;

namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungFirmwareInputValidator
{
    /// <summary>
    /// Checks run in a fixed order and the first failure returns at once, so a result carries at
    /// most one error code; options with an unknown argument and a missing AP file report only
    /// UNKNOWN_ARGUMENT.
    /// </summary>
    public EngineValidationResult Validate(EngineCommandLineOptions options)
    {
        if (options.UnknownArguments.Count > 0)
        {
            return Fail("UNKNOWN_ARGUMENT", "Unsupported argument: " + string.Join(", ", options.UnknownArguments));
        }
        if (options.BlockedUnsupportedArguments.Count > 0)
        {
            return Fail("UNSUPPORTED_RISKY_OPTION", "Risky or unsupported option is blocked: " + string.Join(", ", options.BlockedUnsupportedArguments));
        }
        // Mode is compared case-insensitively, so "CSC" or "Home-CSC" pass, while a null mode
        // fails both comparisons.
        if (!string.Equals(options.Mode, "home-csc", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(options.Mode, "csc", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("MODE_NOT_SUPPORTED", "Only --mode home-csc or --mode csc is supported.");
        }
        // A PIT path or an explicit --no-pit must be given; when a PIT path is given, that file is
        // still validated further down.
        if (!options.NoPit && string.IsNullOrWhiteSpace(options.PitPath))
        {
            return Fail("PIT_NOT_CONFIGURED", "--pit <file> or --no-pit is required.");
        }
        // This holds even when NoPit is also set, because only the path is tested here.
        if (options.RePartition && string.IsNullOrWhiteSpace(options.PitPath))
        {
            return Fail("REPARTITION_REQUIRES_PIT", "--repartition requires --pit <file>.");
        }
        if (!options.RePartition && !options.NoRePartition)
        {
            return Fail("REPARTITION_NOT_CONFIGURED", "--repartition or --no-repartition is required.");
        }
        // Only the conflicting pair is rejected; setting neither flag is allowed and is summarised
        // below as no NAND erase.
        if (options.NandErase && options.NoNandErase)
        {
            return Fail("NAND_ERASE_CONFLICT", "--nand-erase and --no-nand-erase cannot be used together.");
        }

        // Each tuple is label, path and missing-file code; slots with blank paths are dropped, so
        // only supplied slots are checked and reported. The CSC path is labelled HOME_CSC in both
        // modes.
        var files = new[]
        {
            ("BL", options.BlPath, "BL_MISSING"),
            ("AP", options.ApPath, "AP_MISSING"),
            ("CP", options.CpPath, "CP_MISSING"),
            ("HOME_CSC", options.CscPath, "HOME_CSC_MISSING"),
            ("USERDATA", options.UserDataPath, "USERDATA_MISSING"),
        }.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).ToList();
        if (files.Count == 0)
        {
            return Fail("WRITABLE_SLOT_MISSING", "At least one writable slot file is required.");
        }

        // Slots are checked in BL, AP, CP, HOME_CSC, USERDATA order, so with two bad files the
        // earlier slot's code is returned.
        foreach (var (label, path, missingCode) in files!)
        {
            var result = ValidateSelectedFile(path!, label, missingCode);
            if (!result.Success)
            {
                return result;
            }
        }
        // The PIT file is only checked once every slot file has passed.
        if (!string.IsNullOrWhiteSpace(options.PitPath))
        {
            var result = ValidatePitFile(options.PitPath);
            if (!result.Success)
            {
                return result;
            }
        }

        var ok = EngineValidationResult.Ok("validation completed");
        foreach (var (label, _, _) in files)
        {
            ok.Messages.Add(label + " file exists");
        }
        if (!string.IsNullOrWhiteSpace(options.PitPath))
        {
            ok.Messages.Add("PIT file exists");
        }
        ok.Messages.Add(options.RePartition
            ? "Re-Partition requested with PIT file"
            : "No Re-Partition confirmed");
        ok.Messages.Add(options.NandErase
            ? "NAND Erase requested and will be sent before partition transfers"
            : "No NAND Erase confirmed");
        // Nothing here does more than open files for reading, so the note is true on every path.
        ok.Messages.Add("No USB/write/protocol operation was performed");
        return ok;
    }

    /// <summary>
    /// Checks existence, extension, non-zero length and openability in that order, building codes
    /// from the label; label "AP" with a .zip file gives "AP_INVALID_EXTENSION".
    /// </summary>
    private static EngineValidationResult ValidateSelectedFile(string path, string label, string missingCode)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Fail(missingCode, label + " file is required.");
        }
        if (!File.Exists(path))
        {
            return Fail(missingCode, label + " file was not found.");
        }
        if (!HasAllowedExtension(path))
        {
            return Fail(label + "_INVALID_EXTENSION", label + " file must be .tar or .tar.md5.");
        }
        var info = new FileInfo(path);
        if (info.Length <= 0)
        {
            return Fail(label + "_EMPTY", label + " file size is 0.");
        }
        try
        {
            // The handle is disposed at once; only whether opening throws matters.
            // FileShare.ReadWrite lets the open succeed while another process has the file open
            // for writing.
            using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return EngineValidationResult.Ok(label + " file is readable.");
        }
        catch (Exception ex)
        {
            return Fail(label + "_UNREADABLE", label + " file is not readable: " + ex.Message);
        }
    }

    /// <summary>
    /// "AP.tar.md5" does not end in ".tar", so it needs its own test; matching ignores case, so
    /// ".TAR" also passes.
    /// </summary>
    private static bool HasAllowedExtension(string path)
    {
        if (path.EndsWith(".tar.md5", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same sequence as slot files but with fixed PIT codes, and only the .pit extension
    /// is accepted.
    /// </summary>
    private static EngineValidationResult ValidatePitFile(string path)
    {
        if (!File.Exists(path))
        {
            return Fail("PIT_MISSING", "PIT file was not found.");
        }
        if (!path.EndsWith(".pit", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("PIT_INVALID_EXTENSION", "PIT file must be .pit.");
        }
        var info = new FileInfo(path);
        if (info.Length <= 0)
        {
            return Fail("PIT_EMPTY", "PIT file size is 0.");
        }
        try
        {
            using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return EngineValidationResult.Ok("PIT file is readable.");
        }
        catch (Exception ex)
        {
            return Fail("PIT_UNREADABLE", "PIT file is not readable: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds the message and the no-operation note to Messages, so failures read like the Ok summary
    /// built in Validate.
    /// </summary>
    private static EngineValidationResult Fail(string code, string message)
    {
        var result = EngineValidationResult.Fail(code, message);
        result.Messages.Add(message);
        result.Messages.Add("No USB/write/protocol operation was performed");
        return result;
    }
}

/// <summary>
/// Each Run appends to _failures when a check returns false or throws, and Execute's exit code
/// depends only on whether that list is empty.
/// </summary>
internal sealed class SamsungEngineSelfTestService
{
    /// <summary>
    /// Holds the name, or "name: message" when the check threw; as an instance field it keeps
    /// entries across repeated Execute calls on one instance.
    /// </summary>
    private readonly List<string> _failures = new();

    public int Execute(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("self-test", "self test started");
        // GUID format "N" gives 32 hex digits without dashes, so concurrent runs get separate
        // folders.
        var dir = Path.Combine(Path.GetTempPath(), "SelriZaSamsungEngineSelfTest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var files = CreateFirmwareSet(dir);
            // Default options must be refused with exactly the preview lock code.
            Run("PublicLock_DefaultFlash_Blocked", () =>
            {
                return !EngineWriteLock.CanWrite(new EngineCommandLineOptions())
                    && string.Equals(EngineWriteLock.BuildLockCode(new EngineCommandLineOptions()), "FLASH_DISABLED_IN_PREVIEW", StringComparison.Ordinal);
            });
            Run("PublicLock_LabArg_Blocked", () =>
            {
                var opt = new EngineCommandLineOptions { EnableRealWriteLab = true };
                // In a public build the lab argument alone never opens a write.
                return !EngineWriteLock.CanWrite(opt)
                    && EngineWriteLock.BuildLockCode(opt) == EngineWriteLock.PublicBuildLockCode;
            });
            // In a lab build, this only requires default options to be refused; otherwise it
            // requires a public build with the real-write flag compiled on, yet default options
            // still refused.
            Run("PublicBuild_Default_WriteRequiresLabArg", () =>
            {
                if (EngineWriteLock.IsInternalLabBuild)
                {
                    return !EngineWriteLock.CanWrite(new EngineCommandLineOptions());
                }
                return EngineWriteLock.IsPublicBuild
                    && !EngineWriteLock.IsInternalLabBuild
                    && EngineWriteLock.EnableSamsungRealWrite
                    && !EngineWriteLock.CanWrite(new EngineCommandLineOptions())
                    && EngineWriteLock.BuildMode == "public";
            });
            // Passes when RealWriteAllowed with the lab argument equals whether the build is both
            // a lab build and write-enabled.
            Run("PublicBuild_LabArg_AllowsArmedWrite", () =>
            {
                // The lab argument arms a write only where the build itself is an armed lab build.
                var opt = new EngineCommandLineOptions { EnableRealWriteLab = true };
                return EngineWriteLock.RealWriteAllowed(opt) == (EngineWriteLock.IsInternalLabBuild && EngineWriteLock.EnableSamsungRealWrite);
            });
            // This check holds only in a public build, so it fails in an internal lab build.
            Run("InternalLabBuild_FlagRecognition", () =>
            {
                return !EngineWriteLock.IsInternalLabBuild
                    && EngineWriteLock.IsPublicBuild
                    && EngineWriteLock.BuildMode == "public";
            });
            Run("Capabilities_PublicSafeMode", () =>
            {
                var capabilities = EngineCapabilities.Create();
                return capabilities.IsPublicBuild
                    && !capabilities.IsInternalLabBuild
                    && capabilities.EngineWriteEnabled == EngineWriteLock.EnableSamsungRealWrite
                    && !capabilities.RealWriteAllowed
                    && capabilities.BuildMode == "public";
            });
            Run("WriteMode_PublicDisabled", () =>
            {
                return EngineWriteLock.WriteMode == "disabled-public"
                    && EngineCapabilities.Create().WriteMode == "disabled-public";
            });
            // Single-slot option sets pass because Validate needs just one supplied slot.
            Run("SingleCP_Validates", () => Validate(BuildOptions(string.Empty, string.Empty, files.Cp, string.Empty)).Success);
            Run("SingleAP_Validates", () => Validate(BuildOptions(string.Empty, files.Ap, string.Empty, string.Empty)).Success);
            Run("NormalCSC_Validates", () =>
            {
                var opt = BuildOptions(files.Bl, files.Ap, files.Cp, files.NormalCsc);
                opt.Mode = "csc";
                return Validate(opt).Success;
            });
            // These options are otherwise valid and add one blocked argument, so the expected code
            // must come from the blocked-argument check, which runs before any file check.
            Run("PIT_Returns_UNSUPPORTED_RISKY_OPTION", () => Validate(BuildBlockedOption(files, "--pit")).Code == "UNSUPPORTED_RISKY_OPTION");
            Run("USERDATA_Returns_UNSUPPORTED_RISKY_OPTION", () => Validate(BuildBlockedOption(files, "--userdata")).Code == "UNSUPPORTED_RISKY_OPTION");
            Run("NandErase_Validates", () =>
            {
                var opt = BuildOptions(files.Bl, files.Ap, files.Cp, string.Empty);
                opt.NoNandErase = false;
                opt.NandErase = true;
                return Validate(opt).Success;
            });
            Run("NandErase_NormalCSC_Validates", () =>
            {
                var opt = BuildOptions(files.Bl, files.Ap, files.Cp, files.NormalCsc);
                opt.Mode = "csc";
                opt.NoNandErase = false;
                opt.NandErase = true;
                return Validate(opt).Success;
            });
            Run("RePartition_Returns_UNSUPPORTED_RISKY_OPTION", () => Validate(BuildBlockedOption(files, "--repartition")).Code == "UNSUPPORTED_RISKY_OPTION");
            // Items sorted by StageOrder must join to "BL,AP,CP,HOME_CSC", and each item's
            // writability must match the compiled real-write flag.
            Run("TransferStageOrder_BL_AP_CP_CSC", () =>
            {
                var plan = new SamsungOdinTransferPlanBuilder().Build(BuildOptions(files.Bl, files.Ap, files.Cp, files.HomeCsc));
                return string.Join(",", plan.Items.OrderBy(item => item.StageOrder).Select(item => item.Slot)) == "BL,AP,CP,HOME_CSC"
                    && plan.Items.All(item => item.IsWritableInCurrentBuild == EngineWriteLock.EnableSamsungRealWrite);
            });
            Run("ErrorMapping_KnownCodes", () =>
            {
                return SamsungOdinErrorMapper.ToCode(SamsungOdinProtocolError.DeviceNotFound) == "DEVICE_NOT_FOUND"
                    && SamsungOdinErrorMapper.ToCode(SamsungOdinProtocolError.HandshakeFailed) == "HANDSHAKE_FAILED"
                    && SamsungOdinErrorMapper.ToCode(SamsungOdinProtocolError.TransferNotAllowed) == "TRANSFER_NOT_ALLOWED"
                    && SamsungOdinErrorMapper.ToExitCode(SamsungOdinProtocolError.WriteDisabled) == 20;
            });
            Run("NoDataWritten_PublicBuild", () => !EngineWriteLock.RealWriteAllowed(BuildOptions(files.Bl, files.Ap, files.Cp, files.HomeCsc)));
            // The summary object is written only when something failed, and then the exit code is
            // 2.
            if (_failures.Count == 0)
            {
                EngineJsonLineWriter.WriteResult(true, "SELF_TEST_OK", "all self tests passed; no USB/write/protocol operation was performed");
                return 0;
            }
            EngineJsonLineWriter.WriteObject(new { event_type = "self-test-summary", failed = _failures.Count, failures = _failures, no_data_written = true }, false);
            EngineJsonLineWriter.WriteResult(false, "SELF_TEST_FAILED", string.Join("; ", _failures));
            return 2;
        }
        finally
        {
            // Runs even when creating the firmware set throws, since Run itself swallows check
            // exceptions.
            TryDeleteDirectory(dir);
        }
    }

    /// <summary>
    /// Exceptions are caught so one broken check does not stop later ones.
    /// </summary>
    private void Run(string name, Func<bool> test)
    {
        try
        {
            if (test())
            {
                EngineJsonLineWriter.WriteLog("info", name + " passed");
                return;
            }
            _failures.Add(name);
            EngineJsonLineWriter.WriteLog("error", name + " failed");
        }
        catch (Exception ex)
        {
            _failures.Add(name + ": " + ex.Message);
            EngineJsonLineWriter.WriteLog("error", name + " failed: " + ex.Message);
        }
    }

    private static EngineValidationResult Validate(EngineCommandLineOptions options)
        => new SamsungFirmwareInputValidator().Validate(options);

    private static EngineCommandLineOptions BuildBlockedOption(SelfTestFiles files, string blockedArgument)
    {
        var options = BuildOptions(files.Bl, files.Ap, files.Cp, files.HomeCsc);
        options.BlockedUnsupportedArguments.Add(blockedArgument);
        return options;
    }

    /// <summary>
    /// Baseline of home-csc mode with NoPit, NoRePartition and NoNandErase, which passes the PIT,
    /// re-partition and NAND checks; an empty path drops that slot, so BuildOptions("", ap, "", "")
    /// validates only AP.
    /// </summary>
    private static EngineCommandLineOptions BuildOptions(string bl, string ap, string cp, string csc)
    {
        return new EngineCommandLineOptions
        {
            BlPath = bl,
            ApPath = ap,
            CpPath = cp,
            CscPath = csc,
            Mode = "home-csc",
            NoPit = true,
            NoRePartition = true,
            NoNandErase = true,
        };
    }

    /// <summary>
    /// The five archives hold the same data and differ only in entry name.
    /// </summary>
    private static SelfTestFiles CreateFirmwareSet(string folder)
    {
        var files = new SelfTestFiles(
            Path.Combine(folder, "BL_TEST.tar"),
            Path.Combine(folder, "AP_TEST.tar"),
            Path.Combine(folder, "CP_TEST.tar"),
            Path.Combine(folder, "HOME_CSC_TEST.tar"),
            Path.Combine(folder, "CSC_TEST.tar"));
        CreateTinyTar(files.Bl, "sboot.bin");
        CreateTinyTar(files.Ap, "boot.img");
        CreateTinyTar(files.Cp, "modem.bin");
        CreateTinyTar(files.HomeCsc, "cache.img");
        CreateTinyTar(files.NormalCsc, "system.img");
        return files;
    }

    /// <summary>
    /// Writes a one-entry ustar archive: a 512-byte header, the data padded to 512 bytes, then two
    /// zero blocks ending the archive. The 16-byte payload gives padding (512 - 16 % 512) % 512 =
    /// 496, so the file is 512 + 16 + 496 + 1024 = 2048 bytes.
    /// </summary>
    private static void CreateTinyTar(string path, string entryName)
    {
        var data = Encoding.ASCII.GetBytes("evvara-self-test");
        using var stream = File.Create(path);
        var header = new byte[512];
        WriteAscii(header, 0, 100, entryName);
        // "644" is parsed as octal, so WriteOctal writes it back as "0000644" in seven digits,
        // with the eighth byte left zero.
        WriteOctal(header, 100, 8, Convert.ToInt64("644", 8));
        WriteOctal(header, 108, 8, 0);
        WriteOctal(header, 116, 8, 0);
        WriteOctal(header, 124, 12, data.Length);
        WriteOctal(header, 136, 12, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The tar checksum is computed with its own eight-byte field filled with spaces.
        for (var i = 148; i < 156; i++)
        {
            header[i] = 32;
        }
        // Type flag '0' marks a regular file.
        header[156] = (byte)'0';
        WriteAscii(header, 257, 6, "ustar");
        WriteAscii(header, 263, 2, "00");
        // Sums all 512 header bytes as unsigned values, with the checksum field still holding
        // spaces.
        var checksum = header.Sum(value => value);
        WriteChecksum(header, checksum);
        stream.Write(header);
        stream.Write(data);
        var padding = (512 - data.Length % 512) % 512;
        if (padding > 0)
        {
            stream.Write(new byte[padding]);
        }
        stream.Write(new byte[1024]);
    }

    /// <summary>
    /// Text longer than count is cut off, and unused field bytes keep their zero value.
    /// </summary>
    private static void WriteAscii(byte[] buffer, int offset, int count, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        Array.Copy(bytes, 0, buffer, offset, Math.Min(bytes.Length, count));
    }

    /// <summary>
    /// Pads to count - 1 digits so the final byte stays zero as a terminator; 16 in a 12-byte field
    /// becomes "00000000020".
    /// </summary>
    private static void WriteOctal(byte[] buffer, int offset, int count, long value)
    {
        var text = Convert.ToString(value, 8).PadLeft(count - 1, '0');
        WriteAscii(buffer, offset, count, text);
    }

    /// <summary>
    /// Six octal digits, then NUL and space, the layout tar uses for the checksum field.
    /// </summary>
    private static void WriteChecksum(byte[] header, int checksum)
    {
        var text = Convert.ToString(checksum, 8).PadLeft(6, '0');
        WriteAscii(header, 148, 6, text);
        header[154] = 0;
        header[155] = 32;
    }

    /// <summary>
    /// Recursive delete removes the generated tar files with the folder.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // Self-test cleanup is best-effort and does not affect the result.
        }
    }

    private sealed record SelfTestFiles(string Bl, string Ap, string Cp, string HomeCsc, string NormalCsc);
}

/// <summary>
/// Collects whatever a port sends within a time window and maps the outcome and any exception to a
/// result code; no shown path calls a write method on the port.
/// </summary>
internal sealed class SamsungOdinComProbeService
{
    /// <summary>
    /// A blank port name returns COM_OPEN_FAILED before any port object is created.
    /// </summary>
    public SamsungOdinComProbeResult Probe(string portName, TimeSpan duration, TimeSpan readTimeout)
    {
        var startedAt = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(portName))
        {
            return new SamsungOdinComProbeResult
            {
                Success = false,
                Code = "COM_OPEN_FAILED",
                Message = "--port is required.",
                StartedAt = startedAt,
                FinishedAt = DateTime.UtcNow,
            };
        }

        try
        {
            // 115200 baud, 8 data bits, no parity, one stop bit, no flow control, and DTR and RTS
            // held low.
            using var port = new System.IO.Ports.SerialPort(portName)
            {
                BaudRate = 115200,
                DataBits = 8,
                Parity = System.IO.Ports.Parity.None,
                StopBits = System.IO.Ports.StopBits.One,
                Handshake = System.IO.Ports.Handshake.None,
                ReadTimeout = (int)Math.Max(100, readTimeout.TotalMilliseconds),
                WriteTimeout = 100,
                DtrEnable = false,
                RtsEnable = false,
            };
            port.Open();
            var bytes = new List<byte>();
            // A zero or negative duration skips the loop, so an opened port reports
            // PROBE_NO_RESPONSE.
            var deadline = DateTime.UtcNow + duration;
            // Polls BytesToRead every 50 ms instead of blocking, so the loop ends near the
            // deadline even if nothing arrives.
            while (DateTime.UtcNow < deadline)
            {
                var available = port.BytesToRead;
                if (available <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                // Reads at most 4096 bytes at a time, and only the count actually returned is
                // kept.
                var buffer = new byte[Math.Min(available, 4096)];
                var count = port.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    bytes.AddRange(buffer.Take(count));
                }
            }

            var raw = ToHex(bytes);
            if (bytes.Count == 0)
            {
                return new SamsungOdinComProbeResult
                {
                    Success = false,
                    Code = "PROBE_NO_RESPONSE",
                    Message = "COM port opened but no read-only response bytes were received. No data was written.",
                    PortName = portName,
                    Opened = true,
                    StartedAt = startedAt,
                    FinishedAt = DateTime.UtcNow,
                };
            }

            var signature = DetectSignature(bytes);
            // Any recognised signature counts as success; bytes without a known token give
            // PROBE_UNSUPPORTED_RESPONSE.
            var ok = !string.Equals(signature, "unknown", StringComparison.OrdinalIgnoreCase);
            return new SamsungOdinComProbeResult
            {
                Success = ok,
                Code = ok ? "PROBE_SIGNATURE_OK" : "PROBE_UNSUPPORTED_RESPONSE",
                Message = ok
                    ? "Read-only protocol signature detected."
                    : "Response bytes received but signature is not recognized.",
                PortName = portName,
                Opened = true,
                BytesRead = bytes.Count,
                RawHex = raw,
                Signature = signature,
                StartedAt = startedAt,
                FinishedAt = DateTime.UtcNow,
            };
        }
        catch (TimeoutException ex)
        {
            // Failure results leave Opened false and BytesRead 0, even when the exception comes
            // after the port opened.
            return Fail("COM_TIMEOUT", portName, startedAt, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fail("COM_OPEN_FAILED", portName, startedAt, ex.Message);
        }
        catch (System.IO.IOException ex)
        {
            // An IOException, such as a port that vanishes while reading, is reported as
            // DEVICE_DISCONNECTED.
            return Fail("DEVICE_DISCONNECTED", portName, startedAt, ex.Message);
        }
        catch (Exception ex)
        {
            return Fail("UNKNOWN_ERROR", portName, startedAt, ex.Message);
        }
    }

    private static SamsungOdinComProbeResult Fail(string code, string portName, DateTime startedAt, string message)
        => new()
        {
            Success = false,
            Code = code,
            Message = message,
            PortName = portName,
            StartedAt = startedAt,
            FinishedAt = DateTime.UtcNow,
        };

    /// <summary>
    /// Uppercase two-digit hex separated by spaces; bytes 0x4F and 0x0A give "4F 0A".
    /// </summary>
    private static string ToHex(IReadOnlyList<byte> bytes)
        => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    /// <summary>
    /// Tokens are tried in order and the first match wins, so a response containing both ODIN and
    /// SAMSUNG reports ODIN. Non-ASCII bytes decode to '?' and never match.
    /// </summary>
    private static string DetectSignature(IReadOnlyList<byte> bytes)
    {
        var text = Encoding.ASCII.GetString(bytes.ToArray());
        if (text.Contains("ODIN", StringComparison.OrdinalIgnoreCase)) return "ODIN";
        if (text.Contains("LOKE", StringComparison.OrdinalIgnoreCase)) return "LOKE";
        if (text.Contains("SAMSUNG", StringComparison.OrdinalIgnoreCase)) return "SAMSUNG";
        return "unknown";
    }
}
