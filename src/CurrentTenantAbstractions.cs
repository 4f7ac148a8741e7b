using Core.Contracts;

namespace Core.Api;

/// <summary>Resolves the current tenant for the API-key filters (RequireApiKeyTenant, AuthorizeService).</summary>
public interface ICurrentTenantResolver
{
    Task<Tenant?> GetTenantByUidAsync(Guid tenantUid, CancellationToken cancellationToken);

    Task<Tenant?> GetTenantByApiKeyAsync(string apiKey, CancellationToken cancellationToken);
}

public sealed class AppAccessToken
{
    public string ApiKey { get; init; } = string.Empty;
}

/// <summary>Validates an app access token (a bearer JWT carrying an API key).</summary>
public interface IAppAccessTokenService
{
    AppAccessToken? ValidateToken(string token);
}

/// <summary>Optional extra policy for API-key callers; handed in by the host. Its absence means allowed.</summary>
public interface IApiKeyScopedAccessPolicyEvaluator
{
    Task<bool> IsAllowedAsync(string apiKey, Tenant tenant, HttpContext httpContext, CancellationToken cancellationToken);
}

/// <summary>A controller that is handed the current tenant by [AuthorizeService].</summary>
public interface IHasCurrentTenant
{
    Tenant? CurrentTenant { get; set; }
}
