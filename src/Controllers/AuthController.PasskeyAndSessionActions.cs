/*
 * Handles passkey registration, listing and deletion, plus session inspection, logout and
 * revocation, for the signed-in caller. The passkey actions run the same gates in the same order:
 * an optional recent-authentication check (428), then resolving the passkey service (404 when
 * absent or disabled), then loading the identity user (401). Registration takes two requests: the
 * options call returns a challenge, and the complete call sends back a transaction token and
 * credential JSON. Session actions read and update CoreSessions rows keyed by the "session_uid"
 * claim. Logout and revoke set RevokedAtUtc and AuthorizationUpdatedAtUtc together.
 */
using Core.Api.Security;
using Core.Authentication;
using Core.Authentication.Passkeys;
using Core.Contracts;
using Core.Identity;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.WebUtilities;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using AuthSessionSummary = Core.Contracts.AuthSessionSummary;
using AuthSessionRevokeRequest = Core.Contracts.AuthSessionRevokeRequest;
using AuthSessionRevokeResponse = Core.Contracts.AuthSessionRevokeResponse;

namespace Core.Api.Controllers;

public partial class AuthController : CoreApiController
{
    [Authorize]
    [HttpPost("passkeys/registration/options")]
    public async Task<ActionResult<PasskeyChallengeResponse>> BeginPasskeyRegistration(CancellationToken cancellationToken = default)
    {
        // A missing recent sign-in gets 428 rather than 401, which marks an unmet precondition and
        // not a missing login.
        if (!HasRecentAuthentication())
            return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent authentication is required.");

        var passkeys = ResolvePasskeyService();
        // A missing service and a disabled one both give 404, so the passkey routes look absent
        // when the feature is off.
        if (passkeys is null || !passkeys.IsEnabled)
            return NotFound();

        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        // The service builds the challenge for this user and request, and ToChallengeResponse
        // shapes it for the client. The client's answer comes back through
        // CompletePasskeyRegistration.
        var challenge = await passkeys.BeginRegistrationAsync(HttpContext, user, cancellationToken).ConfigureAwait(false);
        return Ok(ToChallengeResponse(challenge));
    }

    [Authorize]
    [HttpPost("passkeys/registration/complete")]
    public async Task<ActionResult<PasskeyOperationResponse>> CompletePasskeyRegistration([FromBody] PasskeyRegistrationCompleteRequest request, CancellationToken cancellationToken = default)
    {
        if (!HasRecentAuthentication())
            return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent authentication is required.");

        var passkeys = ResolvePasskeyService();
        if (passkeys is null || !passkeys.IsEnabled)
            return NotFound();

        // These fields are checked only after the enabled check, so a disabled feature still
        // returns 404 even for an empty body. Name is not checked and is passed on as given.
        if (string.IsNullOrWhiteSpace(request.TransactionToken) || string.IsNullOrWhiteSpace(request.CredentialJson))
            return Problem("transactionToken and credentialJson are required.", statusCode: StatusCodes.Status400BadRequest);

        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        var result = await passkeys.CompleteRegistrationAsync(HttpContext, user, request.TransactionToken, request.CredentialJson, request.Name, cancellationToken).ConfigureAwait(false);
        // When the service reports failure without an error text, a generic message is returned
        // instead.
        if (!result.Succeeded)
            return BadRequest(result.Error ?? "Passkey registration failed.");

        return Ok(new PasskeyOperationResponse { Completed = true });
    }

    [Authorize]
    [HttpGet("passkeys")]
    public async Task<ActionResult<IReadOnlyList<PasskeyCredentialSummary>>> ListPasskeys(CancellationToken cancellationToken = default)
    {
        // Unlike registration and deletion, listing has no recent-authentication check and needs
        // only a signed-in user.
        var passkeys = ResolvePasskeyService();
        if (passkeys is null || !passkeys.IsEnabled)
            return NotFound();

        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        var entities = await passkeys.ListAsync(user.UserUid, cancellationToken).ConfigureAwait(false);
        // Credential ids go out base64url-encoded, the same form DeletePasskey decodes.
        // SpecifyKind marks stored times as UTC before "O" formatting, so a value read with
        // Unspecified kind serializes with a trailing Z and not with no offset.
        return Ok(entities.Select(passkey => new PasskeyCredentialSummary
        {
            CredentialId = WebEncoders.Base64UrlEncode(passkey.CredentialId),
            Name = passkey.Name,
            CreatedAtUtc = DateTime.SpecifyKind(passkey.CreatedAtUtc, DateTimeKind.Utc).ToString("O"),
            LastUsedAtUtc = passkey.LastUsedAtUtc is null ? null : DateTime.SpecifyKind(passkey.LastUsedAtUtc.Value, DateTimeKind.Utc).ToString("O"),
            IsBackupEligible = passkey.IsBackupEligible,
            IsBackedUp = passkey.IsBackedUp
        }).ToList());
    }

