/*
 * Tenant records as the API sees them. A tenant is reduced to its UID string, which the tenant
 * resolver hands to API-key callers, and LegacyUserLink ties a legacy product's user account to a
 * principal in a tenant.
 */
namespace Core.Contracts;

public sealed class Tenant
{
    public string Uid { get; set; } = string.Empty;
}

public sealed class LegacyUserLink
{
    public string Uid { get; set; } = string.Empty;
    public string TenantUid { get; set; } = string.Empty;
    public int? LegacyTenantId { get; set; }
    public string? SourceProductArea { get; set; }
    public string? LegacyUserKind { get; set; }
    public string? LegacyUserId { get; set; }
    public string PrincipalUid { get; set; } = string.Empty;
    public string? LegacyUsername { get; set; }
    public string? LegacyEmailAddress { get; set; }
    public string? PrimaryProvider { get; set; }
    public string? MigrationState { get; set; }
    public string UpdatedAtUtc { get; set; } = string.Empty;
}
