/*
 * Registers two ASP.NET Core middlewares. The first should run early: it copies the API key
 * between the X-API-Key and ApiKey headers so that either spelling reaches later handlers. For
 * POST login and token requests it also stores the raw body text in HttpContext.Items while
 * leaving the stream readable. The second runs after the downstream pipeline and writes a
 * problem+json body into empty 401 or 403 responses under /api.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Text.Json;

namespace Core.Api.Controllers.Extensions;
public static class ApiPipelineCompositionExtensions
{
    /// <summary>
    /// Items key for the stored login body, internal so code in the same assembly can read it.
    /// </summary>
    internal const string CoreAuthLoginRawBodyItemKey = "Core.Api.AuthLoginRawBody";
    public static IApplicationBuilder UseApiKeyHeaderCompatibility(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        return app.Use(async (context, next) =>
        {
            // Each copy happens only when the target header is missing, so a request that sends
            // both keeps both values unchanged.
            if (context.Request.Headers.TryGetValue("X-API-Key", out var canonicalApiKey) &&
                !context.Request.Headers.ContainsKey("ApiKey"))
            {
                context.Request.Headers["ApiKey"] = canonicalApiKey;
            }

            if (context.Request.Headers.TryGetValue("ApiKey", out var compatibilityApiKey) &&
                !context.Request.Headers.ContainsKey("X-API-Key"))
            {
                context.Request.Headers["X-API-Key"] = compatibilityApiKey;
            }

            if (IsCoreAuthLoginRequest(context.Request))
            {
                // Buffering plus the reset to position 0 lets model binding read the body again
                // after this read.
                context.Request.EnableBuffering();
                using var reader = new StreamReader(context.Request.Body, leaveOpen: true);
                context.Items[CoreAuthLoginRawBodyItemKey] = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);
                context.Request.Body.Position = 0;
            }

            await next().ConfigureAwait(false);
        });
    }

    public static IApplicationBuilder UseApiProblemDetailsForEmptyAuthFailures(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        return app.Use(async (context, next) =>
        {
            // Awaiting downstream first means the final status code is known.
            await next().ConfigureAwait(false);
            // A missing Content-Length counts as 0, so such empty responses still get the problem
            // body.
            if (!context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase) ||
                context.Response.HasStarted ||
                context.Response.StatusCode is not (StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden) ||
                context.Response.ContentLength.GetValueOrDefault() > 0)
            {
                return;
            }

            var statusCode = context.Response.StatusCode;
            context.Response.ContentType = "application/problem+json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new ProblemDetails
            {
                Title = statusCode == StatusCodes.Status401Unauthorized ? "Unauthorized" : "Forbidden",
                Status = statusCode,
                Instance = context.Request.Path,
                Extensions = { ["traceId"] = context.TraceIdentifier },
            })).ConfigureAwait(false);
        });
    }
    /// <summary>
    /// Exact match, so "/api/core/auth/login/extra" is not buffered.
    /// </summary>
    private static bool IsCoreAuthLoginRequest(HttpRequest request) =>
        HttpMethods.IsPost(request.Method) &&
        (request.Path.Equals("/api/core/auth/login", StringComparison.OrdinalIgnoreCase) ||
         request.Path.Equals("/api/core/auth/token", StringComparison.OrdinalIgnoreCase));
}
