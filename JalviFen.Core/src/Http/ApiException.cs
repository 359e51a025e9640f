using System;
using System.Net;

using JalviFen.Core.Models;

namespace JalviFen.Core.Http;

/// <summary>
/// Carries the HTTP status code, the API's error envelope when one was
/// reported, and the raw response body.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The error's message becomes the exception's message, so logs show what the backend said.
    /// </summary>
    public ApiException(HttpStatusCode statusCode, ApiError? error)
        : base(error?.Message)
    {
        StatusCode = statusCode;
        Error = error;
    }

    public HttpStatusCode StatusCode { get; }
    public ApiError? Error { get; }
    public string? BodySnippet { get; init; }

    /// <summary>
    /// The body is appended only when BodySnippet is set, so a null snippet leaves the base text
    /// unchanged.
    /// </summary>
    public override string ToString()
    {
        return BodySnippet is null
            ? base.ToString()
            : base.ToString() + Environment.NewLine + "Response body: " + BodySnippet;
    }
}
