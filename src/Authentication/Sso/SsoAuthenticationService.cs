/*
 * Runs OIDC authorization-code sign-in for a tenant. GetAuthorizationUrlAsync resolves the
 * provider, seals the tenant, redirect URI, product and app into the state through
 * SsoAuthFlowStateService, and builds the provider's authorization URL. AuthenticateAsync checks
 * that state against the tenant and redirect URI, posts the code to the token endpoint, reads the
 * ID token's e-mail and maps it to an active user of the tenant. Tenant providers come from
 * CoreConfigurationEntries rows of the tenant.sso scope, while the AzureAD name may instead
 * resolve to the host's Entra settings.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Core.Api.Controllers.Authorization;
using Core.Configuration.Settings;
using Core.Persistence;
using Core.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;

namespace Core.Authentication.Sso;

/// <summary>A tenant SSO provider's settings (CoreConfigurationEntries of the tenant SSO scope, as JSON).</summary>
public sealed class SsoProviderConfig
{
    /// <summary>
    /// When this is blank in the stored JSON, LoadEnabledProvidersAsync uses the entry's key as the
    /// provider name.
    /// </summary>
    public string Provider { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }

    /// <summary>The user types (principal categories) it serves; empty serves every type.</summary>
    public List<string> AllowedUserTypes { get; set; } = [];

    /// <summary>The e-mail domains it serves; a login hint's domain must be listed (empty matches none).</summary>
    public List<string> AllowedDomains { get; set; } = [];

    /// <summary>
    /// ResolveProviderAsync drops a provider that lacks ClientId, AuthorizationEndpoint or
    /// TokenEndpoint; ClientSecret is optional and is posted only when set.
    /// </summary>
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? AuthorizationEndpoint { get; set; }
    public string? TokenEndpoint { get; set; }

    /// <summary>Space-separated scopes; "openid profile email" when unset.</summary>
    public string? Scopes { get; set; }

    /// <summary>
    /// An empty list allows every type; otherwise the trimmed type is compared ignoring case, so "
    /// Staff " matches "staff".
    /// </summary>
    public bool AllowsUserType(string userType)
        => AllowedUserTypes.Count == 0 || AllowedUserTypes.Contains(userType.Trim(), StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Email is the trimmed, lower-cased address claim; the groups and roles lists take the values of
/// every groups and roles claim in the ID token.
/// </summary>
public sealed class SsoUserInfo
{
    public string? Email { get; set; }
    public List<string> ExternalGroups { get; set; } = [];
    public List<string> ExternalRoles { get; set; } = [];
}

/// <summary>
/// On success UserUid is the user's Guid in D format; on failure only ErrorMessage is set.
/// </summary>
public sealed class SsoAuthenticationResult
{
    public bool Success { get; init; }
    public string? UserUid { get; init; }
    public string? ErrorMessage { get; init; }
    public SsoUserInfo? UserInfo { get; init; }
}

/// <summary>
/// OIDC authorization-code sign-in against the host's Microsoft Entra client ("AzureAD") or a tenant's own SSO
/// providers: the authorization URL, and the code exchange that names the tenant's user.
/// </summary>
public sealed class SsoAuthenticationService
{
    /// <summary>
    /// Configuration entries with this scope type, filtered by tenant, each hold one provider's
    /// JSON.
    /// </summary>
    public const string TenantSsoConfigurationScopeType = "tenant.sso";
    public const string EntraProvider = "AzureAD";

    /// <summary>
    /// Web defaults read property names without regard to case, so "clientId" fills ClientId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CoreDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly SsoAuthFlowStateService _flowStateService;

    public SsoAuthenticationService(
        CoreDbContext dbContext,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        SsoAuthFlowStateService flowStateService)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _flowStateService = flowStateService;
    }

    /// <summary>A tenant SSO entry's JSON payload, or null when it is missing or malformed.</summary>
    public static SsoProviderConfig? ParseProviderConfig(string? valueJson)
    {
        // Blank text, malformed JSON and the JSON literal null all give null, so
        // LoadEnabledProvidersAsync skips that entry.
        if (string.IsNullOrWhiteSpace(valueJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SsoProviderConfig>(valueJson, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<SsoProviderConfig>> GetEnabledProvidersAsync(Uuid7 tenantUid, string userType)
    {
        // The user-type filter runs in memory, after all enabled providers are loaded.
        var providers = await LoadEnabledProvidersAsync(tenantUid).ConfigureAwait(false);
        return providers.Where(p => p.AllowsUserType(userType)).ToList();
    }

    public async Task<string> GetAuthorizationUrlAsync(
        Uuid7 tenantUid,
        string provider,
        string userType,
        string returnUrl,
        string? loginHint = null,
        string? codeChallenge = null,
        string? codeChallengeMethod = null,
        string? productCode = null,
        string? applicationId = null)
    {
        // An unresolvable provider throws here, whereas AuthenticateAsync reports the same case as
        // a failure result.
        var config = await ResolveProviderAsync(tenantUid, provider, userType).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"SSO provider '{provider}' is not enabled for this tenant.");

        // The redirect URI sealed here is the one AuthenticateAsync compares with the URI given
        // when the sign-in completes.
        var state = _flowStateService.CreateState(new SsoAuthFlowState
        {
            TenantUid = tenantUid.Value,
            RedirectUri = returnUrl,
            ProductCode = productCode,
            AppId = applicationId
        });

        var query = new Dictionary<string, string?>
        {
            ["client_id"] = config.ClientId,
            ["redirect_uri"] = returnUrl,
            ["response_type"] = "code",
            ["scope"] = string.IsNullOrWhiteSpace(config.Scopes) ? "openid profile email" : config.Scopes,
            ["state"] = state
        };
        // login_hint and code_challenge are added only when non-blank; code_challenge_method is
        // sent only along with a challenge and defaults to S256.
        AddWhenPresent("login_hint", loginHint);
        AddWhenPresent("code_challenge", codeChallenge);
        if (!string.IsNullOrWhiteSpace(codeChallenge))
        {
            query["code_challenge_method"] = string.IsNullOrWhiteSpace(codeChallengeMethod) ? "S256" : codeChallengeMethod;
        }

        // AuthorizationEndpoint is non-blank here, because ResolveProviderAsync returns no config
        // without one.
        return QueryHelpers.AddQueryString(config.AuthorizationEndpoint!, query);

        void AddWhenPresent(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                query[name] = value;
            }
        }
    }

    public async Task<SsoAuthenticationResult> AuthenticateAsync(
        Uuid7 tenantUid,
        string provider,
        string code,
        string? redirectUri,
        string state,
        string? codeVerifier)
    {
        // A state that fails decryption, its signature or its lifetime, names another tenant, or
        // recorded a different redirect URI fails before the provider is called; a state without a
        // redirect URI skips that comparison.
        if (!_flowStateService.TryValidateState(state, out var flowState)
            || flowState.TenantUid != tenantUid.Value
            || (flowState.RedirectUri is not null && !string.Equals(flowState.RedirectUri, redirectUri, StringComparison.Ordinal)))
        {
            return Failure("Invalid auth state.");
        }

        // No user type is passed, so the user-type filter applied when the sign-in started is not
        // applied again here.
        var config = await ResolveProviderAsync(tenantUid, provider, userType: null).ConfigureAwait(false);
        if (config is null)
        {
            return Failure($"SSO provider '{provider}' is not enabled for this tenant.");
        }

        // ClientId is non-null because ResolveProviderAsync requires it.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["client_id"] = config.ClientId!
        };
        if (!string.IsNullOrWhiteSpace(config.ClientSecret))
        {
            form["client_secret"] = config.ClientSecret;
        }

        if (!string.IsNullOrWhiteSpace(redirectUri))
        {
            form["redirect_uri"] = redirectUri;
        }

        if (!string.IsNullOrWhiteSpace(codeVerifier))
        {
            form["code_verifier"] = codeVerifier;
        }

        string? idToken;
        try
        {
            using var response = await _httpClientFactory.CreateClient()
                .PostAsync(config.TokenEndpoint, new FormUrlEncodedContent(form))
                .ConfigureAwait(false);
            // A non-success answer puts its numeric status in the message, such as 400.
            if (!response.IsSuccessStatusCode)
            {
                return Failure($"The identity provider refused the authorization code ({(int)response.StatusCode}).");
            }

            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A missing or non-string id_token leaves idToken null, which the readability check
            // below turns into a failure.
            idToken = body.RootElement.TryGetProperty("id_token", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Failure("The identity provider's token endpoint could not be reached or answered malformed JSON.");
        }

        // The ID token comes straight from the token endpoint over the back channel: its claims are read, with the
        // audience and expiry checked (OIDC Core 3.1.3.7 allows TLS server validation in place of the signature).
        var handler = new JwtSecurityTokenHandler();
        if (string.IsNullOrWhiteSpace(idToken) || !handler.CanReadToken(idToken))
        {
            return Failure("The identity provider returned no readable ID token.");
        }

        var token = handler.ReadJwtToken(idToken);
        // The audience must contain the client id exactly (ordinal), and ValidTo, a UTC time, must
        // lie after now, with no allowance for clock skew.
        if (!token.Audiences.Contains(config.ClientId, StringComparer.Ordinal) || token.ValidTo <= DateTime.UtcNow)
        {
            return Failure("The ID token is not for this client or has expired.");
        }

        // The email claim is preferred over preferred_username, and the value is trimmed and
        // lower-cased before it is compared with stored addresses.
        var email = (token.Claims.FirstOrDefault(c => c.Type == "email")?.Value
            ?? token.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value)?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email))
        {
            return Failure("The ID token carries no e-mail address.");
        }

        var tenant = tenantUid.Value;
        // Candidates are active users with that e-mail, compared lower-cased in the query, who
        // belong to the tenant or hold a grant in it. Users whose home tenant matches sort first,
        // then the earliest created, so a home user wins over one known only through a grant.
        var userUid = await _dbContext.IdentityUsers
            .AsNoTracking()
            .Where(u => u.IsActive && u.EmailAddress != null && u.EmailAddress.ToLower() == email)
            .Where(u => u.TenantUid == tenant || _dbContext.Grants.Any(g => g.UserUid == u.UserUid && g.TenantUid == tenant))
            .OrderByDescending(u => u.TenantUid == tenant)
            .ThenBy(u => u.CreatedAtUtc)
            .Select(u => (Guid?)u.UserUid)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        if (userUid is null)
        {
            return Failure("No active user with this e-mail address belongs to the tenant.");
        }

        return new SsoAuthenticationResult
        {
            Success = true,
            UserUid = userUid.Value.ToString("D"),
            UserInfo = new SsoUserInfo
            {
                Email = email,
                ExternalGroups = token.Claims.Where(c => c.Type == "groups").Select(c => c.Value).ToList(),
                ExternalRoles = token.Claims.Where(c => c.Type == "roles").Select(c => c.Value).ToList()
            }
        };
    }

    /// <summary>
    /// "AzureAD" is the host's Entra client when the host has one; otherwise the tenant's enabled SSO provider of
    /// that name (compared as CoreExternalIdentityPermissionResolver normalizes provider names), allowed for the user
    /// type when one is given. Null when there is none or it lacks a client id or an endpoint.
    /// </summary>
    private async Task<SsoProviderConfig?> ResolveProviderAsync(Uuid7 tenantUid, string provider, string? userType)
    {
        // Both sides are normalized the same way, so names the resolver treats as equal select the
        // same provider.
        var key = CoreExternalIdentityPermissionResolver.NormalizeProvider(provider);
        // For AzureAD the host's Entra settings are tried first; a null result falls through to
        // the tenant's own providers of that name.
        var config = key == CoreExternalIdentityPermissionResolver.NormalizeProvider(EntraProvider)
            ? MicrosoftEntraOidcSettingsResolver.Resolve(_configuration)
            : null;
        if (config is null)
        {
            // When a user type is given, providers that don't serve it are removed before the name
            // match.
            var providers = userType is null
                ? await LoadEnabledProvidersAsync(tenantUid).ConfigureAwait(false)
                : await GetEnabledProvidersAsync(tenantUid, userType).ConfigureAwait(false);
            // If several providers share a normalized name, the first in key order wins.
            config = providers.FirstOrDefault(p => CoreExternalIdentityPermissionResolver.NormalizeProvider(p.Provider) == key);
        }

        return config is null
            || string.IsNullOrWhiteSpace(config.ClientId)
            || string.IsNullOrWhiteSpace(config.AuthorizationEndpoint)
            || string.IsNullOrWhiteSpace(config.TokenEndpoint)
            ? null
            : config;
    }

    private async Task<IReadOnlyList<SsoProviderConfig>> LoadEnabledProvidersAsync(Uuid7 tenantUid)
    {
        // Ordering by key keeps the list, and so the first-match choice in ResolveProviderAsync,
        // the same from call to call.
        var entries = await _dbContext.CoreConfigurationEntries
            .AsNoTracking()
            .Where(e => e.ScopeType == TenantSsoConfigurationScopeType && e.TenantUid == tenantUid.Value)
            .OrderBy(e => e.Key)
            .ToListAsync()
            .ConfigureAwait(false);

        var providers = new List<SsoProviderConfig>();
        foreach (var entry in entries)
        {
            // Malformed and disabled entries are skipped without error.
            var config = ParseProviderConfig(entry.ValueJson);
            if (config is null || !config.IsEnabled)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(config.Provider))
            {
                config.Provider = entry.Key;
            }

            providers.Add(config);
        }

        return providers;
    }

    private static SsoAuthenticationResult Failure(string message) => new() { Success = false, ErrorMessage = message };
}
