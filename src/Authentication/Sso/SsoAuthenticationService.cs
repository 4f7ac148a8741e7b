using Core.Primitives;

namespace Core.Authentication.Sso;

/// <summary>A tenant SSO provider's settings (CoreConfigurationEntries of the tenant SSO scope, as JSON).</summary>
public sealed class SsoProviderConfig
{
    public string Provider { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public List<string> AllowedUserTypes { get; set; } = [];
    public List<string> AllowedDomains { get; set; } = [];
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? AuthorizationEndpoint { get; set; }
    public string? TokenEndpoint { get; set; }
    public string? Scopes { get; set; }
}

public sealed class SsoUserInfo
{
    public string? Email { get; set; }
    public List<string> ExternalGroups { get; set; } = [];
    public List<string> ExternalRoles { get; set; } = [];
}

public sealed class SsoAuthenticationResult
{
    public bool Success { get; init; }
    public string? UserUid { get; init; }
    public string? ErrorMessage { get; init; }
    public SsoUserInfo? UserInfo { get; init; }
}

public sealed class SsoAuthenticationService
{
    public Task<IReadOnlyList<SsoProviderConfig>> GetEnabledProvidersAsync(Uuid7 tenantUid, string userType)
        => throw new NotImplementedException();

    public Task<string> GetAuthorizationUrlAsync(
        Uuid7 tenantUid,
        string provider,
        string userType,
        string returnUrl,
        string? loginHint = null,
        string? codeChallenge = null,
        string? codeChallengeMethod = null,
        string? productCode = null,
        string? applicationId = null)
        => throw new NotImplementedException();

    public Task<SsoAuthenticationResult> AuthenticateAsync(
        Uuid7 tenantUid,
        string provider,
        string code,
        string? redirectUri,
        string state,
        string? codeVerifier)
        => throw new NotImplementedException();
}
