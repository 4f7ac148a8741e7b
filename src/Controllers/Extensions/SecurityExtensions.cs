/*
 * Adds this library's request middleware. UseCoreClaimsAuthorization must follow routing and
 * authentication, because the middleware reads the matched endpoint and the user.
 * UseCommonSecurityHeaders sets fixed headers before calling the next component, so they are
 * present before any response starts.
 */
using Core.Api.Controllers.Authorization;
using Microsoft.AspNetCore.Builder;

namespace Core.Api.Controllers.Extensions;

public static class SecurityExtensions
{
    public static IApplicationBuilder UseCoreClaimsAuthorization(this IApplicationBuilder app)
    {
        app.UseMiddleware<CoreClaimsAuthorizationMiddleware>();
        return app;
    }

    public static IApplicationBuilder UseCommonSecurityHeaders(this IApplicationBuilder app)
    {
        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["X-Frame-Options"] = "DENY";
            context.Response.Headers["X-XSS-Protection"] = "1; mode=block";
            context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            context.Response.Headers["Permissions-Policy"] = "geolocation=(), microphone=(), camera=()";
            await next();
        });
        return app;
    }
}
