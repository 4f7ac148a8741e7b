/*
 * Base for API controllers that exposes lowercase copies of the request Content-Type and Accept
 * headers, plus a guard that rejects bodies that are neither the binary type nor JSON. The type
 * checks delegate to ContentTypeHelpers.
 */
using Core.Api.Formatters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System.Text.Json;

namespace Core.Api.Controllers;

[ApiController]
public abstract class CoreApiController : ControllerBase
{
    protected string? RequestContentType =>
        Request.ContentType?.ToLowerInvariant();

    /// <summary>
    /// Several Accept values are joined into one comma-separated string, so IsCoreBinaryAccept sees
    /// all of them.
    /// </summary>
    protected string AcceptHeader =>
        Request.Headers.Accept.ToString().ToLowerInvariant();

    /// <summary>
    /// Returns a 415 result for the action to return, or null when the type is accepted; a missing
    /// or blank Content-Type is also rejected.
    /// </summary>
    protected IActionResult? RejectUnsupportedRequestContentType()
    {
        if (string.IsNullOrWhiteSpace(RequestContentType)
            || !(IsCoreBinaryContentType(RequestContentType) || IsJsonContentType(RequestContentType)))
        {
            var problem = new ProblemDetails
            {
                Status = StatusCodes.Status415UnsupportedMediaType,
                Title = "Unsupported Media Type",
                Detail = ContentTypeHelpers.SupportedRequestContentTypesMessage,
            };

            var result = new ObjectResult(problem)
            {
                StatusCode = StatusCodes.Status415UnsupportedMediaType,
            };
            // Limits the problem body to JSON output, whatever the Accept header asks for.
            result.ContentTypes.Add(new MediaTypeHeaderValue(ContentTypeHelpers.JsonContentType));

            return result;
        }

        return null;
    }

    protected static string CoreBinaryContentType => ContentTypeHelpers.CoreBinaryContentType;

    protected static bool IsCoreBinaryContentType(string contentType) =>
        ContentTypeHelpers.IsCoreBinaryContentType(contentType);

    protected static bool IsJsonContentType(string contentType) =>
        ContentTypeHelpers.IsJsonContentType(contentType);

    protected static bool IsCoreBinaryAccept(string accept) =>
        ContentTypeHelpers.IsCoreBinaryAccept(accept);
}
