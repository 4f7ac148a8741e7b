using System;

namespace Core.Api.Formatters;

/// <summary>
/// Canonical content type detection helpers for Core API and Gateway request processing.
/// </summary>
public static class ContentTypeHelpers
{
    /// <summary>Canonical binary envelope MIME type.</summary>
    public const string CoreBinaryContentType = "application/x-core-binary";

    /// <summary>Legacy binary envelope MIME type accepted for backward compatibility.</summary>
    public const string LegacyCoreBinaryContentType = "application/xCoreBinary";

    /// <summary>JSON content type.</summary>
    public const string JsonContentType = "application/json";

    /// <summary>
    /// Canonical 415 response message listing the supported request content types.
    /// </summary>
    public const string SupportedRequestContentTypesMessage =
        "Content-Type must be one of: application/json, application/x-core-binary.";

    /// <summary>
    /// Returns true when <paramref name="contentType"/> identifies a JSON request body.
    /// </summary>
    public static bool IsJsonContentType(string? contentType)
    {
        // This is a substring test, so parameters such as "; charset=utf-8" still match. So does
        // any type whose text contains "application/json", such as "application/json-patch+json".
        return contentType is not null && contentType.Contains(JsonContentType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when <paramref name="contentType"/> identifies a canonical (or legacy) binary envelope request body.
    /// </summary>
    public static bool IsCoreBinaryContentType(string? contentType)
    {
        // Both the canonical and the legacy names are recognised, as substrings, so parameters are
        // tolerated.
        return contentType is not null &&
               (contentType.Contains(CoreBinaryContentType, StringComparison.OrdinalIgnoreCase) ||
                contentType.Contains(LegacyCoreBinaryContentType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true when <paramref name="accept"/> identifies a canonical binary envelope response acceptance.
    /// </summary>
    public static bool IsCoreBinaryAccept(string accept)
    {
        // accept must not be null. The whole header is searched, so the type matches wherever it
        // appears in a list, whatever its q value.
        return accept.Contains(CoreBinaryContentType, StringComparison.OrdinalIgnoreCase) ||
               accept.Contains(LegacyCoreBinaryContentType, StringComparison.OrdinalIgnoreCase);
    }
}
