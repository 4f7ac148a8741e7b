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
    public string ProviderKey { get; set; } = string.Empty;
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
