/*
 * Is the single exception type for failures in the Corppass client. HTTP failures set StatusCode
 * and the response body in Error, while the other two constructors leave both null.
 */
using System.Net;

namespace singpass_client.v2.corppass;

/// <summary>
/// Exception thrown when Corppass requests fail.
/// </summary>
public class CorppassException : Exception
{
    public CorppassException(string message) : base(message)
    {
    }

    public CorppassException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public CorppassException(string message, HttpStatusCode statusCode, string? error = null) : base(message)
    {
        StatusCode = statusCode;
        Error = error;
    }

    public HttpStatusCode? StatusCode { get; }

    public string? Error { get; }
}
