using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Core.Api.Controllers.Extensions;
public static class ApiPipelineCompositionExtensions
{
    internal const string CoreAuthLoginRawBodyItemKey = "Core.Api.AuthLoginRawBody";
    public static IApplicationBuilder UseApiKeyHeaderCompatibility(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        return app.Use(async (context, next) =>
        {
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
            await next().ConfigureAwait(false);
            if (!context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase) ||
                context.Response.HasStarted ||
                context.Response.StatusCode is not (401 or 403) ||
                context.Response.ContentLength.GetValueOrDefault() > 0)
            {
                return;
            }

            var statusCode = context.Response.StatusCode;
            context.Response.ContentType = "application/problem+json";
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new Microsoft.AspNetCore.Mvc.ProblemDetails
            {
                Title = statusCode == 401 ? "Unauthorized" : "Forbidden",
                Status = statusCode,
                Instance = context.Request.Path,
                Extensions = { ["traceId"] = context.TraceIdentifier },
            })).ConfigureAwait(false);
        });
    }
    private static bool IsCoreAuthLoginRequest(HttpRequest request) =>
        HttpMethods.IsPost(request.Method) &&
        (request.Path.Equals("/api/core/auth/login", StringComparison.OrdinalIgnoreCase) ||
         request.Path.Equals("/api/core/auth/token", StringComparison.OrdinalIgnoreCase));
}
