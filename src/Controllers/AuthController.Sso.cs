using Core.Authentication.Sso;
using Core.Contracts;
using Core.Persistence.Entities.Config;

namespace Core.Api.Controllers;

public sealed class TenantAuthProviderConfig
{
    public string ProviderKey { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public List<string> AppIds { get; set; } = [];
    public List<string> Surfaces { get; set; } = [];
    public List<string> PrincipalCategories { get; set; } = [];
    public string? ChallengeUrl { get; set; }
}

public sealed record AuthProviderDiscovery(Guid? TenantUid, List<AuthDiscoveredProvider> Providers);

public partial class AuthController
{
    private const string TenantAuthProviderScopeType = "tenant.auth-provider";
    private const string TenantSsoConfigurationScopeType = "tenant.sso";

    private Task<Guid?> ResolveTenantUidAsync(string? tenantUid, CancellationToken cancellationToken) => throw new NotImplementedException();

    private Guid? ResolvePlatformInternalTenantUid() => throw new NotImplementedException();

    private static string? ResolveSsoUserType(string? principalCategory, string? appId) => throw new NotImplementedException();

    private static string NormalizeProviderKey(string provider) => throw new NotImplementedException();

    private static string NormalizeEntraProviderKey(string? providerKey) => throw new NotImplementedException();

    private static TenantAuthProviderConfig? TryDeserializeTenantProviderConfig(CoreConfigurationEntry entry) => throw new NotImplementedException();

    private static bool MatchesContext(TenantAuthProviderConfig config, string? appId, string? surface, string? principalCategory) => throw new NotImplementedException();

    private static string? BuildConfiguredChallengeUrl(TenantAuthProviderConfig config, string returnUrl) => throw new NotImplementedException();

    private Task<AuthProviderDiscovery> BuildProviderDiscoveryAsync(string? tenantUid, string? appId, string? surface, string? principalCategory, string? loginHint, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    private static SsoProviderConfig? TryDeserializeSsoProviderConfig(string? valueJson) => throw new NotImplementedException();

    private static bool IsSsoUserTypeAllowed(SsoProviderConfig config, string userType) => throw new NotImplementedException();

    private static bool EmailDomainMatches(string domain, IEnumerable<string>? allowedDomains) => throw new NotImplementedException();

    private static string? GetEmailDomain(string? email) => throw new NotImplementedException();

    private Task<IReadOnlyList<Guid>> ResolveTenantUidsForEmailAsync(string normalizedEmail, CancellationToken cancellationToken) => throw new NotImplementedException();
}
