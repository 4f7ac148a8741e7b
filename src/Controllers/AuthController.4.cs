using System.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Core.Api.Http;
using Core.Api.Gateway;
using Core.Api.Settings;
using Core.Api.Operations;
using Core.Api.Primitives.Extensions;
using Core.Contracts;
using Core.Configuration.Settings;
using Core.Data.Access;
using Core.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.Extensions.Http;
using Core.Primitives;
using Core.Persistence.Extensions;
using Core.Application.Extensions;
using Core.Api.Security.Extensions;

namespace Core.Api.Controllers;

[ApiController]
[Route("/api/core/auth")]
[Microsoft.AspNetCore.Http.Tags("Catalog")]
public partial class AuthController : CoreApiController
{
    public async Task<ActionResult<LoginResponse>> RefreshAsync(
        AuthRefreshTokenRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.RefreshToken))
        {
            return Problem("refreshToken is required.", statusCode: StatusCodes.Status400BadRequest);
        }

        var now = DateTime.UtcNow;
        var refreshTokenHash = HashRefreshToken(request.RefreshToken);
        await using var transaction = await DbContext.Database.BeginTransactionAsync(
            IsolationLevel.ReadCommitted,
            cancellationToken).ConfigureAwait(false);
        var session = await DbContext.CoreSessions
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

        var rotationCount = await DbContext.CoreSessions
            .Where(candidate => candidate.SessionUid == session.SessionUid && candidate.RevokedAtUtc == null)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(candidate => candidate.RevokedAtUtc, _ => now)
                    .SetProperty(candidate => candidate.LastRefreshedAtUtc, _ => now),
                cancellationToken)
            .ConfigureAwait(false);
        if (rotationCount != 1)
        {
            return Unauthorized("The broker session has already been refreshed or revoked.");
        }

        var identity = await DbContext.IdentityUsers
            .FirstOrDefaultAsync(
                candidate => candidate.UserUid == session.UserUid && candidate.IsActive,
                cancellationToken)
            .ConfigureAwait(false);
        if (identity is null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unauthorized("The broker identity is inactive or missing.");
        }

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
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Ok(new LoginResponse
        {
            Token = issued.AccessToken,
            RefreshToken = issued.RefreshToken,
            RefreshTokenExpiresAtUtc = issued.RefreshTokenExpiresAtUtc?.ToString("O"),
            User = ToAuthUser(identity, session.TenantUid)
        });
    }

    private async Task<AuthDiscoveryTenantResolution> ResolveDiscoveryTenantAsync(
        AuthDiscoveryRequest request,
        string normalizedEmail,
        CancellationToken cancellationToken)
    {
        var requestedProduct = CoreApplicationCatalog.ProductCode;
        var tenantSlug = string.IsNullOrWhiteSpace(request.Tenant)
            ? CoreApplicationCatalog.ConfiguredTenantSlug()
            : request.Tenant.Trim().ToLowerInvariant();

        Guid tenantUid;
        if (string.Equals(tenantSlug, PrimitiveDefaults.CoreTenantSlug, StringComparison.OrdinalIgnoreCase))
        {
            var staffRole = await DbContext.SecurityRoles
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
            var hasStaffRole = staffRole is not null &&
                await DbContext.IdentityUsers
                    .AsNoTracking()
                    .AnyAsync(
                        candidate =>
                            candidate.Email == normalizedEmail &&
                            candidate.IsActive &&
                            DbContext.SecurityRoleAssignments.Any(
                                assignment =>
                                    assignment.UserUid == candidate.UserUid &&
                                    assignment.RoleUid == staffRole!.RoleUid &&
                                    assignment.TenantUid == null &&
                                    assignment.ApplicationId == null &&
                                    assignment.IsActive &&
                                    DbContext.TenantMemberships.Any(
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
            var tenant = await DbContext.MasterTenants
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

            var hasMembership = await DbContext.IdentityUsers
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.Email == normalizedEmail &&
                        candidate.IsActive &&
                        DbContext.TenantMemberships.Any(
                            membership => TenantMembershipAccess.CanUseInitialTenantContext(
                                membership.TenantUid,
                                candidate.UserUid) &&
                                membership.TenantUid == tenant.TenantUid &&
                                membership.ProductCode == CoreApplicationCatalog.ProductCode &&
                                membership.IsActive &&
                                DbContext.SecurityRoleAssignments.Any(
                                    assignment =>
                                        assignment.UserUid == candidate.UserUid &&
                                        assignment.TenantUid == null &&
                                        assignment.ApplicationId == null &&
                                        assignment.IsActive &&
                                        DbContext.SecurityRoles.Any(
                                            role =>
                                                role.RoleUid == assignment.RoleUid &&
                                                role.TenantUid == TenantContext.AccountTenant &&
                                                role.IsActive &&
                                                (role.Code == CoreSecurityCatalog.StaffRoleCode ||
                                                    role.Code == CoreSecurityCatalog.TenantAdminRoleCode)))),
                    cancellationToken)
                .ConfigureAwait(false);
            tenantUid = tenant.TenantUid;
            if (!hasMembership)
            {
                return new AuthDiscoveryTenantResolution(null, null, requestedProduct);
            }
        }

        var activeProducts = await DbContext.ProductDefinitions
            .AsNoTracking()
            .Where(product => product.IsActive)
            .Select(product => product.ProductCode)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<Guid> grantedProductApplicationUids;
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
            activeProducts = [];
        }
        else
        {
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
