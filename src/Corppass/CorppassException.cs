/*
 * Error raised by the Corppass clients. StatusCode and Error are set only by the constructor that
 * takes a status, so both stay null for decoding, decryption or deserialization failures.
 */
using System;
using System.Net;

namespace singpass_client.Corppass;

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
