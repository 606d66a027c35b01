using System.Net;

namespace SelriZa.UI.Models.Knowledge;

/// <summary>A knowledge center call that failed, with a message fit to show the user.</summary>
public class KnowledgeApiException : Exception
{
    public KnowledgeApiException(string message, HttpStatusCode? statusCode = null, bool isTimeout = false, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        IsTimeout = isTimeout;
    }

    public HttpStatusCode? StatusCode { get; }

    public bool IsTimeout { get; }
}
