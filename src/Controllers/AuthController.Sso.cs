using System.Text.Json;
using Core.Api.Controllers.Authorization;
using Core.Authentication.Sso;
using Core.Configuration.Settings;
using Core.Contracts;
using Core.Persistence.Entities.Config;
using Core.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;

namespace Core.Api.Controllers;

/// <summary>
/// A tenant-configured auth provider (CoreConfigurationEntries of scope "tenant.auth-provider", keyed by provider key):
/// a sign-in elsewhere, reached through its challenge URL, for the apps, surfaces and principal categories it lists
/// (an empty list serves all).
/// </summary>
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
    private const string TenantSsoConfigurationScopeType = SsoAuthenticationService.TenantSsoConfigurationScopeType;

    /// <summary>The principal categories interactive sign-in serves; each is also the user type of that name.</summary>
    private static readonly string[] SsoUserTypes = ["staff", "customer", "partner"];

    private static readonly JsonSerializerOptions TenantProviderJsonOptions = new(JsonSerializerDefaults.Web);

    private async Task<Guid?> ResolveTenantUidAsync(string? tenantUid, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(tenantUid?.Trim(), out var uid) || uid == Guid.Empty)
        {
            return null;
        }

        var exists = await _dbContext.Tenants
            .AsNoTracking()
            .AnyAsync(t => t.TenantId == uid && t.IsActive, cancellationToken)
            .ConfigureAwait(false);
        return exists ? uid : null;
    }

    private Guid? ResolvePlatformInternalTenantUid()
        => Guid.TryParse(_config["Auth:PlatformTenantUid"], out var uid) && uid != Guid.Empty ? uid : null;

    /// <summary>The principal category as a user type: blank is "staff"; one outside <see cref="SsoUserTypes"/> gives null.</summary>
    private static string? ResolveSsoUserType(string? principalCategory, string? appId)
    {
        if (string.IsNullOrWhiteSpace(principalCategory))
        {
            return "staff";
        }

        return SsoUserTypes.FirstOrDefault(t => string.Equals(t, principalCategory.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeProviderKey(string provider)
        => CoreExternalIdentityPermissionResolver.NormalizeProvider(provider) ?? string.Empty;

    /// <summary>The provider name the SSO service takes: the Entra spellings become "AzureAD"; others stay as given.</summary>
    private static string NormalizeEntraProviderKey(string? providerKey)
    {
        var key = providerKey?.Trim() ?? string.Empty;
        return key.ToLowerInvariant() is "microsoft-entra" or "microsoftentra" or "azuread"
            ? SsoAuthenticationService.EntraProvider
            : key;
    }

    /// <summary>The entry's JSON, or null when malformed; a blank provider key is the entry's key.</summary>
    private static TenantAuthProviderConfig? TryDeserializeTenantProviderConfig(CoreConfigurationEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.ValueJson))
        {
            return null;
        }

        try
        {
            var config = JsonSerializer.Deserialize<TenantAuthProviderConfig>(entry.ValueJson, TenantProviderJsonOptions);
            if (config is not null && string.IsNullOrWhiteSpace(config.ProviderKey))
            {
                config.ProviderKey = entry.Key;
            }

            return config;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool MatchesContext(TenantAuthProviderConfig config, string? appId, string? surface, string? principalCategory)
    {
        return Matches(config.AppIds, appId) && Matches(config.Surfaces, surface) && Matches(config.PrincipalCategories, principalCategory);

        static bool Matches(List<string> allowed, string? value)
            => allowed.Count == 0 || (!string.IsNullOrWhiteSpace(value) && allowed.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase));
    }

    private static string? BuildConfiguredChallengeUrl(TenantAuthProviderConfig config, string returnUrl)
        => string.IsNullOrWhiteSpace(config.ChallengeUrl)
            ? null
            : QueryHelpers.AddQueryString(config.ChallengeUrl.Trim(), "returnUrl", returnUrl);

    /// <summary>
    /// What a sign-in page may offer, i.e. what POST start accepts for the same context: nothing without a tenant or
    /// for an unsupported principal category; else Entra when the host has it, the tenant's SSO providers for the user
    /// type (with a login hint, only those listing its e-mail domain), and the tenant-configured providers that are
    /// enabled, have a challenge URL and match the app, surface and principal category.
    /// </summary>
    private async Task<AuthProviderDiscovery> BuildProviderDiscoveryAsync(string? tenantUid, string? appId, string? surface, string? principalCategory, string? loginHint, CancellationToken cancellationToken)
    {
        var tenant = await ResolveTenantUidAsync(tenantUid, cancellationToken).ConfigureAwait(false) ?? ResolvePlatformInternalTenantUid();
        var userType = ResolveSsoUserType(principalCategory?.Trim(), appId?.Trim());
        var providers = new List<AuthDiscoveredProvider>();
        if (tenant is not Guid tenantGuid || userType is null)
        {
            return new AuthProviderDiscovery(tenant, providers);
        }

        if (MicrosoftEntraOidcSettingsResolver.IsHostConfigured(_config))
        {
            Add("microsoft-entra", "entra");
        }

        var domain = string.IsNullOrWhiteSpace(loginHint) ? null : GetEmailDomain(loginHint);
        var ssoProviders = await _ssoAuthenticationService.GetEnabledProvidersAsync(Uuid7.From(tenantGuid), userType).ConfigureAwait(false);
        foreach (var provider in ssoProviders)
        {
            if (string.IsNullOrWhiteSpace(loginHint) || (domain is not null && EmailDomainMatches(domain, provider.AllowedDomains)))
            {
                Add(NormalizeProviderKey(provider.Provider), "sso");
            }
        }

        var entries = await _dbContext.CoreConfigurationEntries
            .AsNoTracking()
            .Where(e => e.ScopeType == TenantAuthProviderScopeType && e.TenantUid == tenantGuid)
            .OrderBy(e => e.Key)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var entry in entries)
        {
            var config = TryDeserializeTenantProviderConfig(entry);
            if (config is { Enabled: true }
                && !string.IsNullOrWhiteSpace(config.ChallengeUrl)
                && MatchesContext(config, appId?.Trim(), surface?.Trim(), principalCategory?.Trim()))
            {
                Add(entry.Key, "configured");
            }
        }

        return new AuthProviderDiscovery(tenantGuid, providers);

        void Add(string providerKey, string kind)
        {
            if (!providers.Any(p => string.Equals(p.ProviderKey, providerKey, StringComparison.OrdinalIgnoreCase)))
            {
                providers.Add(new AuthDiscoveredProvider { ProviderKey = providerKey, Kind = kind });
            }
        }
    }

    private static SsoProviderConfig? TryDeserializeSsoProviderConfig(string? valueJson)
        => SsoAuthenticationService.ParseProviderConfig(valueJson);

    private static bool IsSsoUserTypeAllowed(SsoProviderConfig config, string userType) => config.AllowsUserType(userType);

    /// <summary>
    /// Exact, case-insensitive. A provider listing no domains matches none: the domain is how an e-mail is routed to a
    /// tenant (ResolveTenantUidsBySsoDomainAsync), and a provider claiming every domain would claim every e-mail.
    /// </summary>
    private static bool EmailDomainMatches(string domain, IEnumerable<string>? allowedDomains)
        => allowedDomains?.Any(d => string.Equals(d?.Trim(), domain.Trim(), StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>The lower-case part after the last '@', or null when there is none.</summary>
    private static string? GetEmailDomain(string? email)
    {
        var trimmed = email?.Trim();
        var at = trimmed?.LastIndexOf('@') ?? -1;
        return at > 0 && at < trimmed!.Length - 1 ? trimmed[(at + 1)..].ToLowerInvariant() : null;
    }

    /// <summary>The distinct home tenants of the active users with that (lower-case) e-mail address.</summary>
    private async Task<IReadOnlyList<Guid>> ResolveTenantUidsForEmailAsync(string normalizedEmail, CancellationToken cancellationToken)
        => await _dbContext.IdentityUsers
            .AsNoTracking()
            .Where(u => u.IsActive && u.TenantUid != null && u.EmailAddress != null && u.EmailAddress.ToLower() == normalizedEmail)
            .Select(u => u.TenantUid!.Value)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
}
