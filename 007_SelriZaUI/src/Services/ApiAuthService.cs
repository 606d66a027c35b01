/*
 * Talks to the licensing panel over HTTP to register, log in, change passwords, check whether the
 * panel is reachable and revalidate a stored session. Network, timeout and parse failures come
 * back as result objects rather than exceptions. Each public call builds a request with trimmed
 * fields and the fixed program name, posts it as JSON under its own cancellation timeout, and maps
 * the reply. Login, session validation and password change call
 * CustomerSessionStore.RememberCredentials after success. Session revalidation sorts failures into
 * offline results, which keep the session, and invalid ones, whose code comes from the server's
 * error code or else from keywords in its error message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelriZa.UI.Models;

namespace SelriZa.UI.Services;

/// <summary>
/// Lisans panel API'si ile HTTP iletişimini yönetir.
/// Register ve login işlemlerini destekler.
/// </summary>
public class ApiAuthService
{
    /// <summary>
    /// Sent as ProgramName in every request, and the single canonical value that
    /// NormalizeProgramName maps accepted names onto.
    /// </summary>
    private const string OfficialProgramName = "SelriZa";

    /// <summary>
    /// Shared by all calls; every request uses a relative path, so this client needs a BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// An injected client is used as it is, so its base address and timeout come from the caller;
    /// without one, a client with a 10-second Timeout is created and owned here.
    /// </summary>
    public ApiAuthService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient
        {
            BaseAddress = new Uri("https://panel.licensing.example"),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    /// <summary>
    /// Registers a new user for this program and device; network, timeout and body errors return a
    /// failed RegisterResponse with a Turkish message instead of throwing.
    /// </summary>
    public async Task<RegisterResponse> RegisterAsync(
        string firstName,
        string lastName,
        string phone,
        string userName,
        string password,
        string email,
        string hardwareId)
    {
        // Every text field except the password is trimmed and nulls become empty strings, so these
        // fields never go out as JSON null; the password is sent exactly as typed.
        var request = new RegisterRequest
        {
            FirstName = firstName?.Trim() ?? string.Empty,
            LastName = lastName?.Trim() ?? string.Empty,
            Phone = phone?.Trim() ?? string.Empty,
            UserName = userName?.Trim() ?? string.Empty,
            Password = password ?? string.Empty,
            Email = email?.Trim() ?? string.Empty,
            ProgramName = OfficialProgramName,
            HardwareId = hardwareId?.Trim() ?? string.Empty
        };

        try
        {
            // Limits the post and the body read to 10 seconds together; expiry, like the client's
            // own Timeout, surfaces as TaskCanceledException and lands in the timeout catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _httpClient.PostAsJsonAsync(
                "/api/auth/register",
                request,
                cts.Token);

            RegisterResponse? result;
            // A body that is not valid JSON, such as an HTML error page, is handled like an empty
            // body rather than reported as an unexpected error.
            try
            {
                result = await response.Content.ReadFromJsonAsync<RegisterResponse>(cancellationToken: cts.Token);
            }
            catch (JsonException)
            {
                result = null;
            }

            // With no usable body the message depends only on the status: a 2xx with an unreadable
            // body reports an unexpected reply, anything else a failed request.
            if (result is null)
            {
                return new RegisterResponse
                {
                    Success = false,
                    ErrorMessage = response.IsSuccessStatusCode
                        ? "Kayit API beklenen yaniti donmedi."
                        : "Kayit istegi basarisiz oldu."
                };
            }

            // A parsed error body is passed through with its own Success flag and message; only a
            // blank message on a non-2xx status is filled in, so the UI always has text to show.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                result.ErrorMessage = "Kayit istegi basarisiz oldu.";
            }

            return result;
        }
        catch (HttpRequestException)
        {
            return new RegisterResponse
            {
                Success = false,
                ErrorMessage = "Lisans paneli API servisine ulasilamadi."
            };
        }
        catch (TaskCanceledException)
        {
            return new RegisterResponse
            {
                Success = false,
                ErrorMessage = "API istegi zaman asimina ugradi."
            };
        }
        catch (Exception)
        {
            return new RegisterResponse
            {
                Success = false,
                ErrorMessage = "Kayit sirasinda beklenmeyen bir hata olustu."
            };
        }
    }

    /// <summary>
    /// Performs an interactive login with a 10-second limit and, only when the panel reports
    /// Success, passes the trimmed user name, the untrimmed password and the hardware id to
    /// CustomerSessionStore.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string username, string password, string hardwareId)
    {
        var request = new LoginRequest
        {
            UserName = username?.Trim() ?? string.Empty,
            Password = password ?? string.Empty,
            ProgramName = OfficialProgramName,
            HardwareId = hardwareId?.Trim() ?? string.Empty
        };

        var response = await SendLoginAsync(request, TimeSpan.FromSeconds(10));

        if (response.Success)
        {
            CustomerSessionStore.RememberCredentials(
                request.UserName,
                request.Password,
                request.HardwareId);
        }

        return response;
    }

    /// <summary>
    /// Revalidates by replaying a full login with stored credentials under a 3-second limit, so the
    /// wait is short when the panel is down.
    /// </summary>
    public async Task<SessionValidationResult> ValidatePersistedSessionAsync(
        string username,
        string password,
        string hardwareId)
    {
        var request = new LoginRequest
        {
            UserName = username?.Trim() ?? string.Empty,
            Password = password ?? string.Empty,
            ProgramName = OfficialProgramName,
            HardwareId = hardwareId?.Trim() ?? string.Empty
        };

        var response = await SendLoginAsync(request, TimeSpan.FromSeconds(3));
        if (response.Success)
        {
            CustomerSessionStore.RememberCredentials(
                request.UserName,
                request.Password,
                request.HardwareId);

            return SessionValidationResult.Valid(response);
        }

        // Offline is detected by exact comparison with the messages SendLoginAsync builds for
        // HttpRequestException and TaskCanceledException; if either text changes there, outages
        // here are classified as failures instead. Example: panel unreachable gives Offline with
        // VALIDATE_API_OFFLINE and the session is kept.
        if (string.Equals(response.ErrorMessage, "Lisans paneli API servisine ulasilamadi.", StringComparison.Ordinal) ||
            string.Equals(response.ErrorMessage, "API istegi zaman asimina ugradi.", StringComparison.Ordinal))
        {
            return SessionValidationResult.Offline(
                code: "VALIDATE_API_OFFLINE",
                errorMessage: response.ErrorMessage);
        }

        // Any other failure is classified from the error code or message; unrecognised ones end as
        // VALIDATE_API_OFFLINE without clearing, which Invalid also marks as offline.
        var classification = ClassifyValidationFailure(response.ErrorCode, response.ErrorMessage);
        return SessionValidationResult.Invalid(response.ErrorMessage, classification.Code, classification.ClearSession);
    }

    /// <summary>
    /// Revalidates a stored login response without a password by posting its ids, the user name and
    /// hardware data to the validate-session endpoint with a 5-second limit; the result is valid,
    /// offline (session kept) or invalid (possibly cleared).
    /// </summary>
    public async Task<SessionValidationResult> ValidatePersistedSessionAsync(
        LoginResponse persistedSession,
        string? persistedUserName,
        string hardwareId)
    {
        // A stored session must be successful, carry customer, user and license ids, and name an
        // accepted program before anything is sent, so incomplete data never reaches the panel.
        if (!CanValidatePersistedSession(persistedSession))
        {
            // If the program name is accepted, the failure came from Success or a missing id and
            // is reported as tampering; otherwise it is a program mismatch. Both clear the
            // session.
            var code = string.Equals(NormalizeProgramName(persistedSession.ProgramName), OfficialProgramName, StringComparison.Ordinal)
                ? "VALIDATE_SESSION_TAMPER"
                : "VALIDATE_PROGRAM_MISMATCH";

            return SessionValidationResult.Invalid(
                "Kayitli oturum eksik veya gecersiz.",
                code,
                shouldClearSession: true);
        }

        var request = new SessionValidationRequest
        {
            CustomerId = persistedSession.CustomerId,
            UserId = persistedSession.UserId,
            LicenseId = persistedSession.LicenseId,
            DeviceId = persistedSession.DeviceId,
            UserName = string.IsNullOrWhiteSpace(persistedUserName) ? null : persistedUserName.Trim(),
            ProgramName = NormalizeProgramName(persistedSession.ProgramName) ?? persistedSession.ProgramName.Trim(),
            HardwareId = hardwareId?.Trim() ?? string.Empty,
            HardwareHash = CustomerSessionStore.GetCurrentHardwareHash()
        };

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await _httpClient.PostAsJsonAsync(
                "/api/auth/validate-session",
                request,
                cts.Token);

            LoginResponse? result;
            try
            {
                result = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: cts.Token);
            }
            catch (JsonException)
            {
                // Unlike registration, an unreadable body here returns Offline with
                // VALIDATE_PARSE_ERROR, keeping the stored session rather than treating the reply
                // as a rejection.
                return SessionValidationResult.Offline(
                    code: "VALIDATE_PARSE_ERROR",
                    errorMessage: "Oturum dogrulama API yaniti okunamadi.",
                    httpStatusCode: response.StatusCode);
            }

            if (result is null)
            {
                return SessionValidationResult.Offline(
                    code: "VALIDATE_PARSE_ERROR",
                    errorMessage: response.IsSuccessStatusCode
                        ? "Oturum dogrulama API beklenen yaniti donmedi."
                        : "Oturum dogrulama istegi basarisiz oldu.",
                    httpStatusCode: response.StatusCode);
            }

            // The status is checked before the body's Success flag, so an error status decides the
            // outcome even if the body claims success.
            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Oturum dogrulama istegi basarisiz oldu."
                    : result.ErrorMessage;

                // Timeouts, throttling, 404, status 0 and any 5xx count as temporary. A 503 whose
                // body carries errorCode LICENSE_EXPIRED still returns Offline, because this check
                // runs before classification.
                if (IsTransientHttpStatus(response.StatusCode))
                {
                    return SessionValidationResult.Offline(
                        code: "VALIDATE_API_OFFLINE",
                        errorMessage: errorMessage,
                        httpStatusCode: response.StatusCode);
                }

                // Other error statuses such as 401 or 403 are classified. Example: errorCode
                // license_expired is upper-cased to LICENSE_EXPIRED and yields
                // VALIDATE_LICENSE_EXPIRED with the session cleared.
                var classification = ClassifyValidationFailure(result.ErrorCode, errorMessage);
                return SessionValidationResult.Invalid(
                    errorMessage,
                    classification.Code,
                    classification.ClearSession,
                    response.StatusCode);
            }

            // A 2xx reply can still reject the session through Success false. With no error code
            // and a blank message, the default text matches no keyword, so the result is
            // VALIDATE_API_OFFLINE without clearing.
            if (!result.Success)
            {
                var errorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Kayitli oturum panel tarafinda gecersiz."
                    : result.ErrorMessage;

                var classification = ClassifyValidationFailure(result.ErrorCode, errorMessage);
                return SessionValidationResult.Invalid(
                    errorMessage,
                    classification.Code,
                    classification.ClearSession,
                    response.StatusCode);
            }

            // A successful reply must echo the stored customer, user and license ids and an
            // equivalent program name; any difference counts as tampering and clears the session.
            if (!MatchesPersistedSessionIdentity(persistedSession, result))
            {
                return SessionValidationResult.Invalid(
                    "Panel oturum yaniti kayitli lisans kimligi ile eslesmedi.",
                    "VALIDATE_SESSION_TAMPER",
                    shouldClearSession: true,
                    httpStatusCode: response.StatusCode);
            }

            // Only the user name and hardware id are refreshed here; the password is passed as an
            // empty string because this path never has one.
            CustomerSessionStore.RememberCredentials(
                request.UserName ?? string.Empty,
                string.Empty,
                request.HardwareId);

            // The panel's fresh response, not the stored one, is returned as the session data.
            return SessionValidationResult.Valid(result, httpStatusCode: response.StatusCode);
        }
        catch (HttpRequestException)
        {
            // Transport failures, timeouts, parse errors outside the inner catch and any other
            // exception all return Offline, so a local fault on this path never clears the
            // session.
            return SessionValidationResult.Offline(
                code: "VALIDATE_API_OFFLINE",
                errorMessage: "Lisans paneli API servisine ulasilamadi.");
        }
        catch (TaskCanceledException)
        {
            return SessionValidationResult.Offline(
                code: "VALIDATE_API_OFFLINE",
                errorMessage: "API istegi zaman asimina ugradi.");
        }
        catch (JsonException)
        {
            return SessionValidationResult.Offline(
                code: "VALIDATE_PARSE_ERROR",
                errorMessage: "Oturum dogrulama API yaniti okunamadi.");
        }
        catch (Exception)
        {
            return SessionValidationResult.Offline(
                code: "VALIDATE_API_OFFLINE",
                errorMessage: "Oturum dogrulama sirasinda gecici hata olustu.");
        }
    }

    /// <summary>
    /// Shared by both login paths; the caller's timeout limits the post, while the body read below
    /// is called without a token.
    /// </summary>
    private async Task<LoginResponse> SendLoginAsync(LoginRequest request, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var response = await _httpClient.PostAsJsonAsync(
                "/api/auth/login",
                request,
                cts.Token);

            // A JsonException from this read is not caught separately; it reaches the general
            // catch and yields the generic unexpected-error message, which the password-based
            // revalidation then classifies by keyword rather than matching it as offline.
            var result = await response.Content.ReadFromJsonAsync<LoginResponse>();
            if (result is null)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = response.IsSuccessStatusCode
                        ? "API beklenen yaniti donmedi."
                        : "Giris istegi basarisiz oldu."
                };
            }

            // As in registration, a non-2xx body keeps its own fields and only gains a default
            // message when its message is blank.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                result.ErrorMessage = "Giris islemi basarisiz oldu.";
            }

            return result;
        }
        catch (HttpRequestException)
        {
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Lisans paneli API servisine ulasilamadi."
            };
        }
        catch (TaskCanceledException)
        {
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "API istegi zaman asimina ugradi."
            };
        }
        catch (Exception)
        {
            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Beklenmeyen bir hata olustu. Lutfen tekrar deneyin."
            };
        }
    }

    /// <summary>
    /// Any exception, including the client's Timeout, yields false; there is no per-call token
    /// here, so with the default client the wait is at most 10 seconds.
    /// </summary>
    public async Task<bool> IsApiAvailableAsync()
    {
        try
        {
            // Health endpoint'i yoksa base URL'e GET at - 404 de olsa API ulasilabilir
            using var request = new HttpRequestMessage(HttpMethod.Get, "/");
            using var response = await _httpClient.SendAsync(request);
            return true; // Herhangi bir HTTP yaniti = API ulasilabilir
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the current and new passwords along with ids from the current stored session; with no
    /// session the ids go out as null. On success the new password replaces the remembered one, so
    /// later logins with stored credentials use it.
    /// </summary>
    public async Task<PasswordChangeResult> ChangePasswordAsync(
        string userName,
        string currentPassword,
        string newPassword,
        string hardwareId)
    {
        var session = Services.CustomerSessionStore.Current;
        var request = new PasswordChangeRequest
        {
            UserName = userName?.Trim() ?? string.Empty,
            CurrentPassword = currentPassword ?? string.Empty,
            NewPassword = newPassword ?? string.Empty,
            ProgramName = OfficialProgramName,
            HardwareId = hardwareId?.Trim() ?? string.Empty,
            CustomerId = session?.CustomerId,
            UserId = session?.UserId,
            LicenseId = session?.LicenseId
        };

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _httpClient.PostAsJsonAsync(
                "/api/auth/change-password",
                request,
                cts.Token);

            PasswordChangeResult? result;
            try
            {
                result = await response.Content.ReadFromJsonAsync<PasswordChangeResult>(cancellationToken: cts.Token);
            }
            catch (JsonException)
            {
                result = null;
            }

            if (result is null)
            {
                return new PasswordChangeResult
                {
                    Success = false,
                    ErrorMessage = response.IsSuccessStatusCode
                        ? "Sifre degistirme API beklenen yaniti donmedi."
                        : "Sifre degistirme istegi basarisiz oldu."
                };
            }

            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                result.ErrorMessage = "Sifre degistirme istegi basarisiz oldu.";
            }

            if (result.Success)
            {
                Services.CustomerSessionStore.RememberCredentials(
                    request.UserName,
                    request.NewPassword,
                    request.HardwareId);
            }

            return result;
        }
        catch (HttpRequestException)
        {
            return new PasswordChangeResult
            {
                Success = false,
                ErrorMessage = "Lisans paneli API servisine ulasilamadi."
            };
        }
        catch (TaskCanceledException)
        {
            return new PasswordChangeResult
            {
                Success = false,
                ErrorMessage = "API istegi zaman asimina ugradi."
            };
        }
        catch (Exception)
        {
            return new PasswordChangeResult
            {
                Success = false,
                ErrorMessage = "Sifre degistirme sirasinda beklenmeyen bir hata olustu."
            };
        }
    }

    /// <summary>
    /// Gate for the id-based revalidation; all three ids must be present because they are the
    /// identity later compared in MatchesPersistedSessionIdentity.
    /// </summary>
    private static bool CanValidatePersistedSession(LoginResponse session)
    {
        return session.Success
            && session.CustomerId.HasValue
            && session.UserId.HasValue
            && session.LicenseId.HasValue
            && string.Equals(NormalizeProgramName(session.ProgramName), OfficialProgramName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Nullable ids are equal only when both are null or both hold the same value. Program names
    /// are compared after normalisation; the stored one is already the official name, so the
    /// reply's must normalise to it too. DeviceId is not compared.
    /// </summary>
    private static bool MatchesPersistedSessionIdentity(LoginResponse expected, LoginResponse actual)
    {
        return expected.CustomerId == actual.CustomerId
            && expected.UserId == actual.UserId
            && expected.LicenseId == actual.LicenseId
            && string.Equals(
                NormalizeProgramName(expected.ProgramName),
                NormalizeProgramName(actual.ProgramName),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs the client-side result code with whether the stored session should be discarded.
    /// </summary>
    private sealed record ValidationFailureClassification(string Code, bool ClearSession);

    /// <summary>
    /// A non-blank server error code wins and is matched case-insensitively after trimming, so "
    /// hardware_mismatch " maps to VALIDATE_HARDWARE_MISMATCH. Unknown and missing codes fall back
    /// to message keywords; API_ERROR is the only listed code that keeps the session.
    /// </summary>
    private static ValidationFailureClassification ClassifyValidationFailure(string? errorCode, string? errorMessage)
    {
        var normalizedCode = (errorCode ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalizedCode))
        {
            return normalizedCode.ToUpperInvariant() switch
            {
                "LICENSE_EXPIRED" => new ValidationFailureClassification("VALIDATE_LICENSE_EXPIRED", true),
                "LICENSE_PASSIVE" => new ValidationFailureClassification("VALIDATE_LICENSE_PASSIVE", true),
                "CUSTOMER_PASSIVE" => new ValidationFailureClassification("VALIDATE_CUSTOMER_PASSIVE", true),
                "USER_PASSIVE" => new ValidationFailureClassification("VALIDATE_USER_PASSIVE", true),
                "HARDWARE_MISMATCH" => new ValidationFailureClassification("VALIDATE_HARDWARE_MISMATCH", true),
                "DEVICE_LIMIT_REACHED" => new ValidationFailureClassification("VALIDATE_DEVICE_LIMIT_REACHED", true),
                "HARDWARE_CHANGE_COOLDOWN" => new ValidationFailureClassification("VALIDATE_HARDWARE_CHANGE_COOLDOWN", true),
                "HARDWARE_CHANGE_LIMIT_REACHED" => new ValidationFailureClassification("VALIDATE_HARDWARE_CHANGE_LIMIT_REACHED", true),
                "SESSION_INVALID" => new ValidationFailureClassification("VALIDATE_SESSION_TAMPER", true),
                "PROGRAM_MISMATCH" => new ValidationFailureClassification("VALIDATE_PROGRAM_MISMATCH", true),
                "API_ERROR" => new ValidationFailureClassification("VALIDATE_API_OFFLINE", false),
                _ => ClassifyValidationFailureByMessage(errorMessage)
            };
        }

        return ClassifyValidationFailureByMessage(errorMessage);
    }

    /// <summary>
    /// Tests keyword groups in a fixed order and returns the first match, so a message that
    /// mentions both a program and a session counts as a program mismatch. For example, "Lisans
    /// süresi doldu" upper-cases to LISANS SÜRESI DOLDU, matches SÜRESI DOL and gives
    /// VALIDATE_LICENSE_EXPIRED. Text matching nothing counts as a temporary API problem and keeps
    /// the session.
    /// </summary>
    private static ValidationFailureClassification ClassifyValidationFailureByMessage(string? errorMessage)
    {
        var message = (errorMessage ?? string.Empty).Trim();
        var normalizedText = message.ToUpperInvariant();

        if (ContainsAny(normalizedText, "EXPIRED", "SURESI DOL", "SÜRESI DOL", "SURE DOL", "SÜRE DOL", "LISANS SURE", "LİSANS SÜRE"))
        {
            return new("VALIDATE_LICENSE_EXPIRED", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "LICENSE_PASSIVE", "LICENSE_INACTIVE", "LISANS PASIF", "LİSANS PASİF", "LISANS AKTIF DEGIL", "LİSANS AKTİF DEĞİL"))
        {
            return new("VALIDATE_LICENSE_PASSIVE", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "USER_PASSIVE", "USER_INACTIVE", "KULLANICI PASIF", "KULLANICI PASİF", "KULLANICI AKTIF DEGIL", "KULLANICI AKTİF DEĞİL"))
        {
            return new("VALIDATE_USER_PASSIVE", ClearSession: true);
        }

        // The broad HARDWARE and DONANIM words are tested before the cooldown and change-limit
        // groups, so a cooldown or limit message that also contains either word ends here as a
        // mismatch.
        if (ContainsAny(normalizedText, "HARDWARE", "DONANIM", "DEVICE MISMATCH", "CIHAZ UYUSM", "CİHAZ UYUŞM", "MAC UYUSM", "FINGERPRINT", "AKTIF LISANS OTURUMU BULUNAMADI", "AKTİF LİSANS OTURUMU BULUNAMADI"))
        {
            return new("VALIDATE_HARDWARE_MISMATCH", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "CIHAZ DEGISIMI ICIN 24 SAAT", "CİHAZ DEĞİŞİMİ İÇİN 24 SAAT", "24 SAAT BEKLEME"))
        {
            return new("VALIDATE_HARDWARE_CHANGE_COOLDOWN", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "CIHAZ DEGISIM HAKKI BITTI", "CİHAZ DEĞİŞİM HAKKI BİTTİ", "DEGISIM HAKKI BITTI", "DEĞİŞİM HAKKI BİTTİ"))
        {
            return new("VALIDATE_HARDWARE_CHANGE_LIMIT_REACHED", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "CUSTOMER_PASSIVE", "CUSTOMER_INACTIVE", "MUSTERI PASIF", "MUSTERI AKTIF DEGIL"))
        {
            return new("VALIDATE_CUSTOMER_PASSIVE", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "PROGRAM", "PRODUCT", "URUN", "UYGULAMA", "PROGRAM_MISMATCH"))
        {
            return new("VALIDATE_PROGRAM_MISMATCH", ClearSession: true);
        }

        if (ContainsAny(normalizedText, "SESSION", "TAMPER", "SIGNATURE", "IMZA"))
        {
            return new("VALIDATE_SESSION_TAMPER", ClearSession: true);
        }

        return new("VALIDATE_API_OFFLINE", ClearSession: false);
    }

    /// <summary>
    /// Statuses treated as temporary outages rather than rejections; every value from 500 up
    /// counts, while 403, for example, is not listed and goes on to classification.
    /// </summary>
    private static bool IsTransientHttpStatus(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.RequestTimeout ||
        statusCode == HttpStatusCode.TooManyRequests ||
        statusCode == HttpStatusCode.NotFound ||
        statusCode == 0 ||
        (int)statusCode >= 500;

    /// <summary>
    /// Case-insensitive substring test that succeeds if any needle occurs; with no needles it
    /// returns false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles) =>
        needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps the official name and two alternative spellings, compared case-insensitively after
    /// trimming, to the official constant; everything else, including null or blank, maps to null,
    /// so callers can then compare with ordinal equality.
    /// </summary>
    private static string? NormalizeProgramName(string? programName)
    {
        var normalized = (programName ?? string.Empty).Trim();
        return string.Equals(normalized, OfficialProgramName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "EVVARA Backup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "EVVARABckup", StringComparison.OrdinalIgnoreCase)
            ? OfficialProgramName
            : null;
    }

    /// <summary>
    /// Request body for change-password; PostAsJsonAsync serialises it with web defaults, so
    /// property names go out in camelCase and missing ids as JSON null.
    /// </summary>
    private sealed class PasswordChangeRequest
    {
        public string UserName { get; set; } = string.Empty;
        public string CurrentPassword { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
        public string ProgramName { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? LicenseId { get; set; }
    }
}
