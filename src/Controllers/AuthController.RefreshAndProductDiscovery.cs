/*
 * Exchanges a refresh token for a new token pair, and works out which tenant and products an email
 * address can see during login discovery. RefreshAsync finds an unexpired, unrevoked session by
 * the hash of the presented token and revokes it inside a read-committed transaction. It then
 * reissues tokens from the tenant, product, application and authentication details stored on that
 * session. ResolveDiscoveryTenantAsync picks a tenant slug and checks the email's staff role or
 * tenant membership against it. It then narrows product codes to those granted through
 * ResolveGrantedProductSetAsync.
 */
using System.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Core.Contracts;
using Core.Configuration.Settings;
using Core.Data.Access;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.Extensions.Http;
using Core.Primitives;

namespace Core.Api.Controllers;

public partial class AuthController : CoreApiController
{
    /// <summary>
    /// Rotates a refresh token. Its one session row is revoked before new tokens are issued, and
    /// both steps share one transaction, so a token can be redeemed at most once.
    /// </summary>
    public async Task<ActionResult<LoginResponse>> RefreshAsync(
        AuthRefreshTokenRequest request,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace token is rejected with 400 before any hashing or database work.
        if (string.IsNullOrWhiteSpace(request.RefreshToken))
        {
            return Problem("refreshToken is required.", statusCode: StatusCodes.Status400BadRequest);
        }

        var now = DateTime.UtcNow;
        // The lookup compares RefreshTokenHash against this hashed value, never against the raw
        // token.
        var refreshTokenHash = HashRefreshToken(request.RefreshToken);
        // The transaction is disposed without a commit on the early Unauthorized returns and if
        // anything throws. Any revocation written by the update below is then rolled back.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(
            IsolationLevel.ReadCommitted,
            cancellationToken).ConfigureAwait(false);
        // The expiry check is strict, so a token whose expiry equals now is rejected. The read is
        // untracked because the change below is a set-based update, not a save of this entity.
        var session = await _dbContext.CoreSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(
                candidate => candidate.RefreshTokenHash == refreshTokenHash &&
                    candidate.RefreshTokenExpiresAtUtc > now &&
                    candidate.RevokedAtUtc == null,
                cancellationToken)
            .ConfigureAwait(false);
        if (session is null)
        {
            return Unauthorized("The broker session is invalid or expired.");
        }

