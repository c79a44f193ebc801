using System.Net;

namespace Lanlato.Access.Core;

/// <summary>
/// The portal answered and refused. Not an HttpRequestException: callers replay or report
/// transport failures, but read a refusal by its status and error code, e.g. 404
/// "device_not_found" or 401 "device_authentication_failed".
/// </summary>
public sealed class AccessApiException : Exception
{
    public AccessApiException(HttpStatusCode statusCode, string? errorCode)
        : base("Access portal rejected the request: " + ((int)statusCode).ToString() + (errorCode is null ? "" : " " + errorCode))
    {
        StatusCode = statusCode; ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
}
