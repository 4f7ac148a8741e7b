using Core.Api.Formatters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System.Text.Json;

namespace Core.Api.Controllers;

[Microsoft.AspNetCore.Mvc.ApiController]
public abstract class CoreApiController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    protected string? RequestContentType =>
        Request.ContentType?.ToLowerInvariant();

    protected string AcceptHeader =>
        Request.Headers.Accept.ToString().ToLowerInvariant();

    protected Microsoft.AspNetCore.Mvc.IActionResult? RejectUnsupportedRequestContentType()
    {
        if (string.IsNullOrWhiteSpace(RequestContentType)
            || !(IsCoreBinaryContentType(RequestContentType) || IsJsonContentType(RequestContentType)))
        {
            var problem = new Microsoft.AspNetCore.Mvc.ProblemDetails
            {
                Status = 415,
                Title = "Unsupported Media Type",
                Detail = "Content-Type must be one of: application/json, application/x-core-binary.",
            };

            var result = new Microsoft.AspNetCore.Mvc.ObjectResult(problem)
            {
                StatusCode = 415,
            };
            result.ContentTypes.Add(new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json"));

            return result;
        }

        return null;
    }

    protected static string CoreBinaryContentType => "application/x-core-binary";

    protected static bool IsCoreBinaryContentType(string contentType) =>
        ContentTypeHelpers.IsCoreBinaryContentType(contentType);

    protected static bool IsJsonContentType(string contentType) =>
        global::Core.Api.Formatters.ContentTypeHelpers.IsJsonContentType(contentType);

    protected static bool IsCoreBinaryAccept(string accept) =>
        ContentTypeHelpers.IsCoreBinaryAccept(accept);
}