        // The update only touches rows that are still unrevoked. If another request has revoked
        // the session since the read above, it matches nothing and the count is zero.
        var rotationCount = await _dbContext.CoreSessions
            .Where(candidate => candidate.SessionUid == session.SessionUid && candidate.RevokedAtUtc == null)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(candidate => candidate.RevokedAtUtc, _ => now)
                    .SetProperty(candidate => candidate.LastRefreshedAtUtc, _ => now),
                cancellationToken)
            .ConfigureAwait(false);
        // Only exactly one revoked row proceeds. Zero means the session was already refreshed or
        // revoked. More than one means several unrevoked rows share the SessionUid, and returning
        // without a commit undoes those revocations.
        if (rotationCount != 1)
        {
            return Unauthorized("The broker session has already been refreshed or revoked.");
        }

        var identity = await _dbContext.IdentityUsers
            .FirstOrDefaultAsync(
                candidate => candidate.UserUid == session.UserUid && candidate.IsActive,
                cancellationToken)
            .ConfigureAwait(false);
        if (identity is null)
        {
            // The commit keeps the revocation even though no token is issued. The refresh token
            // therefore cannot be replayed for an inactive or deleted user.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unauthorized("The broker identity is inactive or missing.");
        }

        // Missing session details fall back to defaults. An empty or null method list becomes a
        // single entry: AuthenticationMethod, or "refresh_token" if that is null too. For example,
        // null methods with AuthenticationMethod "pwd" gives ["pwd"]. The authentication time uses
        // AuthenticatedAtUtc, else CreatedAtUtc. It is marked UTC without converting its value.
        var issued = await IssueBrokerTokenAsync(
                identity,
                session.TenantUid,
                session.ProductCode,
                session.ApplicationId,
                session.AuthenticationMethods is { Length: > 0 } ? session.AuthenticationMethods : [session.AuthenticationMethod ?? "refresh_token"],
                session.AuthenticationAssurance ?? "urn:core:aal1",
                new DateTimeOffset(DateTime.SpecifyKind(session.AuthenticatedAtUtc ?? session.CreatedAtUtc, DateTimeKind.Utc)),
                session.ExternalIdentityProvider,
                session.ExternalGroups ?? [],
                session.ExternalRoles ?? [],
                cancellationToken)
            .ConfigureAwait(false);
        // The commit happens only after issuance returns, so a failure while issuing leaves the
        // old session unrevoked.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Ok(new LoginResponse
        {
            Token = issued.AccessToken,
            RefreshToken = issued.RefreshToken,
            RefreshTokenExpiresAtUtc = issued.RefreshTokenExpiresAtUtc?.ToString("O"),
            User = ToAuthUser(identity, session.TenantUid)
        });
    }

    /// <summary>
    /// Every denial returns a resolution with a null tenant id and null tenant details, but still
    /// carries the requested product code. Callers therefore cannot tell a missing tenant from a
    /// missing permission.
    /// </summary>
    private async Task<AuthDiscoveryTenantResolution> ResolveDiscoveryTenantAsync(
        AuthDiscoveryRequest request,
        string normalizedEmail,
        CancellationToken cancellationToken)
    {
        var requestedProduct = CoreApplicationCatalog.ProductCode;
        // A blank request tenant falls back to the configured slug. Otherwise the slug is trimmed
        // and lower-cased, so " Acme " becomes "acme".
        var tenantSlug = string.IsNullOrWhiteSpace(request.Tenant)
            ? CoreApplicationCatalog.ConfiguredTenantSlug()
            : request.Tenant.Trim().ToLowerInvariant();

        Guid tenantUid;
        // The core slug resolves to the account tenant. It is only allowed for an active user
        // holding the active, application-wide staff role defined in that tenant.
        if (string.Equals(tenantSlug, PrimitiveDefaults.CoreTenantSlug, StringComparison.OrdinalIgnoreCase))
        {
            var staffRole = await _dbContext.SecurityRoles
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    candidate =>
                        candidate.TenantUid == TenantContext.AccountTenant &&
                        candidate.ProductCode == CoreApplicationCatalog.CoreProductCode &&
                        candidate.Code == CoreSecurityCatalog.StaffRoleCode &&
                        candidate.ApplicationId == null &&
                        candidate.IsActive,
                    cancellationToken)
                .ConfigureAwait(false);
            // This short-circuits: when the staff role does not exist, the user query is skipped.
            // The assignment must have a null tenant, and that null is what the membership
            // predicate receives.
            var hasStaffRole = staffRole is not null &&
                await _dbContext.IdentityUsers
                    .AsNoTracking()
                    .AnyAsync(
                        candidate =>
                            candidate.EmailAddress == normalizedEmail &&
                            candidate.IsActive &&
                            _dbContext.SecurityRoleAssignments.Any(
                                assignment =>
                                    assignment.UserUid == candidate.UserUid &&
                                    assignment.RoleUid == staffRole!.RoleUid &&
                                    assignment.TenantUid == null &&
                                    assignment.ApplicationId == null &&
                                    assignment.IsActive &&
                                    _dbContext.TenantMemberships.Any(
                                        TenantMembershipAccess.CanUseInitialTenantContext(
                                            assignment.TenantUid,
                                            candidate.UserUid))),
                        cancellationToken)
                    .ConfigureAwait(false);
            if (!hasStaffRole)
            {
                return new AuthDiscoveryTenantResolution(null, null, requestedProduct);
            }

            tenantUid = TenantContext.AccountTenant;
        }
        else
        {
            // Any other slug must name an active tenant registered under the current product code.
            var tenant = await _dbContext.MasterTenants
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    candidate => candidate.TenantSlug == tenantSlug &&
                        candidate.ProductCode == CoreApplicationCatalog.ProductCode &&
                        candidate.IsActive,
                    cancellationToken)
                .ConfigureAwait(false);
            if (tenant is null)
            {
                return new AuthDiscoveryTenantResolution(null, null, requestedProduct);
            }

            // The user needs an active membership in this tenant for the current product. They
            // also need a global, application-wide assignment of the account tenant's staff or
            // tenant-admin role.
            var hasMembership = await _dbContext.IdentityUsers
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.EmailAddress == normalizedEmail &&
                        candidate.IsActive &&
                        _dbContext.TenantMemberships.Any(
                            membership => TenantMembershipAccess.CanUseInitialTenantContext(
                                membership.TenantUid,
                                candidate.UserUid) &&
                                membership.TenantUid == tenant.TenantUid &&
                                membership.ProductCode == CoreApplicationCatalog.ProductCode &&
                                membership.IsActive &&
                                _dbContext.SecurityRoleAssignments.Any(
                                    assignment =>
                                        assignment.UserUid == candidate.UserUid &&
                                        assignment.TenantUid == null &&
                                        assignment.ApplicationId == null &&
                                        assignment.IsActive &&
                                        _dbContext.SecurityRoles.Any(
                                            role =>
                                                role.RoleUid == assignment.RoleUid &&
                                                role.TenantUid == TenantContext.AccountTenant &&
                                                role.IsActive &&
                                                (role.Code == CoreSecurityCatalog.StaffRoleCode ||
                                                    role.Code == CoreSecurityCatalog.TenantAdminRoleCode)))),
                    cancellationToken)
                .ConfigureAwait(false);
            // The assignment comes before the check, but a failed membership check returns null
            // rather than this id.
            tenantUid = tenant.TenantUid;
            if (!hasMembership)
            {
                return new AuthDiscoveryTenantResolution(null, null, requestedProduct);
            }
        }

        // This is every active product definition. Each branch below narrows or replaces it.
        var activeProducts = await _dbContext.ProductDefinitions
            .AsNoTracking()
            .Where(product => product.IsActive)
            .Select(product => product.ProductCode)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<Guid> grantedProductApplicationUids;
        // For the core product, the candidates are the catalog's non-core products, plus every
        // active product, plus the requested code. Duplicates are removed case-insensitively. With
        // catalog {core, a, b} and active {b, c}, the candidates are {a, b, c, core}.
        if (string.Equals(requestedProduct, CoreApplicationCatalog.CoreProductCode, StringComparison.OrdinalIgnoreCase))
        {
            var catalogProductCodes = CoreApplicationCatalog.Products
                .Select(product => product.ProductCode)
                .Where(
                    productCode => !string.Equals(
                        productCode,
                        CoreApplicationCatalog.CoreProductCode,
                        StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var grantedProductSet = await ResolveGrantedProductSetAsync(
                    tenantUid,
                    normalizedEmail,
                    catalogProductCodes
                        .Concat(activeProducts)
                        .Concat(new[] { CoreApplicationCatalog.ProductCode })
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);
            grantedProductApplicationUids = grantedProductSet.ProductApplicationUids;
            // Core requests return only granted application ids, with an empty list of available
            // product codes.
            activeProducts = [];
        }
        else
        {
            // For other products, only active products are checked. The available codes become
            // exactly the granted ones.
            var grantedProductSet = await ResolveGrantedProductSetAsync(
                    tenantUid,
                    normalizedEmail,
                    activeProducts,
                    cancellationToken)
                .ConfigureAwait(false);
            grantedProductApplicationUids = grantedProductSet.ProductApplicationUids;
            activeProducts = grantedProductSet.ProductCodes;
        }

        return new AuthDiscoveryTenantResolution(
            tenantUid,
            new AuthDiscoveredTenant
            {
                TenantSlug = tenantSlug,
                TenantName = string.Equals(tenantSlug, PrimitiveDefaults.CoreTenantSlug, StringComparison.OrdinalIgnoreCase)
                    ? "Core Platform"
                    : tenantSlug,
                RequestedProductCode = requestedProduct,
                AvailableProductCodes = activeProducts
            },
            requestedProduct);
    }
}
