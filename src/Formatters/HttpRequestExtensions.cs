/*
 * Wraps the request body stream in a BinaryReader so binary payloads can be read.
 */
using System.IO;

using Microsoft.AspNetCore.Http;

namespace Core.Api.Formatters;

public static class HttpRequestExtensions
{
    public static BinaryReader BodyAsBinaryReader(this HttpRequest request)
    {
        return new BinaryReader(request.Body);
    }
}
