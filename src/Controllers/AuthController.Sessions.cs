/*
 * Issues and inspects broker sessions. IssueBrokerTokenAsync first saves a session row, then
 * gathers roles and permissions through ResolveAuthorizationContextAsync and signs claims naming
 * that session into a JWT, returning it with the raw refresh token while only the token's hash is
 * stored. Later requests read the user_id or sub, auth_time, acr and session_uid claims to find
 * the user, to test for a recent or strong sign-in and to revoke the user's other sessions.
 * ResolveGrantedProductSetAsync checks product memberships by e-mail within one tenant.
 */
using System.Globalization;
using System.Security.Claims;
using Core.Api.Controllers.Authorization;
using Core.Contracts;
using Core.Persistence.Entities;
using Microsoft.EntityFrameworkCore;

namespace Core.Api.Controllers;

/// <summary>
/// The refresh token here is raw; the session row keeps only its hash.
/// </summary>
public sealed record IssuedBrokerToken(string AccessToken, string RefreshToken, DateTime? RefreshTokenExpiresAtUtc);

/// <summary>
/// Each list holds distinct codes, compared case-insensitively and sorted the same way.
/// </summary>
public sealed record AuthorizationContext(IReadOnlyList<string> RoleCodes, IReadOnlyList<string> PermissionCodes);

/// <summary>
/// ProductCodes holds distinct values; ProductApplicationUids holds one membership UID per matching
/// membership row.
/// </summary>
public sealed record GrantedProductSet(List<string> ProductCodes, IReadOnlyList<Guid> ProductApplicationUids);

public partial class AuthController
{
    /// <summary>
    /// Compared ordinally with the acr claim, so the case must match exactly.
    /// </summary>
    private const string StrongAuthenticationAssurance = "urn:core:aal2";
    /// <summary>
    /// Inclusive: a sign-in exactly 10 minutes old still counts as recent.
    /// </summary>
    private static readonly TimeSpan RecentAuthenticationWindow = TimeSpan.FromMinutes(10);

    /// <summary>Opens a broker session for the user and mints its access token and refresh token.</summary>
    private async Task<IssuedBrokerToken> IssueBrokerTokenAsync(
        IdentityUserEntity user,
        Guid? tenantUid,
        string? productCode,
        string? applicationId,
        IReadOnlyList<string> authenticationMethods,
        string authenticationAssurance,
        DateTimeOffset authenticatedAt,
        string? externalIdentityProvider,
        IEnumerable<string> externalGroups,
        IEnumerable<string> externalRoles,
        CancellationToken cancellationToken = default)
    {
        // One instant drives CreatedAtUtc, both expiries and the token's issue time, so they agree
        // exactly.
        var now = DateTime.UtcNow;
        // Blank names are dropped and duplicates removed in first-seen order: ["pwd", "", "pwd",
        // "otp"] becomes ["pwd", "otp"], and "pwd" becomes AuthenticationMethod.
        var methods = authenticationMethods.Where(method => !string.IsNullOrWhiteSpace(method)).Distinct(StringComparer.Ordinal).ToArray();
        var groups = externalGroups.ToArray();
        var roles = externalRoles.ToArray();
        // Blank scopes become null and others are trimmed before they are stored, queried and
        // claimed, so " app1 " and "app1" name one scope.
        productCode = NormalizeAuthorizationScope(productCode);
        applicationId = NormalizeAuthorizationScope(applicationId);
        var refreshToken = _refreshService.GenerateRefreshToken();
        var session = new CoreSessionEntity
        {
            SessionUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            TenantUid = tenantUid,
            ProductCode = productCode,
            ApplicationId = applicationId,
            AuthenticationMethods = methods,
            AuthenticationMethod = methods.FirstOrDefault(),
            AuthenticationAssurance = authenticationAssurance,
            AuthenticatedAtUtc = authenticatedAt.UtcDateTime,
            CreatedAtUtc = now,
            ExpiresAtUtc = now + _jwtService.AccessTokenLifetime,
            RefreshTokenHash = HashRefreshToken(refreshToken),
            RefreshTokenExpiresAtUtc = now + _refreshService.RefreshTokenLifetime,
            ExternalIdentityProvider = externalIdentityProvider,
            ExternalGroups = groups,
            ExternalRoles = roles,
            DeviceInfo = Request.Headers.UserAgent.ToString() is { Length: > 0 } userAgent ? userAgent : null
        };
        _dbContext.CoreSessions.Add(session);
        // Saved before any claims are built, so session_uid names a persisted row; if the save
        // throws, no token is minted.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The role lookup uses the same normalized scopes and external values that were stored on
        // the session.
        var authorization = await ResolveAuthorizationContextAsync(
            user.UserUid, tenantUid, productCode, applicationId, externalIdentityProvider, groups, roles, cancellationToken).ConfigureAwait(false);
        // user_id and sub both carry the user UID. auth_time holds Unix seconds typed as a 64-bit
        // integer, which TryReadAuthenticatedAtUtc parses back.
        var claims = new List<Claim>
        {
            new("user_id", user.UserUid.ToString("D")),
            new("sub", user.UserUid.ToString("D")),
            new("session_uid", session.SessionUid.ToString("D")),
            new("acr", authenticationAssurance),
            new("auth_time", authenticatedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), ClaimValueTypes.Integer64)
        };
        // Optional claims are added only when non-blank, so a missing tenant or product leaves the
        // claim out rather than empty.
        AddClaim("active_tenant_uid", tenantUid?.ToString("D"));
        AddClaim("home_tenant_uid", user.TenantUid?.ToString("D"));
        AddClaim("product_code", productCode);
        AddClaim("app_id", applicationId);
        AddClaim("principal_category", user.UserType);
        AddClaim("person_type", user.UserType);
        AddClaim("external_identity_provider", externalIdentityProvider);
        // Multi-valued claims repeat once per value: two methods give two amr claims.
        claims.AddRange(methods.Select(method => new Claim("amr", method)));
        claims.AddRange(groups.Select(group => new Claim("external_groups", group)));
        claims.AddRange(roles.Select(role => new Claim("external_roles", role)));
        claims.AddRange(authorization.RoleCodes.Select(role => new Claim("roles", role)));
        claims.AddRange(authorization.PermissionCodes.Select(permission => new Claim("permissions", permission)));

