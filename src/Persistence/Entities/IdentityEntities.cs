/*
 * Plain entity classes for users, sessions, cross-tenant grants, roles, role assignments, tenant
 * memberships, master tenants and products. Rows point at each other through Guid columns such as
 * UserUid, TenantUid and RoleUid rather than navigation properties, so any joining happens in
 * queries. Keys and indexes for these types are set in CoreDbContext, and several rows carry an
 * IsActive flag.
 */
namespace Core.Persistence.Entities;

public class IdentityUserEntity
{
    public Guid UserUid { get; set; }
    /// <summary>
    /// Null when the user belongs to no home tenant.
    /// </summary>
    public Guid? TenantUid { get; set; }
    public string? EmailAddress { get; set; }
    public string? DisplayName { get; set; }
    public string? UserType { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// One row per signed-in session, covering how the user authenticated, for which tenant and
/// product, and the refresh-token and revocation state.
/// </summary>
public class CoreSessionEntity
{
    public Guid SessionUid { get; set; }
    public Guid UserUid { get; set; }
    public Guid? TenantUid { get; set; }
    public string? ProductCode { get; set; }
    public string? ApplicationId { get; set; }
    /// <summary>
    /// With the Npgsql provider, string arrays map to PostgreSQL array columns.
    /// </summary>
    public string[]? AuthenticationMethods { get; set; }
    public string? AuthenticationMethod { get; set; }
    public string? AuthenticationAssurance { get; set; }
    public DateTime? AuthenticatedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// Indexed in CoreDbContext so that a session can be looked up by this hash.
    /// </summary>
    public string? RefreshTokenHash { get; set; }
    public DateTime? RefreshTokenExpiresAtUtc { get; set; }
    public DateTime? LastRefreshedAtUtc { get; set; }
    /// <summary>
    /// Null while the session has not been revoked.
    /// </summary>
    public DateTime? RevokedAtUtc { get; set; }
    public DateTime? AuthorizationUpdatedAtUtc { get; set; }
    public string? ExternalIdentityProvider { get; set; }
    public string[]? ExternalGroups { get; set; }
    public string[]? ExternalRoles { get; set; }
    public string? DeviceInfo { get; set; }
}

/// <summary>A grant of access to a tenant other than the user's home tenant.</summary>
public class GrantEntity
{
    public Guid GrantUid { get; set; }
    public Guid UserUid { get; set; }
    public Guid TenantUid { get; set; }
}

public class SecurityRoleEntity
{
    public Guid RoleUid { get; set; }
    /// <summary>
    /// The scope columns TenantUid, ProductCode and ApplicationId are nullable, so a role can be
    /// left unscoped on any of them.
    /// </summary>
    public Guid? TenantUid { get; set; }
    public string? ProductCode { get; set; }
    public string? ApplicationId { get; set; }
    /// <summary>
    /// Non-nullable; it defaults to empty rather than null.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; }

    /// <summary>The role's permissions, as read by CoreRolePermissionClaims.ParsePermissionsJson.</summary>
    public string? PermissionsJson { get; set; }
}

/// <summary>
/// Links a user to a role by RoleUid, with an optional tenant and application scope of its own.
/// </summary>
public class SecurityRoleAssignmentEntity
{
    public Guid AssignmentUid { get; set; }
    public Guid UserUid { get; set; }
    public Guid RoleUid { get; set; }
    public Guid? TenantUid { get; set; }
    public string? ApplicationId { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Ties a user to a tenant, optionally for one product.
/// </summary>
public class TenantMembershipEntity
{
    public Guid MembershipUid { get; set; }
    public Guid TenantUid { get; set; }
    public Guid UserUid { get; set; }
    public string? ProductCode { get; set; }
    public bool IsActive { get; set; }
}

public class MasterTenantEntity
{
    public Guid TenantUid { get; set; }
    public string TenantSlug { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Keyed by ProductCode, a string.
/// </summary>
public class ProductDefinitionEntity
{
    public string ProductCode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class LegacyUserLinkEntity
{
    public Guid LegacyUserLinkUid { get; set; }
    public Guid TenantUid { get; set; }
    public int? LegacyTenantId { get; set; }
    public string? SourceProductArea { get; set; }
    public string? LegacyUserKind { get; set; }
    public string? LegacyUserId { get; set; }
    public Guid PrincipalUid { get; set; }
    public string? LegacyUsername { get; set; }
    public string? LegacyEmailAddress { get; set; }
    public string? PrimaryProvider { get; set; }
    public string? MigrationState { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
