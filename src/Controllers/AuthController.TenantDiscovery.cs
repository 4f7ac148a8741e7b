/*
 * Works out which active tenant an auth discovery request belongs to by trying, in order, an
 * explicit tenant UID, a tenant code, the result of ResolveTenantUidAsync with no argument,
 * tenants matched to the email address, and tenants whose SSO configuration accepts the email's
 * domain and user type. Each step stops the search once it reaches a decision. A single match
 * yields tenant details, several matches yield Ambiguous, and a malformed or unknown explicit
 * identifier yields Invalid. Tenant details are read through ResolveTenantInfoAsync, which sees
 * only active tenants.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Contracts;
using Core.Identity;
using Core.Persistence;
using Core.Persistence.Entities;
using Core.Persistence.Entities.Config;
using Core.Persistence.Entities.Iam;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;

namespace Core.Api.Controllers;

public partial class AuthController : CoreApiController
{
    private async Task<AuthDiscoveryTenantResolution> ResolveAuthDiscoveryTenantAsync(
        AuthDiscoveryRequest request,
        string normalizedEmail,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(request.TenantUid))
        {
            // A TenantUid that fails to parse or is the empty GUID returns Invalid at once; it
            // never falls through to the later steps.
            if (!Guid.TryParse(request.TenantUid.Trim(), out var requestTenantUid) || requestTenantUid == Guid.Empty)
            {
                return AuthDiscoveryTenantResolution.Invalid();
            }

            return await ResolveTenantInfoAsync(requestTenantUid, cancellationToken).ConfigureAwait(false)
                ?? AuthDiscoveryTenantResolution.Invalid();
        }

        if (!string.IsNullOrWhiteSpace(request.TenantCode))
        {
            // Both sides are lowercased, so a request code of " ACME " matches a stored "acme"; an
            // inactive tenant's code gives Invalid.
            var normalizedCode = request.TenantCode.Trim().ToLowerInvariant();
            var exact = await _dbContext.Tenants
                .AsNoTracking()
                .Where(t => t.TenantCode != null
                            && t.TenantCode.ToLower() == normalizedCode
                            && t.IsActive)
                .Select(t => new AuthDiscoveryTenantResolution(
                    t.TenantId,
                    t.TenantCode,
                    t.DisplayName,
                    false,
                    false))
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            return exact ?? AuthDiscoveryTenantResolution.Invalid();
        }

        var resolvedTenantUid = await ResolveTenantUidAsync(null, cancellationToken).ConfigureAwait(false);
        if (resolvedTenantUid.HasValue)
        {
            // When the UID has no active tenant row, a resolution is still returned with just the
            // UID and null code and name; the email and SSO branches below do the same.
            return await ResolveTenantInfoAsync(resolvedTenantUid.Value, cancellationToken).ConfigureAwait(false)
                ?? new AuthDiscoveryTenantResolution(resolvedTenantUid.Value, null, null, false, false);
        }

        var emailMatches = await ResolveTenantUidsForEmailAsync(normalizedEmail, cancellationToken).ConfigureAwait(false);
        if (emailMatches.Count == 1)
        {
            return await ResolveTenantInfoAsync(emailMatches[0], cancellationToken).ConfigureAwait(false)
                ?? new AuthDiscoveryTenantResolution(emailMatches[0], null, null, false, false);
        }

        // Two or more email matches end the search as Ambiguous without consulting SSO
        // configuration.
        if (emailMatches.Count > 1)
        {
            return AuthDiscoveryTenantResolution.Ambiguous();
        }

        var ssoMatches = await ResolveTenantUidsBySsoDomainAsync(request, normalizedEmail, cancellationToken).ConfigureAwait(false);
        if (ssoMatches.Count == 1)
        {
            return await ResolveTenantInfoAsync(ssoMatches[0], cancellationToken).ConfigureAwait(false)
                ?? new AuthDiscoveryTenantResolution(ssoMatches[0], null, null, false, false);
        }

        return ssoMatches.Count > 1
            ? AuthDiscoveryTenantResolution.Ambiguous()
            : AuthDiscoveryTenantResolution.None();
    }

    /// <summary>
    /// Returns null when no active tenant has this UID, leaving each caller to choose Invalid or a
    /// bare-UID resolution.
    /// </summary>
    private async Task<AuthDiscoveryTenantResolution?> ResolveTenantInfoAsync(Guid tenantUid, CancellationToken cancellationToken)
    {
        return await _dbContext.Tenants
            .AsNoTracking()
            .Where(t => t.TenantId == tenantUid && t.IsActive)
            .Select(t => new AuthDiscoveryTenantResolution(
                t.TenantId,
                t.TenantCode,
                t.DisplayName,
                false,
                false))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<Guid>> ResolveTenantUidsBySsoDomainAsync(
        AuthDiscoveryRequest request,
        string normalizedEmail,
        CancellationToken cancellationToken)
    {
        var domain = GetEmailDomain(normalizedEmail);
        var userType = ResolveSsoUserType(request.PrincipalCategory?.Trim(), request.AppId?.Trim());
        // Without both an email domain and a user type from ResolveSsoUserType, no SSO entry can
        // match, so nothing is loaded.
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(userType))
        {
            return Array.Empty<Guid>();
        }

        // Every tenant-scoped SSO entry is loaded and filtered in memory, because the enabled
        // flag, user types and domains live inside the JSON payload.
        var entries = await _dbContext.CoreConfigurationEntries
            .AsNoTracking()
            .Where(e => e.ScopeType == TenantSsoConfigurationScopeType && e.TenantUid != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var matches = new List<Guid>();
        foreach (var entry in entries)
        {
            if (entry.TenantUid is null)
            {
                continue;
            }

            // Entries whose JSON does not deserialize are skipped rather than failing the whole
            // discovery.
            var payload = TryDeserializeSsoProviderConfig(entry.ValueJson);
            if (payload is null)
            {
                continue;
            }

            if (!payload.IsEnabled
                || !IsSsoUserTypeAllowed(payload, userType)
                || !EmailDomainMatches(domain, payload.AllowedDomains))
            {
                continue;
            }

            matches.Add(entry.TenantUid.Value);
        }

        // Distinct makes several entries for one tenant count once, and Take(2) keeps just enough
        // to tell one match from many.
        return matches.Distinct().Take(2).ToList();
    }
}
