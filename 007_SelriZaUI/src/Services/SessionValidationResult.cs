/*
 * Describes a session revalidation outcome in one of three states built by the factory methods:
 * valid with the panel's response, offline, or invalid. Callers read IsValid, IsOffline and
 * ShouldClearSession, together with a VALIDATE_ code, an optional message and the HTTP status when
 * a reply arrived.
 */
using System.Net;
using SelriZa.UI.Models;

namespace SelriZa.UI.Services;

public class SessionValidationResult
{
    public bool IsValid { get; set; }
    public bool IsOffline { get; set; }
    public bool ShouldClearSession { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public LoginResponse? Response { get; set; }
    public HttpStatusCode? HttpStatusCode { get; set; }

    public static SessionValidationResult Valid(
        LoginResponse response,
        string code = "VALIDATE_SUCCESS",
        HttpStatusCode? httpStatusCode = null)
    {
        return new()
        {
            IsValid = true,
            Code = code,
            Response = response,
            HttpStatusCode = httpStatusCode
        };
    }

    public static SessionValidationResult Offline(
        string code = "VALIDATE_API_OFFLINE",
        string? errorMessage = null,
        HttpStatusCode? httpStatusCode = null)
    {
        return new()
        {
            IsOffline = true,
            Code = code,
            ErrorMessage = errorMessage,
            HttpStatusCode = httpStatusCode
        };
    }

    /// <summary>
    /// An invalid result is marked offline whenever the session is kept, so shouldClearSession
    /// false leaves the caller to treat it like an outage.
    /// </summary>
    public static SessionValidationResult Invalid(
        string errorMessage,
        string code = "VALIDATE_API_OFFLINE",
        bool shouldClearSession = false,
        HttpStatusCode? httpStatusCode = null)
    {
        return new()
        {
            ErrorMessage = errorMessage,
            Code = code,
            ShouldClearSession = shouldClearSession,
            IsOffline = !shouldClearSession,
            HttpStatusCode = httpStatusCode
        };
    }
}
