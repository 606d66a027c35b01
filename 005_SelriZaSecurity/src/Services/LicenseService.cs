/*
 * Decides whether the stored licence is usable on this machine and how many days it has left. A
 * token passes only if its ECDSA/SHA-256 signature verifies and its JSON payload names this
 * program, matches a hardware ID candidate, carries a licence ID and issue time, and has an expiry
 * date that is not yet past. Saving encrypts under the current hardware ID. Reading tries every
 * candidate, so a file written under another ID form still opens. A plain stored token is
 * encrypted in place on its first read.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelriZa.Security.Services;

/// <summary>
/// Licences have the form EVVARA2.&lt;payload&gt;.&lt;signature&gt;, both parts base64url, and
/// are verified with the embedded public key. They are stored AES-encrypted under a key derived
/// from the hardware ID.
/// </summary>
[SupportedOSPlatform("windows")]
public class LicenseService
{
    /// <summary>
    /// The same folder that HardwareIdService uses for its cached ID.
    /// </summary>
    private readonly string licenseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa");
    private readonly string licenseFile;
    private readonly HardwareIdService _hardware = new();

    private const string PROGRAM = "SelriZa";
    private const string SignedLicensePrefix = "EVVARA2";
    /// <summary>
    /// Marks the encrypted file format "&lt;prefix&gt;:&lt;base64 of IV followed by
    /// ciphertext&gt;".
    /// </summary>
    private const string ProtectedLicensePrefix = "YSKPROT1";
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFyou0diAHbmHGR2jllXPLvdDWh5P
chXvA5JdKoNbur9V9BRJIwvtgOR3qjqSffkE8bN672Ctx5q4X4rm89Q8sw==
-----END PUBLIC KEY-----
""";

    public LicenseService()
    {
        licenseFile = Path.Combine(licenseFolder, "license.dat");
    }

    /// <summary>
    /// Any error, including a file that no hardware candidate can decrypt, reports the licence as
    /// invalid.
    /// </summary>
    public bool IsLicenseValid()
    {
        try
        {
            var storedLicense = ReadStoredLicenseKey();
            if (string.IsNullOrWhiteSpace(storedLicense))
            {
                return false;
            }

            return ValidateLicense(storedLicense);
        }
        catch
        {
            return false;
        }
    }

    public bool ValidateLicense(string licenseKey)
    {
        try
        {
            return TryValidateSignedLicenseForKnownHardware(licenseKey, out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the current hardware ID first, then all candidates, and throws
    /// InvalidOperationException if both fail. The key is stored encrypted under the current ID and
    /// overwrites any existing file.
    /// </summary>
    public void SaveLicense(string licenseKey)
    {
        string normalizedKey = (licenseKey ?? string.Empty).Trim();
        string hardwareId = NormalizeHardwareId(_hardware.GetHardwareId());

        if (!TryValidateSignedLicense(normalizedKey, hardwareId, out _) &&
            !TryValidateSignedLicenseForKnownHardware(normalizedKey, out _))
        {
            throw new InvalidOperationException("Sadece imzalı lisans anahtarı kabul edilir.");
        }

        if (!Directory.Exists(licenseFolder))
        {
            // CreateDirectory also creates the parent folders if they are missing.
            Directory.CreateDirectory(licenseFolder);
        }

        File.WriteAllText(licenseFile, ProtectLicense(normalizedKey));
    }

    public string GetHardwareId()
    {
        return _hardware.GetHardwareId();
    }

    /// <summary>
    /// Returns 0 when the licence is missing or invalid, and 9999 for an expiry of 9999-12-31.
    /// Decryption or base64 errors from ReadStoredLicenseKey are not caught here.
    /// </summary>
    public int GetRemainingDays()
    {
        string licenseKey = ReadStoredLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return 0;
        }

        if (!TryValidateSignedLicenseForKnownHardware(licenseKey, out var expireDate))
        {
            return 0;
        }

        if (expireDate == new DateTime(9999, 12, 31))
        {
            return 9999;
        }

        // Whole days until expiry: expiring on the 25th, checked on the 10th, gives 15. On the
        // expiry day itself it gives 0 although the licence still validates.
        return Math.Max(0, (expireDate.Date - DateTime.Today).Days);
    }

    public string GetStoredLicenseToken()
    {
        try
        {
            return ReadStoredLicenseKey();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks signature, program, hardware, presence of licence ID and issue time, then date
    /// format. IssuedAtUtc is checked only for being non-blank.
    /// </summary>
    private bool TryValidateSignedLicense(string licenseKey, string hardwareId, out DateTime expireDate)
    {
        expireDate = DateTime.MinValue;

        if (!TryReadSignedLicensePayload(licenseKey, out var payload))
        {
            return false;
        }

        if (!string.Equals(payload.Program, PROGRAM, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(NormalizeHardwareId(payload.HardwareId), hardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload.LicenseId) || string.IsNullOrWhiteSpace(payload.IssuedAtUtc))
        {
            return false;
        }

        if (!DateTime.TryParseExact(
                payload.ExpireDate,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out expireDate))
        {
            return false;
        }

        // Inclusive: the licence is still valid on its expiry day.
        return expireDate.Date >= DateTime.Today;
    }

    /// <summary>
    /// expireDate is meaningful only when this returns true.
    /// </summary>
    private bool TryValidateSignedLicenseForKnownHardware(string licenseKey, out DateTime expireDate)
    {
        expireDate = DateTime.MinValue;

        foreach (var hardwareId in _hardware.GetHardwareIdCandidates())
        {
            if (TryValidateSignedLicense(licenseKey, NormalizeHardwareId(hardwareId), out expireDate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Requires exactly three dot-separated parts. The signature is checked over the decoded
    /// payload bytes before any JSON is parsed, so an unsigned payload is never deserialized.
    /// </summary>
    private bool TryReadSignedLicensePayload(string licenseKey, out SignedLicensePayload payload)
    {
        payload = new SignedLicensePayload();

        if (string.IsNullOrWhiteSpace(licenseKey) || !licenseKey.StartsWith($"{SignedLicensePrefix}.", StringComparison.Ordinal))
        {
            return false;
        }

        var parts = licenseKey.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            var payloadBytes = DecodeBase64Url(parts[1]);
            var signatureBytes = DecodeBase64Url(parts[2]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
            {
                return false;
            }

            // System.Text.Json matches property names case-sensitively by default, so the JSON
            // must use Program, HardwareId and so on as written.
            var result = JsonSerializer.Deserialize<SignedLicensePayload>(payloadBytes);
            if (result == null)
            {
                return false;
            }

            payload = result;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A protected value is decrypted, which can throw. A plain signed token is encrypted in place
    /// and returned in plain form. Anything else yields "".
    /// </summary>
    private string ReadStoredLicenseKey()
    {
        if (!File.Exists(licenseFile))
        {
            return string.Empty;
        }

        var storedValue = File.ReadAllText(licenseFile).Trim();
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return string.Empty;
        }

        if (storedValue.StartsWith($"{ProtectedLicensePrefix}:", StringComparison.Ordinal))
        {
            return UnprotectLicense(storedValue);
        }

        if (storedValue.StartsWith($"{SignedLicensePrefix}.", StringComparison.Ordinal))
        {
            try
            {
                // If encrypting in place fails, the plain token is still returned and the file
                // stays unencrypted.
                File.WriteAllText(licenseFile, ProtectLicense(storedValue));
            }
            catch
            {
            }

            return storedValue;
        }

        return string.Empty;
    }

    /// <summary>
    /// AES-256, since the key is a 32-byte SHA-256 digest, in .NET's default CBC mode with PKCS7
    /// padding. A fresh random IV is generated on each call and written in front of the ciphertext.
    /// </summary>
    private string ProtectLicense(string licenseKey)
    {
        var hardwareId = NormalizeHardwareId(_hardware.GetHardwareId());
        var raw = Encoding.UTF8.GetBytes(licenseKey);
        var key = DeriveLocalKey(hardwareId);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var encrypted = encryptor.TransformFinalBlock(raw, 0, raw.Length);
        var combined = new byte[aes.IV.Length + encrypted.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(encrypted, 0, combined, aes.IV.Length, encrypted.Length);

        return $"{ProtectedLicensePrefix}:{Convert.ToBase64String(combined)}";
    }

    private string UnprotectLicense(string storedValue)
    {
        // Malformed base64 throws a FormatException, which is not caught here.
        var payload = Convert.FromBase64String(storedValue[$"{ProtectedLicensePrefix}:".Length..]);
        foreach (var hardwareCandidate in _hardware.GetHardwareIdCandidates())
        {
            try
            {
                // With a wrong key, decryption usually fails the padding check and throws, so the
                // next candidate is tried; the first one that decrypts wins.
                return UnprotectLicenseWithHardware(payload, NormalizeHardwareId(hardwareCandidate));
            }
            catch
            {
            }
        }

        throw new CryptographicException("Lisans dosyasi bu cihazda acilamadi.");
    }

    private static string UnprotectLicenseWithHardware(byte[] payload, string hardwareId)
    {
        var key = DeriveLocalKey(hardwareId);

        using var aes = Aes.Create();
        aes.Key = key;

        // A 128-bit block gives a 16-byte IV. A payload shorter than 16 bytes makes the array size
        // negative and throws, which the candidate loop catches.
        var ivLength = aes.BlockSize / 8;
        var iv = new byte[ivLength];
        var cipher = new byte[payload.Length - ivLength];
        Buffer.BlockCopy(payload, 0, iv, 0, ivLength);
        Buffer.BlockCopy(payload, ivLength, cipher, 0, cipher.Length);

        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        var decrypted = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    /// <summary>
    /// SHA-256 of a fixed label plus the hardware ID yields the 32-byte AES key, so the same ID
    /// always produces the same key.
    /// </summary>
    private static byte[] DeriveLocalKey(string hardwareId)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(Encoding.UTF8.GetBytes($"SelriZa-License-LocalMachine-v1|{hardwareId}"));
    }

    private static string NormalizeHardwareId(string hardwareId)
    {
        return (hardwareId ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Restores standard base64: a 22-character segment gets "==", and a 23-character one gets "=".
    /// A length of 1 mod 4 is left as is, and FromBase64String then throws.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        string normalized = value.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Deserialization target for the signed JSON payload; ExpireDate must be in yyyyMMdd form.
    /// </summary>
    private sealed class SignedLicensePayload
    {
        public string Program { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public string ExpireDate { get; set; } = string.Empty;
        public string IssuedAtUtc { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
    }
}
