/*
 * Completes an OIDC or Entra ID sign-in for the auth controller and finds stored users by email.
 * The completion endpoint checks the posted fields, checks the state with the flow-state service,
 * and reconciles the tenant and redirect URI against the stored flow state. It then authenticates
 * the code through the SSO service and loads the matching active identity row. Finally it passes
 * the user and provider groups and roles to IssueBrokerTokenAsync, which builds the token
 * response. The email lookup prefers a user whose home tenant matches over one linked only through
 * a grant.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Core.Api;
using Core.Authentication;
using Core.Authentication.Sso;
using Core.Authentication.MultiFactor;
using Core.Contracts;
using Core.Identity;
using Core.Persistence;
using Core.Persistence.Entities;
using Core.Primitives;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace Core.Api.Controllers;

[ApiController]
[Route("/api/core/auth")]
[Tags("Catalog")]
public partial class AuthController : CoreApiController
{
    private readonly IJwtService                  _jwtService;
    private readonly IRefreshTokenService         _refreshService;
    private readonly IConfiguration               _config;
    private readonly IAuthenticationSchemeProvider _schemeProvider;
    private readonly ILogger<AuthController>      _logger;
    private readonly IndigoAuthenticationService  _authService;
    private readonly SsoAuthenticationService     _ssoAuthenticationService;
    private readonly SsoAuthFlowStateService      _ssoAuthFlowStateService;
    private readonly CoreDbContext                _dbContext;
    private readonly CoreMultiFactorService       _multiFactorService;

    public AuthController(
        IJwtService                   jwtService,
        IRefreshTokenService          refreshService,
        IConfiguration                config,
        IAuthenticationSchemeProvider schemeProvider,
        ILogger<AuthController>       logger,
        IndigoAuthenticationService   authService,
        SsoAuthenticationService      ssoAuthenticationService,
        SsoAuthFlowStateService       ssoAuthFlowStateService,
        CoreDbContext                 dbContext,
        CoreMultiFactorService        multiFactorService)
    {
        // Every injected service is stored as given, with no null checks, and the partial class's
        // other methods share these fields.
        _jwtService                = jwtService;
        _refreshService            = refreshService;
        _config                    = config;
        _schemeProvider            = schemeProvider;
        _logger                    = logger;
        _authService               = authService;
        _ssoAuthenticationService  = ssoAuthenticationService;
        _ssoAuthFlowStateService   = ssoAuthFlowStateService;
        _dbContext                 = dbContext;
        _multiFactorService        = multiFactorService;
    }

    /// <summary>
    /// Complete a federated (Microsoft Entra ID / OIDC) sign-in and mint a Core-native
    /// access token + refresh token.
    /// </summary>
    /// <remarks>
    /// After the SSO callback redirects the client back, it should POST the original auth-flow parameters
    /// (<c>providerKey</c>, <c>code</c>, <c>state</c>, <c>redirectUri</c>, plus optional
    /// <c>productCode</c>/<c>appId</c> hints) here. The controller delegates to
    /// <see cref="SsoAuthenticationService"/> and, when the user is active, issues the tokens.
    /// </remarks>
    [HttpPost("entra/complete")]
    [HttpPost("oidc/complete")]
    public async Task<IActionResult> CompleteFederatedSignIn(
        [FromBody] AuthAuthorizationCodeTokenRequest request,
        CancellationToken cancellationToken)
    {
        // Blank or whitespace values count as missing, so the request is rejected before any state
        // or provider call.
        if (string.IsNullOrWhiteSpace(request.ProviderKey)
            || string.IsNullOrWhiteSpace(request.Code)
            || string.IsNullOrWhiteSpace(request.State))
        {
            return BadRequest("providerKey, code, and state are required.");
        }

        // The flow state returned here supplies the fallback tenant, redirect URI, product code
        // and app id used below.
        if (!_ssoAuthFlowStateService.TryValidateState(request.State, out var flowState))
            return Unauthorized("Invalid auth state.");

        // A request tenant is used only if it parses to a non-empty GUID; otherwise the tenant
        // from the flow state is used, which may be null.
        var tenantUid = !string.IsNullOrWhiteSpace(request.TenantUid) && Guid.TryParse(request.TenantUid, out var tenantParsed) && tenantParsed != Guid.Empty
            ? tenantParsed
            : flowState.TenantUid;

        // If the state carries a tenant, the request cannot replace it. With state tenant A, a
        // request naming B is refused, and a request without a tenant falls back to A and passes.
        if (flowState.TenantUid is Guid stateTenantUid && stateTenantUid != Guid.Empty && tenantUid != stateTenantUid)
            return Unauthorized("Invalid auth state.");

        var redirectUri = !string.IsNullOrWhiteSpace(request.RedirectUri)
            ? request.RedirectUri.Trim()
            : flowState.RedirectUri;

        // The redirect URI is compared ordinally, so case and trailing-slash differences fail. If
        // the state holds no redirect URI, any posted value is accepted.
        if (!string.IsNullOrWhiteSpace(flowState.RedirectUri)
            && !string.Equals(redirectUri, flowState.RedirectUri.Trim(), StringComparison.Ordinal))
        {
            // Tenant, state and redirect failures all return the same message, so the caller
            // cannot tell which check failed.
            return Unauthorized("Invalid auth state.");
        }
        var normalizedProviderKey = NormalizeEntraProviderKey(request.ProviderKey);

        var authResult = await _ssoAuthenticationService.AuthenticateAsync(
            Uuid7.From(tenantUid),
            normalizedProviderKey,
            request.Code.Trim(),
            redirectUri,
            request.State,
            request.CodeVerifier?.Trim()).ConfigureAwait(false);

        // A successful result still fails here if it carries no user id.
        if (!authResult.Success || string.IsNullOrWhiteSpace(authResult.UserUid))
            return Unauthorized(authResult.ErrorMessage ?? "Sign-in failed.");

        if (!Guid.TryParse(authResult.UserUid, out var userUid))
            return Unauthorized("Authenticated user could not be resolved.");

        var coreUser = await _dbContext.IdentityUsers
            .FirstOrDefaultAsync(u => u.UserUid == userUid, cancellationToken)
            .ConfigureAwait(false);
        // The provider result alone is not enough; the user must also exist in the local identity
        // table and be active.
        if (coreUser is null || !coreUser.IsActive)
            return Unauthorized("Authenticated user is inactive or missing.");

        // Request hints win through ??, so an empty-string product code or app id from the request
        // is kept rather than replaced by the state value. Missing user info gives empty group and
        // role lists.
        var issued = await IssueBrokerTokenAsync(
            coreUser,
            tenantUid,
            request.ProductCode ?? flowState.ProductCode,
            request.AppId ?? flowState.AppId,
            ["oidc"],
            "urn:core:federated",
            DateTimeOffset.UtcNow,
            normalizedProviderKey,
            authResult.UserInfo?.ExternalGroups ?? new List<string>(),
            authResult.UserInfo?.ExternalRoles ?? new List<string>(),
            cancellationToken).ConfigureAwait(false);

        // The refresh expiry is written in the round-trip "O" format, or left null when the issued
        // token has no expiry.
        return Ok(new LoginResponse
        {
            Token = issued.AccessToken,
            RefreshToken = issued.RefreshToken,
            RefreshTokenExpiresAtUtc = issued.RefreshTokenExpiresAtUtc?.ToString("O"),
            User = ToAuthUser(coreUser, tenantUid)
        });
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private async Task<IdentityUserEntity?> FindExistingUserAsync(
        string normalizedEmail,
        Guid tenantUid,
        bool tracking,
        CancellationToken cancellationToken)
    {
        // The stored email is lowercased but the argument is not, so callers must pass an already
        // lowercased email or nothing matches. A user qualifies by home tenant or by a grant in
        // that tenant.
        var query = _dbContext.IdentityUsers
            .Where(u => u.EmailAddress != null && u.EmailAddress.ToLower() == normalizedEmail)
            .Where(u => u.TenantUid == tenantUid || _dbContext.Grants.Any(g => g.UserUid == u.UserUid && g.TenantUid == tenantUid));

        // Untracked reads skip change tracking, so entities loaded this way are not saved by a
        // later SaveChanges.
        if (!tracking)
            query = query.AsNoTracking();

        // Sorting on the boolean puts home-tenant matches first, then the oldest. For example, a
        // grant-only user created earlier still loses to a home-tenant user created later.
        return await query
            .OrderByDescending(u => u.TenantUid == tenantUid)
            .ThenBy(u => u.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
