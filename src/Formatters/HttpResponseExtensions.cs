using System.IO;

using Microsoft.AspNetCore.Http;

namespace Core.Api.Formatters;

public static class HttpResponseExtensions
{
    /// <summary>
    /// Sets the response to the canonical binary content type and returns a <see cref="BinaryWriter"/> over the response body.
    /// </summary>
    public static BinaryWriter StartCoreBinaryResponse(this HttpResponse response)
    {
        // Status and content type must be set before anything is written to the body. Call this
        // before the first write.
        response.ContentType = ContentTypeHelpers.CoreBinaryContentType;
        response.StatusCode = StatusCodes.Status200OK;
        return new BinaryWriter(response.Body);
    }
}
