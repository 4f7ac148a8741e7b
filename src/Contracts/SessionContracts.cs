/*
 * Data shapes for the session endpoints: login results with access and refresh tokens, the
 * current-principal view, session listings and revocation, and tenant discovery before sign-in.
 * Every timestamp here is a string, and every list property starts empty rather than null.
 * AuthDiscoveryTenantResolution is immutable: it is built either from a found tenant or through
 * its three factories for an invalid, ambiguous or empty outcome.
 */
namespace Core.Contracts;

public sealed class AuthUser
{
    public string Uid { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? UserType { get; set; }
    /// <summary>
    /// ToAuthUser fills this with the active tenant when one is given, else the user's home tenant,
    /// as a "D"-formatted GUID.
    /// </summary>
    public string? TenantUid { get; set; }
}

public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? RefreshTokenExpiresAtUtc { get; set; }
    public AuthUser? User { get; set; }
}

public sealed class AuthRefreshTokenRequest
{
    public string? RefreshToken { get; set; }
}

public sealed class AuthMeResponse
{
    public bool Authenticated { get; set; }
    public AuthUser? User { get; set; }
    /// <summary>
    /// Tokens from IssueBrokerTokenAsync set both principal_category and person_type from the
    /// user's UserType.
    /// </summary>
    public string? PrincipalCategory { get; set; }
    public string? PersonType { get; set; }
    public string? HomeTenantUid { get; set; }
    public string? ActiveTenantUid { get; set; }
    public string? ProductCode { get; set; }
    public string? AppId { get; set; }
    public string? SessionUid { get; set; }
    public string? AuthorizationRefreshedAtUtc { get; set; }
    public string? AuthenticatedAtUtc { get; set; }
    /// <summary>
    /// The session's acr value; "urn:core:aal2" is the value HasRecentStrongAuthentication
    /// requires.
    /// </summary>
    public string? AuthenticationAssurance { get; set; }
    /// <summary>
    /// For issued sessions these are the non-blank, distinct method names in first-seen order.
    /// </summary>
    public List<string> AuthenticationMethods { get; set; } = [];
    public List<string> Roles { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
}

public sealed class AuthLogoutResponse
{
    public bool LoggedOut { get; set; }
}

public sealed class AuthSessionSummary
{
    public string SessionUid { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public string? AppId { get; set; }
    public string CreatedAtUtc { get; set; } = string.Empty;
    public string ExpiresAtUtc { get; set; } = string.Empty;
    public string? AuthenticatedAtUtc { get; set; }
    public string? AuthenticationAssurance { get; set; }
    public List<string> AuthenticationMethods { get; set; } = [];
    public string? DeviceInfo { get; set; }
    public bool IsCurrent { get; set; }
}

public sealed class AuthSessionRevokeRequest
{
    public string? SessionUid { get; set; }
}

public sealed class AuthSessionRevokeResponse
{
    public int RevokedCount { get; set; }
}

public sealed class AuthDiscoveryRequest
{
    public string? Tenant { get; set; }
    public string? TenantUid { get; set; }
    public string? TenantCode { get; set; }
    public string? AppId { get; set; }
    public string? PrincipalCategory { get; set; }
}

public sealed class AuthDiscoveredTenant
{
    public string TenantSlug { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public string? RequestedProductCode { get; set; }
    public List<string> AvailableProductCodes { get; set; } = [];
}

/// <summary>The tenant a sign-in discovery resolved to, or why none was.</summary>
public sealed class AuthDiscoveryTenantResolution
{
    /// <summary>
    /// The found-tenant case: TenantCode and TenantName are copied from the tenant's slug and name,
    /// and both flags stay false.
    /// </summary>
    public AuthDiscoveryTenantResolution(Guid? tenantUid, AuthDiscoveredTenant? tenant, string? requestedProductCode)
    {
        TenantUid = tenantUid;
        Tenant = tenant;
        RequestedProductCode = requestedProductCode;
        TenantCode = tenant?.TenantSlug;
        TenantName = tenant?.TenantName;
    }

    /// <summary>
    /// Used by the factories; this constructor never sets Tenant or RequestedProductCode, so they
    /// stay null.
    /// </summary>
    public AuthDiscoveryTenantResolution(Guid? tenantUid, string? tenantCode, string? tenantName, bool isInvalid, bool isAmbiguous)
    {
        TenantUid = tenantUid;
        TenantCode = tenantCode;
        TenantName = tenantName;
        IsInvalid = isInvalid;
        IsAmbiguous = isAmbiguous;
    }

    public Guid? TenantUid { get; }
    public string? TenantCode { get; }
    public string? TenantName { get; }
    public AuthDiscoveredTenant? Tenant { get; }
    public string? RequestedProductCode { get; }
    public bool IsInvalid { get; }
    public bool IsAmbiguous { get; }

    /// <summary>
    /// All three factories leave TenantUid and Tenant null and differ only in the flags.
    /// </summary>
    public static AuthDiscoveryTenantResolution Invalid() => new(null, null, null, true, false);

    public static AuthDiscoveryTenantResolution Ambiguous() => new(null, null, null, false, true);

    /// <summary>
    /// Both flags false with a null TenantUid means no tenant was found, as opposed to the
    /// found-tenant case.
    /// </summary>
    public static AuthDiscoveryTenantResolution None() => new(null, null, null, false, false);
}