    [Authorize]
    [HttpPost("passkeys/delete")]
    public async Task<ActionResult<PasskeyOperationResponse>> DeletePasskey([FromBody] PasskeyDeleteRequest request, CancellationToken cancellationToken = default)
    {
        // Deletion requires recent strong authentication, a stricter gate than the one used for
        // registration.
        if (!HasRecentStrongAuthentication())
            return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent strong authentication is required.");

        var passkeys = ResolvePasskeyService();
        if (passkeys is null || !passkeys.IsEnabled)
            return NotFound();

        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        byte[] credentialId;
        try
        {
            // A null id becomes an empty string, which decodes to zero bytes and is caught by the
            // length check below instead of throwing.
            credentialId = WebEncoders.Base64UrlDecode(request.CredentialId ?? string.Empty);
        }
        catch (FormatException)
        {
            return Problem("credentialId is invalid.", statusCode: StatusCodes.Status400BadRequest);
        }

        if (credentialId.Length == 0)
            return Problem("credentialId is required.", statusCode: StatusCodes.Status400BadRequest);

        // Removal is scoped to the caller's UserUid, so another user's credential id gets the same
        // 404 as an unknown one.
        if (!await passkeys.RemoveAsync(user.UserUid, credentialId, cancellationToken).ConfigureAwait(false))
            return NotFound();

        // Sessions are revoked only after a removal succeeds, and the event code shown here is
        // passed along.
        await RevokeOtherSessionsForUserAsync(user, "auth.passkey.sessions_revoked_after_factor_change", cancellationToken).ConfigureAwait(false);
        return Ok(new PasskeyOperationResponse { Completed = true });
    }

    [Authorize]
    [HttpGet("me")]
    public async Task<IActionResult> Me(CancellationToken cancellationToken = default)
    {
        var principal = User;
        // The first non-null of "user_id", NameIdentifier and "sub" wins. If that value is not a
        // GUID, the request gets 401 even when a later claim would parse.
        var userUidClaim = principal.FindFirstValue("user_id")
                           ?? principal.FindFirstValue(ClaimTypes.NameIdentifier)
                           ?? principal.FindFirstValue("sub");
        if (!Guid.TryParse(userUidClaim, out var userUid))
            return Unauthorized();

        var user = await _dbContext.IdentityUsers.AsNoTracking().FirstOrDefaultAsync(x => x.UserUid == userUid, cancellationToken);
        // An inactive account is refused even when its token is otherwise valid.
        if (user is null || !user.IsActive)
            return Unauthorized();

        var activeTenantClaim = principal.FindFirstValue("active_tenant_uid")
                                ?? principal.FindFirstValue("tenant_id")
                                ?? principal.FindFirstValue("TenantId")
                                ?? user.TenantUid?.ToString();
        // If the chosen tenant claim is present but not a GUID, for example "abc", TryParse fails
        // and the user's home TenantUid is used instead.
        var activeTenantUid = Guid.TryParse(activeTenantClaim, out var tenantUid) ? tenantUid : user.TenantUid;
        var productCode = NormalizeAuthorizationScope(principal.FindFirstValue("product_code"));
        var applicationId = NormalizeAuthorizationScope(principal.FindFirstValue("app_id"));
        var sessionUidRaw = principal.FindFirstValue("session_uid");
        // The session check runs only when the token carries a parseable "session_uid"; tokens
        // without one skip it. A match must belong to this user, be unrevoked, and have an
        // ExpiresAtUtc after now. The refresh expiry is not considered here, unlike in
        // ListSessions.
        if (Guid.TryParse(sessionUidRaw, out var sessionUid))
        {
            var now = DateTime.UtcNow;
            var sessionIsActive = await _dbContext.CoreSessions.AsNoTracking().AnyAsync(
                session => session.SessionUid == sessionUid
                    && session.UserUid == userUid
                    && session.RevokedAtUtc == null
                    && session.ExpiresAtUtc > now,
                cancellationToken).ConfigureAwait(false);
            if (!sessionIsActive)
                return Unauthorized();
        }

        var resolved = await ResolveAuthorizationContextAsync(
            userUid,
            activeTenantUid,
            productCode,
            applicationId,
            principal.FindFirstValue("external_identity_provider"),
            principal.FindAll("external_groups").Select(claim => claim.Value).ToArray(),
            principal.FindAll("external_roles").Select(claim => claim.Value).ToArray(),
            cancellationToken).ConfigureAwait(false);
        // The refresh time is taken after authorization resolution finishes, so it reflects when
        // the roles and permissions were computed.
        var authorizationRefreshedAtUtc = DateTime.UtcNow;

        return Ok(new AuthMeResponse
        {
            Authenticated = true,
            User = ToAuthUser(user, activeTenantUid),
            PrincipalCategory = principal.FindFirstValue("principal_category") ?? user.UserType,
            PersonType = principal.FindFirstValue("person_type") ?? user.UserType,
            HomeTenantUid = principal.FindFirstValue("home_tenant_uid") ?? user.TenantUid?.ToString(),
            ActiveTenantUid = activeTenantUid?.ToString(),
            ProductCode = productCode,
            AppId = applicationId,
            SessionUid = sessionUidRaw,
            AuthorizationRefreshedAtUtc = authorizationRefreshedAtUtc.ToString("O"),
            AuthenticatedAtUtc = TryReadAuthenticatedAtUtc(principal)?.ToString("O"),
            AuthenticationAssurance = principal.FindFirstValue("acr"),
            AuthenticationMethods = principal.FindAll("amr")
                .Select(claim => claim.Value)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            Roles = [.. resolved.RoleCodes],
            Permissions = resolved.PermissionCodes
                .Append("core.auth.login")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
                .ToList()
        });
    }

