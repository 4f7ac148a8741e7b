/*
 * Action filter that admits a request only when an API key resolves to a tenant and passes any
 * registered scoped-access check. The key comes from the X-API-Key header, or else from a
 * validated bearer token. Each failure stops the request by setting context.Result without calling
 * next: a missing key, a missing resolver or an unknown tenant gives 401, and a denied scope check
 * gives 403. On success, controllers implementing IHasCurrentTenant receive the tenant before the
 * action runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Core.Configuration;

namespace Core.Api.Formatters;

[AttributeUsage(AttributeTargets.All)]
public class AuthorizeServiceAttribute : Attribute, IAsyncActionFilter
{
    private const string ApiKeyHeaderName = "X-API-Key";

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var services = context.HttpContext.RequestServices;

        string? apiKey = context.HttpContext.Request.Headers[ApiKeyHeaderName].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // Falls back to the bearer token only when the header is absent or blank, so a
            // non-blank header key wins even if a token is also sent.
            apiKey = ResolveApiKeyFromBearerToken(context.HttpContext, services.GetService(typeof(IAppAccessTokenService)) as IAppAccessTokenService);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                context.Result = new UnauthorizedResult();
                return;
            }
        }

        var tenantResolver = services.GetService(typeof(ICurrentTenantResolver)) as ICurrentTenantResolver;
        if (tenantResolver is null)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        var tenant = await tenantResolver.GetTenantByApiKeyAsync(apiKey, context.HttpContext.RequestAborted);
        if (tenant is null)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        // The evaluator is optional: when it isn't registered, any key that resolves to a tenant
        // passes.
        var scopedAccessEvaluator = services.GetService(typeof(IApiKeyScopedAccessPolicyEvaluator)) as IApiKeyScopedAccessPolicyEvaluator;

        if (scopedAccessEvaluator is not null && !await scopedAccessEvaluator.IsAllowedAsync(apiKey, tenant, context.HttpContext, context.HttpContext.RequestAborted))
        {
            context.Result = new ForbidResult();
            return;
        }

        if (context.Controller is IHasCurrentTenant hasTenantController)
        {
            hasTenantController.CurrentTenant = tenant;
        }

        await next();
    }

    private static string? ResolveApiKeyFromBearerToken(HttpContext httpContext, IAppAccessTokenService? tokenService)
    {
        if (tokenService is null)
        {
            return null;
        }

        var authorization = httpContext.Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Example: "Bearer abc " becomes "abc" once the seven-character prefix is sliced off and
        // the rest is trimmed.
        var token = authorization["Bearer ".Length..].Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return tokenService.ValidateToken(token)?.ApiKey;
    }
}
