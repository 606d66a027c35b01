/*
 * Keeps the signed-in customer's login result in static memory and persists it as JSON in a
 * machine-wide app-data folder. SaveToDisk signs a pipe-joined fingerprint of the response, user
 * name and a SHA-256 hash of the machine id with Windows DPAPI. LoadFromDisk reads the file,
 * accepts either the wrapped or an older flat layout, checks the required fields, and normalizes
 * the program name or fills a missing hardware hash. It then re-checks that signature and rewrites
 * the file after a successful migration. Any failure moves the file into a backup folder and
 * records a failure code. Because RememberCredentials supplies the user name that goes into the
 * fingerprint, it must run before Set for a session to be saved.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.Security.Services;
using SelriZa.UI.Models;

namespace SelriZa.UI.Services;

public static class CustomerSessionStore
{
    /// <summary>
    /// Supplies the raw machine id; only its normalized SHA-256 hash is ever stored or signed.
    /// </summary>
    private static readonly HardwareIdService HardwareIdService = new();
    /// <summary>
    /// Canonical program name that recognized legacy names are rewritten to during migration.
    /// </summary>
    private const string OfficialProgramName = "SelriZa";
    /// <summary>
    /// The folder is under CommonApplicationData, so the path is shared by all users, but a
    /// signature made with CurrentUser DPAPI scope only verifies for the user who wrote it.
    /// </summary>
    private static readonly string SessionFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa");

    private static readonly string SessionFilePath = Path.Combine(
        SessionFolder,
        "session.json");

    /// <summary>
    /// Gate for the whole store: set true only by SaveToDisk or a successful signature check, and
    /// HasActiveSession reports false whenever it is false.
    /// </summary>
    private static bool _sessionMacVerified;

    public static LoginResponse? Current { get; private set; }
    public static string? PersistedUserName { get; private set; }

    /// <summary>
    /// Held in memory only; SaveToDisk writes Password as null, and LoadFromDisk always leaves this
    /// null.
    /// </summary>
    public static string? PersistedPassword { get; private set; }

    /// <summary>
    /// This and the three failure properties below are reset at the start of every LoadFromDisk and
    /// set again by MarkInvalidAndBackup or ClearInvalidSession.
    /// </summary>
    public static bool HadInvalidPersistedSessionOnLoad { get; private set; }

    public static bool HadSessionCleanupOnLoad { get; private set; }

    public static string? LastLoadFailureCode { get; private set; }

    public static string? LastLoadFailureMessage { get; private set; }

    /// <summary>
    /// Reading this property has side effects: it may clear the in-memory session, and an expired
    /// session also has its file deleted.
    /// </summary>
    public static bool HasActiveSession
    {
        get
        {
            EnsureCurrentSessionIsValid();
            return _sessionMacVerified && Current?.Success == true;
        }
    }

    /// <summary>
    /// Replaces the session with a new login result. A failed response deletes the file, an expired
    /// response is discarded, and a successful one is signed and saved.
    /// </summary>
    public static void Set(LoginResponse response)
    {
        Current = response;
        PersistedPassword = null;

        if (Current?.Success != true)
        {
            _sessionMacVerified = false;
            DeleteSessionFile();
            return;
        }

        // Compares calendar dates only, so a license expiring today stays valid until midnight;
        // unlimited licenses skip the check.
        if (!Current.IsUnlimited &&
            Current.ExpireDate.HasValue &&
            Current.ExpireDate.Value.Date < DateTime.Today)
        {
            Current = null;
            _sessionMacVerified = false;
            DeleteSessionFile();
            return;
        }

        // If PersistedUserName is still null here, the fingerprint is empty and SaveToDisk deletes
        // the file instead of writing it.
        SaveToDisk();
    }

    /// <summary>
    /// The user name is trimmed, while the password is stored exactly as typed; blank values become
    /// null.
    /// </summary>
    public static void RememberCredentials(string? userName, string? password, string? hardwareId)
    {
        PersistedUserName = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
        PersistedPassword = string.IsNullOrWhiteSpace(password)
            ? null
            : password;
    }

    /// <summary>
    /// True only after RememberCredentials in this process, because a loaded session never restores
    /// the password.
    /// </summary>
    public static bool HasValidationPayload =>
        !string.IsNullOrWhiteSpace(PersistedUserName) &&
        !string.IsNullOrWhiteSpace(PersistedPassword);

    /// <summary>
    /// Full sign-out that deletes the file outright and makes no backup.
    /// </summary>
    public static void Clear()
    {
        Current = null;
        _sessionMacVerified = false;
        PersistedUserName = null;
        PersistedPassword = null;
        DeleteSessionFile();
    }

    /// <summary>
    /// Does the same as MarkInvalidAndBackup, but without the startup log entry and with a default
    /// code when the caller passes a blank one.
    /// </summary>
    public static void ClearInvalidSession(string failureCode, string? failureMessage = null)
    {
        Current = null;
        _sessionMacVerified = false;
        PersistedUserName = null;
        PersistedPassword = null;

        HadInvalidPersistedSessionOnLoad = true;
        HadSessionCleanupOnLoad = true;
        LastLoadFailureCode = string.IsNullOrWhiteSpace(failureCode)
            ? "VALIDATE_SESSION_TAMPER"
            : failureCode;
        LastLoadFailureMessage = failureMessage;
        // Do NOT delete the session file.
        // Instead move it into SessionBackups for audit / debugging.
        InvalidateSessionFile();
    }

    /// <summary>
    /// Runtime ortaminda session erisimini kapatir.
    /// </summary>
    public static void DisableRuntimeSessionAccess()
    {
        // Only the in-memory session is dropped; the file, the user name and the failure flags
        // stay as they are.
        Current = null;
        _sessionMacVerified = false;
    }

    /// <summary>
    /// Any exception during loading ends in MarkInvalidAndBackup, so a broken file never leaves a
    /// half-loaded session behind.
    /// </summary>
    public static void LoadFromDisk()
    {
        HadInvalidPersistedSessionOnLoad = false;
        HadSessionCleanupOnLoad = false;
        LastLoadFailureCode = null;
        LastLoadFailureMessage = null;

        try
        {
            if (!File.Exists(SessionFilePath))
            {
                Current = null;

                App.WriteStartupLog("Session bulunamadi.");
                return;
            }

            App.WriteStartupLog("Session bulundu.");

            var json = File.ReadAllText(SessionFilePath);
            // Invalid JSON throws a JsonException here, which the first catch below handles.
            var payload = ReadPersistedPayload(json);

            var payloadInspection = InspectPayload(payload);

            if (!payloadInspection.IsStructurallyValid)
            {
                MarkInvalidAndBackup(
                    payloadInspection.FailureCode,
                    payloadInspection.FailureMessage);
                return;
            }

            // PrepareMigration mutates payload in place (program name and missing hardware hash)
            // before any signature check.
            var migrationPlan = PrepareMigration(payload!);

            App.WriteStartupLog(
                $"Migration gerekli: {(migrationPlan.RequiresMigration ? "evet" : "hayir")}");

            if (migrationPlan.ProgramNameNormalized)
                App.WriteStartupLog("ProgramName normalize edildi.");

            if (migrationPlan.HardwareHashGenerated)
                App.WriteStartupLog("HardwareHash uretildi.");

            Current = payload?.Response;
            PersistedUserName = string.IsNullOrWhiteSpace(payload?.UserName)
                ? null
                : payload!.UserName!.Trim();
            PersistedPassword = null;

            // The first check uses the already migrated values, which matches a file that needed
            // no migration or only lacked its hardware hash.
            _sessionMacVerified = ValidateSessionMac(payload);

            // The second check rebuilds the fingerprint with the program name as it was stored,
            // for files signed under a legacy name.
            if (!_sessionMacVerified && migrationPlan.CanAttemptSafeMigration)
            {
                _sessionMacVerified = ValidateSessionMac(
                    payload,
                    migrationPlan.OriginalProgramName,
                    migrationPlan.CurrentHardwareIdHash);
            }

            // Re-signs the file with the canonical name and current hash so later loads pass on
            // the first check.
            if (_sessionMacVerified && migrationPlan.RequiresMigration)
            {
                payload!.Response!.ProgramName = OfficialProgramName;
                payload.HardwareIdHash = migrationPlan.CurrentHardwareIdHash;
                Current = payload.Response;
                SaveToDisk();
                App.WriteStartupLog("Session migration yeni formatla kaydedildi.");
            }

            // Clears the user name and session when verification failed, and drops expired
            // sessions before the final decision.
            EnsureCurrentSessionIsValid();

            if (!_sessionMacVerified)
            {
                MarkInvalidAndBackup(
                    "VALIDATE_SESSION_TAMPER",
                    "SessionMac dogrulanamadi.");
            }
            else
            {
                App.WriteStartupLog("Session temizlendi: hayir");
            }
        }
        catch (JsonException)
        {
            MarkInvalidAndBackup(
                "VALIDATE_PARSE_ERROR",
                "Session JSON parse edilemedi.");
        }
        catch (IOException)
        {
            MarkInvalidAndBackup(
                "VALIDATE_PARSE_ERROR",
                "Session dosyasi okunamadi.");
        }
        catch
        {
            // Catches anything else, such as a DPAPI or file-system error during SaveToDisk.
            MarkInvalidAndBackup(
                "VALIDATE_PARSE_ERROR",
                "Session yuklenirken beklenmeyen hata olustu.");
        }
    }

    /// <summary>
    /// Saving does nothing without a current session; the signature covers the response, the user
    /// name and this machine's hash, and not the password.
    /// </summary>
    private static void SaveToDisk()
    {
        if (Current == null)
        {
            return;
        }

        var hardwareHash = GetCurrentHardwareIdHash();
        var fingerprint = BuildSessionFingerprint(Current, PersistedUserName, hardwareHash);
        // An empty fingerprint means there is no user name, so the stale file is removed instead
        // of being kept.
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            _sessionMacVerified = false;
            DeleteSessionFile();
            return;
        }

        Directory.CreateDirectory(SessionFolder);

        var payload = new PersistedSessionPayload
        {
            Response = Current,
            UserName = PersistedUserName,
            Password = null,
            HardwareId = null,
            HardwareIdHash = hardwareHash,
            SessionMac = CreateSessionMac(fingerprint)
        };
        // The flag is set before the write, so the in-memory session counts as verified even
        // before the file is on disk.
        _sessionMacVerified = true;

        // WhenWritingNull leaves the Password and HardwareId keys out of the file completely.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        File.WriteAllText(SessionFilePath, json);
    }

    /// <summary>
    /// For example, with ExpireDate on day D, the session stays valid on day D and is cleared and
    /// deleted on day D+1. A failed check also wipes the remembered credentials.
    /// </summary>
    private static void EnsureCurrentSessionIsValid()
    {
        if (!_sessionMacVerified || Current?.Success != true)
        {
            Current = null;
            _sessionMacVerified = false;
            PersistedUserName = null;
            PersistedPassword = null;
            return;
        }
        
        if (Current.IsUnlimited)
        {
            return;
        }

        if (!Current.ExpireDate.HasValue)
        {
            return;
        }

        if (Current.ExpireDate.Value.Date < DateTime.Today)
        {
            Current = null;
            _sessionMacVerified = false;
            DeleteSessionFile();
        }
    }

    /// <summary>
    /// Both overrides are used only for the migration retry. A stored hash that differs from the
    /// current machine's hash is rejected before the signature is even decrypted.
    /// </summary>
    private static bool ValidateSessionMac(
        PersistedSessionPayload? payload,
        string? programNameOverride = null,
        string? hardwareIdHashOverride = null)
    {
        if (payload?.Response == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload.SessionMac))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload.UserName))
        {
            return false;
        }

        var hardwareIdHash = hardwareIdHashOverride ?? GetCurrentHardwareIdHash();
        if (string.IsNullOrWhiteSpace(hardwareIdHash))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(payload.HardwareIdHash) &&
            !string.Equals(payload.HardwareIdHash, hardwareIdHash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fingerprint = BuildSessionFingerprint(payload.Response, payload.UserName, hardwareIdHash, programNameOverride);
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return false;
        }

        try
        {
            var signature = Convert.FromBase64String(payload.SessionMac);
            // DPAPI decryption fails for another Windows user or altered bytes; that exception and
            // a bad Base64 string both end in the catch and return false.
            var unprotected = ProtectedData.Unprotect(signature, null, DataProtectionScope.CurrentUser);
            var expected = Encoding.UTF8.GetString(unprotected);
            return FixedTimeEquals(expected, fingerprint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The result is the Base64 text of the DPAPI blob, and it can only be decrypted by the same
    /// Windows user.
    /// </summary>
    private static string CreateSessionMac(string fingerprint)
    {
        var bytes = Encoding.UTF8.GetBytes(fingerprint);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Null when the response, user name or hardware hash is missing, which callers treat as unable
    /// to sign or verify.
    /// </summary>
    private static string? BuildSessionFingerprint(
        LoginResponse? response,
        string? userName,
        string? hardwareIdHash,
        string? programNameOverride = null)
    {
        if (response == null ||
            string.IsNullOrWhiteSpace(userName) ||
            string.IsNullOrWhiteSpace(hardwareIdHash))
        {
            return null;
        }

        // The "O" round-trip format keeps the full timestamp and kind, so any change to the stored
        // expiry breaks the signature.
        var expireDate = response.ExpireDate?.ToString("O") ?? "NULL";

        // For example, user " user1 ", program SelriZa, IDs 12/34/56, unlimited, no expiry and
        // hash H give "SelriZaSessionV1|USER1|SELRIZA|12|34|56|1|NULL|H".
        return string.Join("|", new[]
        {
            "SelriZaSessionV1",
            userName.Trim().ToUpperInvariant(),
            (programNameOverride ?? response.ProgramName ?? string.Empty).Trim().ToUpperInvariant(),
            response.CustomerId?.ToString() ?? string.Empty,
            response.UserId?.ToString() ?? string.Empty,
            response.LicenseId?.ToString() ?? string.Empty,
            response.IsUnlimited ? "1" : "0",
            expireDate,
            hardwareIdHash.Trim().ToUpperInvariant()
        });
    }

    /// <summary>
    /// A blank machine id hashes as "UNKNOWN", so the result is always 64 uppercase hex characters.
    /// </summary>
    private static string GetCurrentHardwareIdHash()
    {
        var hardwareId = HardwareIdService.GetHardwareId();
        var normalized = string.IsNullOrWhiteSpace(hardwareId) ? "UNKNOWN" : hardwareId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    public static string GetCurrentHardwareHash()
    {
        return GetCurrentHardwareIdHash();
    }
    
    /// <summary>
    /// Accepts the wrapped layout first; if it has no Response, the root object itself is read as a
    /// flat LoginResponse with the extra fields beside it.
    /// </summary>
    private static PersistedSessionPayload? ReadPersistedPayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // Property matching uses the default case-sensitive options of JsonSerializer.
        var typed = JsonSerializer.Deserialize<PersistedSessionPayload>(json);
        if (typed?.Response != null)
        {
            return typed;
        }

        // Used as the flat-layout fallback, and it also accepts the older "HardwareHash" key when
        // filling HardwareIdHash.
        var response = JsonSerializer.Deserialize<LoginResponse>(root);
        if (response == null)
        {
            return typed;
        }

        return new PersistedSessionPayload
        {
            Response = response,
            UserName = TryGetString(root, nameof(PersistedSessionPayload.UserName)),
            Password = null,
            HardwareId = TryGetString(root, nameof(PersistedSessionPayload.HardwareId)),
            HardwareIdHash = TryGetString(root, "HardwareIdHash")
                ?? TryGetString(root, "HardwareHash"), // Eski imza ile migration uyumlulugu
            SessionMac = TryGetString(root, nameof(PersistedSessionPayload.SessionMac))
        };
    }

    /// <summary>
    /// Result of the structural checks; the code and message are later copied into the
    /// LastLoadFailure properties.
    /// </summary>
    private sealed record PayloadInspection(
        bool IsStructurallyValid,
        string? FailureCode,
        string? FailureMessage)
    {
        public static PayloadInspection Valid()
        {
            // Empty strings, not null, for a valid result.
            return new PayloadInspection(true, string.Empty, string.Empty);
        }

        public static PayloadInspection Invalid(string code, string message)
        {
            return new PayloadInspection(false, code, message);
        }
    }

    /// <summary>
    /// The checks run in a fixed order, so only the first missing field is reported.
    /// </summary>
    private static PayloadInspection InspectPayload(PersistedSessionPayload? payload)
    {
        if (payload?.Response == null)
        {
            return PayloadInspection.Invalid(
                "VALIDATE_PARSE_ERROR",
                "Session icerigi okunamadi.");
        }

        if (payload.Response.CustomerId == null)
        {
            return PayloadInspection.Invalid(
                "VALIDATE_SESSION_TAMPER",
                "CustomerId eksik.");
        }

        if (payload.Response.UserId == null)
        {
            return PayloadInspection.Invalid(
                "VALIDATE_SESSION_TAMPER",
                "UserId eksik.");
        }

        if (payload.Response.LicenseId == null)
        {
            return PayloadInspection.Invalid(
                "VALIDATE_SESSION_TAMPER",
                "LicenseId eksik.");
        }

        if (string.IsNullOrWhiteSpace(payload.Response.ProgramName))
        {
            return PayloadInspection.Invalid(
                "VALIDATE_PROGRAM_MISMATCH",
                "ProgramName eksik.");
        }

        if (string.IsNullOrWhiteSpace(payload.SessionMac))
        {
            return PayloadInspection.Invalid(
                "VALIDATE_SESSION_TAMPER",
                "SessionMac eksik.");
        }

        // Any one of the three hardware sources is enough here; signature verification still needs
        // the current machine's hash.
        if (string.IsNullOrWhiteSpace(payload.HardwareIdHash) &&
            string.IsNullOrWhiteSpace(payload.HardwareId) &&
            payload.Response.DeviceId == null)
        {
            return PayloadInspection.Invalid(
                "VALIDATE_HARDWARE_MISMATCH",
                "HardwareHash veya DeviceId bilgisi eksik.");
        }
        return PayloadInspection.Valid();
    }

    /// <summary>
    /// OriginalProgramName is the trimmed stored name, which the retry check needs because the
    /// payload has already been rewritten.
    /// </summary>
    private sealed record SessionMigrationPlan(
        bool RequiresMigration,
        bool ProgramNameNormalized,
        bool HardwareHashGenerated,
        string? OriginalProgramName,
        string CurrentHardwareIdHash,
        bool CanAttemptSafeMigration);

    /// <summary>
    /// Works on the live payload object, so the caller then sees the normalized name and the
    /// filled-in hash.
    /// </summary>
    private static SessionMigrationPlan PrepareMigration(PersistedSessionPayload payload)
    {
        var currentHardwareHash = GetCurrentHardwareIdHash();
        var originalProgramName = payload.Response?.ProgramName?.Trim();
        var normalizedProgramName = NormalizeProgramName(originalProgramName);
        // For example, "EVVARA Backup" or "selriza" count as normalized, while "SelriZa" does
        // not. An unrecognized name is left unchanged and never normalized.
        var programNameNormalized =
            !string.IsNullOrWhiteSpace(normalizedProgramName) &&
            !string.Equals(originalProgramName, normalizedProgramName, StringComparison.Ordinal);

        // A missing hash is filled with the current machine's hash, which means the later equality
        // check cannot reject the file.
        var hardwareHashGenerated = string.IsNullOrWhiteSpace(payload.HardwareIdHash);

        if (!string.IsNullOrWhiteSpace(normalizedProgramName))
        {
            payload.Response!.ProgramName = normalizedProgramName;
        }

        if (hardwareHashGenerated)
        {
            payload.HardwareIdHash = currentHardwareHash;
        }

        // A safe retry is allowed only when something changed and the stored name was recognized.
        var requiresMigration = programNameNormalized || hardwareHashGenerated;
        return new SessionMigrationPlan(
            requiresMigration,
            programNameNormalized,
            hardwareHashGenerated,
            originalProgramName,
            currentHardwareHash,
            requiresMigration && !string.IsNullOrWhiteSpace(normalizedProgramName));
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; any name outside the three accepted forms
    /// returns null.
    /// </summary>
    private static string? NormalizeProgramName(string? programName)
    {
        var normalized = (programName ?? string.Empty).Trim();
        if (string.Equals(normalized, OfficialProgramName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "EVVARA Backup", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "EVVARABckup", StringComparison.OrdinalIgnoreCase))
        {
            return OfficialProgramName;
        }

        return null;
    }

    /// <summary>
    /// A missing or JSON null property gives null.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Non-string values come back as their raw JSON text; for example, the number 42 gives
        // "42".
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }
    
    /// <summary>
    /// Called for every load failure; it clears memory, records the reason, logs it and moves the
    /// file aside.
    /// </summary>
    private static void MarkInvalidAndBackup(string? failureCode, string? failureMessage)
    {
        Current = null;
        _sessionMacVerified = false;
        PersistedUserName = null;
        PersistedPassword = null;

        HadInvalidPersistedSessionOnLoad = true;
        HadSessionCleanupOnLoad = true;
        LastLoadFailureCode = failureCode;
        LastLoadFailureMessage = failureMessage;

        App.WriteStartupLog($"{failureCode}: {failureMessage}");

        InvalidateSessionFile();
    }

    /// <summary>
    /// Both values are compared as UTF-8 bytes; different lengths return false at once, and equal
    /// lengths are compared in constant time.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        return leftBytes.Length == rightBytes.Length &&
               CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Failures are swallowed so a locked or missing file does not stop startup.
    /// </summary>
    private static void DeleteSessionFile()
    {
        try
        {
            if (File.Exists(SessionFilePath))
            {
                File.Delete(SessionFilePath);
            }
        }
        catch
        {
            // session dosyasi silinemezse uygulama yine acilir
        }
    }

    /// <summary>
    /// Keeps the bad file for inspection instead of deleting it, and falls back to deletion when
    /// the move fails.
    /// </summary>
    private static void InvalidateSessionFile()
    {
        try
        {
            if (!File.Exists(SessionFilePath))
            {
                return;
            }

            Directory.CreateDirectory(SessionFolder);

            var backupFolder = Path.Combine(SessionFolder, "SessionBackups");
            Directory.CreateDirectory(backupFolder);

            // Local time to the second, as year, month, day, then hour, minute, second.
            var backupFileName =
                $"session_invalid_{DateTime.Now:yyyyMMdd_HHmmss}.json";

            var backupFilePath =
                Path.Combine(backupFolder, backupFileName);

            // Overwrite is enabled, so two invalidations within the same second keep only the
            // later file.
            File.Move(SessionFilePath, backupFilePath, true);

            App.WriteStartupLog("Session temizlendi: evet");
        }
        catch
        {
            DeleteSessionFile();
            App.WriteStartupLog("Session temizlendi: evet (backup alinamadi)");
        }
    }

    /// <summary>
    /// The on-disk shape of the session: the login response plus the user name, the hardware hash
    /// and its signature.
    /// </summary>
    private sealed class PersistedSessionPayload
    {
        public LoginResponse? Response { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? HardwareId { get; set; }
        public string? HardwareIdHash { get; set; }
        public string? SessionMac { get; set; }
    }
}