    [Authorize]
    [HttpPost("logout")]
    public async Task<IActionResult> Logout(CancellationToken cancellationToken = default)
    {
        var sessionUidRaw = User.FindFirstValue("session_uid");
        // Logout always reports success. When the claim is missing, the session is unknown or it
        // is already revoked, nothing is written, and an earlier revocation time is kept.
        if (Guid.TryParse(sessionUidRaw, out var sessionUid))
        {
            var session = await _dbContext.CoreSessions.FirstOrDefaultAsync(candidate => candidate.SessionUid == sessionUid, cancellationToken)
                .ConfigureAwait(false);
            if (session is not null && session.RevokedAtUtc is null)
            {
                session.RevokedAtUtc = DateTime.UtcNow;
                session.AuthorizationUpdatedAtUtc = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        return Ok(new AuthLogoutResponse { LoggedOut = true });
    }

    [Authorize]
    [HttpGet("sessions")]
    public async Task<ActionResult<IReadOnlyList<AuthSessionSummary>>> ListSessions(CancellationToken cancellationToken = default)
    {
        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        // When the claim is missing or not a GUID, rows are compared against Guid.Empty to set
        // IsCurrent.
        var currentSessionUid = Guid.TryParse(User.FindFirstValue("session_uid"), out var parsedSessionUid)
            ? parsedSessionUid
            : Guid.Empty;
        var now = DateTime.UtcNow;

        var sessions = await _dbContext.CoreSessions
            .AsNoTracking()
            .Where(session => session.UserUid == user.UserUid
                && session.RevokedAtUtc == null
                && (session.RefreshTokenExpiresAtUtc ?? session.ExpiresAtUtc) > now)
            .OrderByDescending(session => session.CreatedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return Ok(sessions.Select(session => new AuthSessionSummary
        {
            SessionUid = session.SessionUid.ToString("D"),
            ProductCode = session.ProductCode,
            AppId = session.ApplicationId,
            CreatedAtUtc = session.CreatedAtUtc.ToString("O"),
            ExpiresAtUtc = session.RefreshTokenExpiresAtUtc?.ToString("O") ?? session.ExpiresAtUtc.ToString("O"),
            AuthenticatedAtUtc = session.AuthenticatedAtUtc?.ToString("O"),
            AuthenticationAssurance = session.AuthenticationAssurance,
            AuthenticationMethods = session.AuthenticationMethods is { Length: > 0 }
                ? session.AuthenticationMethods.ToList()
                : [session.AuthenticationMethod ?? "unknown"],
            DeviceInfo = session.DeviceInfo,
            IsCurrent = session.SessionUid == currentSessionUid
        }).ToList());
    }

    [Authorize]
    [HttpPost("sessions/revoke")]
    public async Task<ActionResult<AuthSessionRevokeResponse>> RevokeSession([FromBody] AuthSessionRevokeRequest request, CancellationToken cancellationToken = default)
    {
        // Both an unparsable id and Guid.Empty are rejected with an empty response body.
        if (!Guid.TryParse(request.SessionUid, out var sessionUid) || sessionUid == Guid.Empty)
            return BadRequest(new AuthSessionRevokeResponse());

        var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null)
            return Unauthorized();

        var now = DateTime.UtcNow;
        // ExecuteUpdateAsync issues one UPDATE without loading or tracking entities. The user
        // filter means another user's session and an already revoked one both update zero rows,
        // and that still returns 200 with RevokedCount 0.
        var revoked = await _dbContext.CoreSessions
            .Where(session => session.SessionUid == sessionUid
                && session.UserUid == user.UserUid
                && session.RevokedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(session => session.RevokedAtUtc, now)
                .SetProperty(session => session.AuthorizationUpdatedAtUtc, now), cancellationToken)
            .ConfigureAwait(false);

        // The event is recorded with the affected-row count even when that count is zero.
        await RecordSessionSecurityEventAsync(user, "auth.session.revoked", revoked, sessionUid, cancellationToken).ConfigureAwait(false);

        return Ok(new AuthSessionRevokeResponse { RevokedCount = revoked });
    }
}
