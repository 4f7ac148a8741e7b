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
        response.ContentType = "application/x-core-binary";
        response.StatusCode = 200;
        return new BinaryWriter(response.Body);
    }
}