        var accessToken = _jwtService.CreateAccessToken(claims, now, session.ExpiresAtUtc);
        return new IssuedBrokerToken(accessToken, refreshToken, session.RefreshTokenExpiresAtUtc);

        void AddClaim(string type, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                claims.Add(new Claim(type, value));
            }
        }
    }

    private string HashRefreshToken(string refreshToken) => _refreshService.HashRefreshToken(refreshToken);

    private static AuthUser ToAuthUser(IdentityUserEntity user, Guid? tenantUid) => new()
    {
        Uid = user.UserUid.ToString("D"),
        Email = user.EmailAddress,
        DisplayName = user.DisplayName,
        UserType = user.UserType,
        TenantUid = (tenantUid ?? user.TenantUid)?.ToString("D")
    };

    /// <summary>The active user the caller's token names, or null.</summary>
    private async Task<IdentityUserEntity?> ResolveAuthenticatedIdentityUserAsync(CancellationToken cancellationToken)
    {
        // user_id wins over sub; a missing or non-GUID value returns null without a database
        // query.
        var userUidClaim = User.FindFirstValue("user_id") ?? User.FindFirstValue("sub");
        if (!Guid.TryParse(userUidClaim, out var userUid))
        {
            return null;
        }

        // A deactivated user resolves to null even when the token is valid.
        return await _dbContext.IdentityUsers
            .FirstOrDefaultAsync(user => user.UserUid == userUid && user.IsActive, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// An absent or unparsable auth_time gives null, which makes both recent-authentication checks
    /// false.
    /// </summary>
    private static DateTimeOffset? TryReadAuthenticatedAtUtc(ClaimsPrincipal principal)
        => long.TryParse(principal.FindFirstValue("auth_time"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    private bool HasRecentAuthentication()
        => TryReadAuthenticatedAtUtc(User) is { } authenticatedAt
            && DateTimeOffset.UtcNow - authenticatedAt <= RecentAuthenticationWindow;

    /// <summary>
    /// Needs both a recent auth_time and the strong acr value.
    /// </summary>
    private bool HasRecentStrongAuthentication()
        => HasRecentAuthentication()
            && string.Equals(User.FindFirstValue("acr"), StrongAuthenticationAssurance, StringComparison.Ordinal);

    private static string? NormalizeAuthorizationScope(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The user's roles and permissions in the tenant/app/product scope: active assignments for the tenant (or tenant-wide)
    /// and the app (or app-wide) of active roles of the product, plus, for an external sign-in, the tenant's roles whose
    /// codes equal one of the external groups or roles.
    /// </summary>
    private async Task<AuthorizationContext> ResolveAuthorizationContextAsync(
        Guid userUid,
        Guid? tenantUid,
        string? productCode,
        string? applicationId,
        string? externalIdentityProvider,
        string[] externalGroups,
        string[] externalRoles,
        CancellationToken cancellationToken)
    {
        // Assignments with a null tenant or app apply everywhere; otherwise they must equal the
        // requested scope, so with no tenant requested only tenant-wide assignments match.
        var roles = await _dbContext.SecurityRoleAssignments
            .AsNoTracking()
            .Where(assignment => assignment.UserUid == userUid
                && assignment.IsActive
                && (assignment.TenantUid == null || assignment.TenantUid == tenantUid)
                && (assignment.ApplicationId == null || assignment.ApplicationId == applicationId))
            .Join(_dbContext.SecurityRoles, assignment => assignment.RoleUid, role => role.RoleUid, (assignment, role) => role)
            .Where(role => role.IsActive && (role.ProductCode == null || role.ProductCode == productCode))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Group and role mapping applies only when NormalizeProvider accepts the provider and a
        // tenant is active; otherwise only direct assignments count.
        if (CoreExternalIdentityPermissionResolver.NormalizeProvider(externalIdentityProvider) is not null && tenantUid is not null)
        {
            var externalCodes = CoreExternalIdentityPermissionResolver.NormalizeValues(externalGroups.Concat(externalRoles));
            if (externalCodes.Length > 0)
            {
                roles.AddRange(await _dbContext.SecurityRoles
                    .AsNoTracking()
                    .Where(role => role.TenantUid == tenantUid
                        && role.IsActive
                        && (role.ProductCode == null || role.ProductCode == productCode)
                        && externalCodes.Contains(role.Code.ToLower()))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false));
            }
        }

        // A role reached both directly and through a group appears once: codes and parsed
        // permissions are deduplicated case-insensitively, so "Admin" and "admin" become one
        // entry.
        return new AuthorizationContext(
            roles.Select(role => role.Code).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList(),
            roles.SelectMany(role => CoreRolePermissionClaims.ParsePermissionsJson(role.PermissionsJson))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList());
    }

    /// <summary>Revokes the user's other active sessions (not the caller's own) and records the event.</summary>
    private async Task RevokeOtherSessionsForUserAsync(IdentityUserEntity user, string eventName, CancellationToken cancellationToken)
    {
        // Without a parsable session_uid, Guid.Empty is excluded instead; sessions created by
        // Guid.CreateVersion7 never have that UID, so all of them are revoked.
        var currentSessionUid = Guid.TryParse(User.FindFirstValue("session_uid"), out var parsed) ? parsed : Guid.Empty;
        var now = DateTime.UtcNow;
        // One database UPDATE runs without loading entities and returns the affected row count;
        // sessions already revoked are skipped, so a repeated call counts zero.
        var revoked = await _dbContext.CoreSessions
            .Where(session => session.UserUid == user.UserUid
                && session.RevokedAtUtc == null
                && session.SessionUid != currentSessionUid)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(session => session.RevokedAtUtc, now)
                .SetProperty(session => session.AuthorizationUpdatedAtUtc, now), cancellationToken)
            .ConfigureAwait(false);

        // The logged UID is the caller's session, or Guid.Empty, not the revoked ones.
        await RecordSessionSecurityEventAsync(user, eventName, revoked, currentSessionUid, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// It only writes an information log entry and returns a completed task.
    /// </summary>
    private Task RecordSessionSecurityEventAsync(IdentityUserEntity user, string eventName, int affectedSessions, Guid sessionUid, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Session security event {EventName} for user {UserUid}: {AffectedSessions} session(s) affected (session {SessionUid}).",
            eventName,
            user.UserUid,
            affectedSessions,
            sessionUid);
        return Task.CompletedTask;
    }

    /// <summary>Of the given products, those the user (by e-mail) holds an active membership for in the tenant.</summary>
    private async Task<GrantedProductSet> ResolveGrantedProductSetAsync(
        Guid tenantUid,
        string normalizedEmail,
        IReadOnlyCollection<string> productCodes,
        CancellationToken cancellationToken)
    {
        var memberships = await _dbContext.TenantMemberships
            .AsNoTracking()
            .Where(membership => membership.TenantUid == tenantUid
                && membership.IsActive
                && membership.ProductCode != null
                && productCodes.Contains(membership.ProductCode)
                && _dbContext.IdentityUsers.Any(user => user.UserUid == membership.UserUid
                    && user.IsActive
                    && user.EmailAddress != null
                    && user.EmailAddress.ToLower() == normalizedEmail))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Several memberships for one product give one product code but keep all of their
        // membership UIDs.
        return new GrantedProductSet(
            memberships.Select(membership => membership.ProductCode!).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            memberships.Select(membership => membership.MembershipUid).ToList());
    }
}
