/*
 * Action filter that lets a request through only when it can be tied to a tenant through an API
 * key. The key comes from the X-API-Key header or, failing that, from a validated bearer token. It
 * is resolved to a tenant, checked against any tenant claim on the signed-in user, and then
 * checked by an optional scoped-access evaluator. On success the tenant is stored in
 * HttpContext.Items, where GetCurrentTenant reads it back.
 */
using Core.Api.Formatters;
using Core.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Security.Claims;

namespace Core.Api.Controllers;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequireApiKeyTenantAttribute : Attribute, IAsyncActionFilter
{
    /// <summary>
    /// GetCurrentTenant reads this same key, so both places change together.
    /// </summary>
    public const string CurrentTenantItemKey = "CurrentTenant";

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var services = context.HttpContext.RequestServices;
        var request = context.HttpContext.Request;
        // The explicit header wins; the bearer token is used only when the header is missing,
        // empty or whitespace.
        var apiKey = request.Headers["X-API-Key"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = ResolveApiKeyFromBearerToken(
                request,
                services.GetService(typeof(IAppAccessTokenService)) as IAppAccessTokenService);
        }

        // Neither source produced a key, so the request gets 401 before any tenant lookup.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        var resolver = services.GetService(typeof(ICurrentTenantResolver)) as ICurrentTenantResolver;
        if (resolver is null)
        {
            // A missing resolver is a server setup problem rather than a client error, hence 500
            // with a ProblemDetails body instead of 401.
            context.Result = new ObjectResult(new ProblemDetails
            {
                Status = StatusCodes.Status500InternalServerError,
                Title = "Tenant resolver not configured"
            })
            {
                StatusCode = StatusCodes.Status500InternalServerError
            };
            return;
        }

        // A claim that parses but names no known tenant ends in 401; an absent or unparsable claim
        // just skips the user-tenant check.
        var userTenantUid = ResolveTenantUidFromUser(context.HttpContext.User);
        Tenant? userTenant = null;
        if (userTenantUid.HasValue)
        {
            userTenant = await resolver.GetTenantByUidAsync(userTenantUid.Value, context.HttpContext.RequestAborted);
            if (userTenant is null)
            {
                context.Result = new UnauthorizedResult();
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(apiKey) && userTenant is not null)
        {
            context.HttpContext.Items[CurrentTenantItemKey] = userTenant;
            await next();
            return;
        }

        var tenant = await resolver.GetTenantByApiKeyAsync(apiKey, context.HttpContext.RequestAborted);
        if (tenant is null)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        // User and key must resolve to the same tenant, with Uids compared ignoring case; a
        // mismatch gives 403 because both credentials were resolved.
        if (userTenant is not null && !string.Equals(userTenant.Uid, tenant.Uid, StringComparison.OrdinalIgnoreCase))
        {
            context.Result = new ForbidResult();
            return;
        }

        var scopedAccessEvaluator = services.GetService(typeof(IApiKeyScopedAccessPolicyEvaluator)) as IApiKeyScopedAccessPolicyEvaluator;
        // With no evaluator registered, any key that resolves to a tenant passes; with one, a
        // false result gives 403.
        if (scopedAccessEvaluator is not null
            && !await scopedAccessEvaluator.IsAllowedAsync(apiKey, tenant, context.HttpContext, context.HttpContext.RequestAborted))
        {
            context.Result = new ForbidResult();
            return;
        }

        context.HttpContext.Items[CurrentTenantItemKey] = tenant;
        await next();
    }

    /// <summary>
    /// Returns null when the filter did not store a tenant for this request or the stored value is
    /// not a Tenant.
    /// </summary>
    public static Tenant? GetCurrentTenant(HttpContext httpContext)
        => httpContext.Items[CurrentTenantItemKey] as Tenant;

    private static string? ResolveApiKeyFromBearerToken(
        HttpRequest request,
        IAppAccessTokenService? tokenService)
    {
        if (tokenService is null)
        {
            return null;
        }

        var authorization = request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(authorization)
            || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Drops the seven-character prefix matched case-insensitively above; for example "bearer
        // abc " becomes "abc".
        var token = authorization["Bearer ".Length..].Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // A null validation result yields no key.
        return tokenService.ValidateToken(token)?.ApiKey;
    }

    private static Guid? ResolveTenantUidFromUser(ClaimsPrincipal? user)
    {
        if (user?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // Claim names are tried in this order and the first present one wins even if it is not a
        // Guid; the parse below then fails and null is returned.
        var rawTenantUid = user.FindFirst("tenant_uid")?.Value
            ?? user.FindFirst("tenant_id")?.Value
            ?? user.FindFirst("TenantId")?.Value
            ?? user.FindFirst("tid")?.Value;

        return Guid.TryParse(rawTenantUid, out var tenantUid)
            ? tenantUid
            : null;
    }
}
