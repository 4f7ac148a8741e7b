/*
 * Maps a stored legacy user link entity onto its API contract. Legacy identifiers and migration
 * state are copied unchanged, and Guid keys and the timestamp become strings.
 */
using Core.Contracts;
using Core.Persistence.Entities;

namespace Core.Api.Controllers;

internal static class IdentityLinkContractMapper
{
    /// <summary>
    /// The "O" round-trip format keeps full precision and the DateTime kind or offset, so the
    /// string can be parsed back to the same value.
    /// </summary>
    public static LegacyUserLink ToLegacyUserLink(LegacyUserLinkEntity entity)
        => new()
        {
            Uid = entity.LegacyUserLinkUid.ToString(),
            TenantUid = entity.TenantUid.ToString(),
            LegacyTenantId = entity.LegacyTenantId,
            SourceProductArea = entity.SourceProductArea,
            LegacyUserKind = entity.LegacyUserKind,
            LegacyUserId = entity.LegacyUserId,
            PrincipalUid = entity.PrincipalUid.ToString(),
            LegacyUsername = entity.LegacyUsername,
            LegacyEmailAddress = entity.LegacyEmailAddress,
            PrimaryProvider = entity.PrimaryProvider,
            MigrationState = entity.MigrationState,
            UpdatedAtUtc = entity.UpdatedAtUtc.ToString("O")
        };
}
