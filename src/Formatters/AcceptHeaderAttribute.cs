using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace Core.Api.Formatters;

/// <summary>
/// An attribute used to run action depending on incoming request's Accept header.
/// </summary>
[AttributeUsage(validOn: AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class AcceptHeaderAttribute : Attribute, IActionConstraint
{
    /// <summary>
    /// Initializes a new instance of <see cref="AcceptHeaderAttribute"/> class.
    /// </summary>
    /// <param name="contentType">The supported content type.</param>
    /// <param name="otherContentTypes">Any other supported content types.</param>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="contentType"/> or one of the <paramref name="otherContentTypes"/>
    /// is <c>null</c>.
    /// </exception>
    /// <exception cref="FormatException">
    /// If <paramref name="contentType"/> or one of the <paramref name="otherContentTypes"/> is not a valid media type.
    /// </exception>
    public AcceptHeaderAttribute(string contentType, params string[] otherContentTypes)
    {
        ArgumentNullException.ThrowIfNull(contentType);

        // This will throw FormatException if contentType is not a valid media type, which can be used to
        // provide better error message when calling the constructor.
        MediaTypeHeaderValue.Parse(contentType);
        // Each extra type is parsed only to validate it. The parsed values are discarded, and the
        // raw strings are stored below.
        foreach (var otherContentType in otherContentTypes)
        {
            MediaTypeHeaderValue.Parse(otherContentType);
        }
        ContentTypes = GetContentTypes(contentType, otherContentTypes);
    }

    /// <summary>
    /// The supported accept headers.
    /// </summary>
    public MediaTypeCollection ContentTypes { get; set; } = null!;

    /// <summary>
    /// Gets the order value for determining the order of execution of providers. Providers execute in
    /// ascending numeric value of the <see cref="Order"/> property. If two providers have the same order then they
    /// are executed in the order determined by the implementation.
    /// </summary>
    public int Order { get; }

    /// <summary>
    /// Indicates whether or not the given content type is a subset of any of the supported content types, or, when it
    /// is a wildcard, covers one of them.
    /// </summary>
    /// <param name="requestMediaType">The media type from the incoming request.</param>
    /// <returns><c>true</c> if the given contentType is a subset of (or a wildcard covering) any of the supported contentTypes.</returns>
    private bool IsSubsetOfAnyContentType(string requestMediaType)
    {
        // An empty entry never matches any supported type.
        if (string.IsNullOrEmpty(requestMediaType))
        {
            return false;
        }

        var mediaType = new MediaType(requestMediaType);
        foreach (var contentType in ContentTypes)
        {
            var supportedMediaType = new MediaType(contentType);
            if (mediaType.IsSubsetOf(supportedMediaType) || (mediaType.HasWildcard && supportedMediaType.IsSubsetOf(mediaType)))
            {
                return true;
            }
        }

        return false;
    }

    public bool Accept(ActionConstraintContext context)
    {
        var request = context.RouteContext.HttpContext.Request;
        var accept = request.Headers[HeaderNames.Accept];

        // if there is no Accept header, the action is only selected when it supports JSON
        if (string.IsNullOrEmpty(accept))
        {
            // This is an exact string comparison. A registered "application/json; charset=utf-8"
            // would not count, so a request without an Accept header would then skip this action.
            return ContentTypes.Any(t => string.Equals(t, ContentTypeHelpers.JsonContentType, StringComparison.OrdinalIgnoreCase));
        }

        // An Accept header that fails to parse rejects the action rather than being treated as
        // absent. One matching entry is enough, and entries are not ranked.
        return MediaTypeHeaderValue.TryParseList(accept, out var mediaTypes)
            && mediaTypes.Any(mediaType => IsSubsetOfAnyContentType(mediaType.ToString()));
    }

    // ContentTypes is a MediaTypeCollection that doesn't expose a constructor that accepts an IEnumerable<>,
    // so we need to convert the args to an IEnumerable<>. Then we need to add them to the collection individually.
    private static MediaTypeCollection GetContentTypes(string firstArg, string[] args)
    {
        // The first type stays first, and the given order is kept.
        var completeArgs = new List<string> { firstArg };
        completeArgs.AddRange(args);
        var contentTypes = new MediaTypeCollection();

        foreach (var contentType in completeArgs)
        {
            contentTypes.Add(contentType);
        }

        return contentTypes;
    }
}
