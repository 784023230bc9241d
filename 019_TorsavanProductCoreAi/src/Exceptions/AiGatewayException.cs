using System.Net;

namespace Torsavan.Product.Core.Ai.Exceptions;

/// <summary>Converter / LLM gateway HTTP error from Bearer-authenticated outbound calls.</summary>
public sealed class AiGatewayException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string ErrorType { get; }

    /// <summary>
    /// ErrorType holds the gateway's error-type string next to the HTTP status so callers can
    /// branch on either.
    /// </summary>
    public AiGatewayException(HttpStatusCode statusCode, string errorType, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorType = errorType;
    }
}
