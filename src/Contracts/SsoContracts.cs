namespace Core.Contracts;

public sealed class AuthStartRequest
{
    public string? ProviderKey { get; set; }
    public string? ReturnUrl { get; set; }
    public string? TenantUid { get; set; }
    public string? AppId { get; set; }
    public string? Surface { get; set; }
    public string? PrincipalCategory { get; set; }
    public string? ProductCode { get; set; }
    public string? LoginHint { get; set; }
    public string? CodeChallenge { get; set; }
    public string? CodeChallengeMethod { get; set; }
}

public sealed class AuthStartResponse
{
    public string? ProviderKey { get; set; }
    public string? ChallengeUrl { get; set; }
    public string? ExpiresAtUtc { get; set; }
}

public sealed class AuthProviderDiscoveryResponse
{
    public string? TenantUid { get; set; }
    public string? AppId { get; set; }
    public string? Surface { get; set; }
    public string? PrincipalCategory { get; set; }
    public string? LoginHint { get; set; }
    public List<AuthDiscoveredProvider> Providers { get; set; } = [];
}

public sealed class AuthDiscoveredProvider
{
    /// <summary>The key to pass to POST start (and to entra/complete or oidc/complete).</summary>
    public string ProviderKey { get; set; } = string.Empty;

    /// <summary>
    /// "entra": the host's Microsoft Entra client (complete at entra/complete); "sso": a tenant SSO provider (complete
    /// at oidc/complete); "configured": a tenant-configured provider whose challenge URL signs in elsewhere.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
}

public sealed class AuthAuthorizationCodeTokenRequest
{
    public string? ProviderKey { get; set; }
    public string? Code { get; set; }
    public string? State { get; set; }
    public string? RedirectUri { get; set; }
    public string? CodeVerifier { get; set; }
    public string? TenantUid { get; set; }
    public string? ProductCode { get; set; }
    public string? AppId { get; set; }
}
