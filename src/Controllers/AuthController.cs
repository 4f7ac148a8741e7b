/*
 * Serves the interactive sign-in and second-factor endpoints: starting an external sign-in,
 * listing providers, starting a passkey assertion, verifying or resending a second-factor
 * challenge, and managing TOTP factors and recovery codes. Start tries three sources in turn:
 * host-configured Microsoft Entra, then the tenant's enabled SSO providers, then a tenant provider
 * entry in the configuration table. Verifying a second factor exchanges a transaction token and
 * code for a broker access and refresh token. The factor-management endpoints share one gate
 * order: multi-factor enabled, recent (or recent strong) authentication, then a resolved identity
 * user. Changing recovery codes or removing a factor also revokes the user's other sessions.
 */
using System.Globalization;
using System.Security.Claims;
using Core.Authentication.JwtAuthentication;
using Core.Authentication.Sso;
using Core.Authentication.Tenancy;
using Core.Authentication.Passkeys;
using Core.Authentication.MultiFactor;
using Core.Authentication.SessionManagement;
using Core.Configuration.Settings;
using Core.Contracts;
using Core.Persistence;
using Core.Persistence.Entities;
using Core.Persistence.Entities.Config;
using Core.Primitives;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Core.Api.Controllers;

public partial class AuthController : CoreApiController
{
	/// <summary>
	/// Both providerKey and returnUrl are checked before any tenant lookup, so a request missing
	/// either gets a 400 without touching the database.
	/// </summary>
	[AllowAnonymous]
	[HttpPost("start")]
	public async Task<IActionResult> Start([FromBody] AuthStartRequest request, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(request.ProviderKey))
		{
			return BadRequest("providerKey is required.");
		}

		if (string.IsNullOrWhiteSpace(request.ReturnUrl))
		{
			return BadRequest("returnUrl is required.");
		}

		// If the requested tenant cannot be resolved, the platform internal tenant is used
		// instead; a 400 is returned only when both come back empty.
		var tenantUid = await ResolveTenantUidAsync(request.TenantUid, cancellationToken).ConfigureAwait(false);
		tenantUid ??= ResolvePlatformInternalTenantUid();
		if (!tenantUid.HasValue)
		{
			return BadRequest("tenantUid is required.");
		}

		var tenantGuid = tenantUid.Value;
		// The user type comes from the principal category together with the app id; a blank result
		// means this category cannot start interactive sign-in.
		var userType = ResolveSsoUserType(request.PrincipalCategory?.Trim(), request.AppId?.Trim());
		if (string.IsNullOrWhiteSpace(userType))
		{
			return BadRequest("principalCategory is not supported for interactive auth start.");
		}

		// The key is normalized before any comparison so that alias spellings of a provider are
		// matched by the checks below.
		var providerKey = NormalizeProviderKey(request.ProviderKey.Trim());
		// The Entra branch runs only when host-level settings exist, and it passes the fixed
		// provider name "AzureAD" to the SSO service instead of the caller's key, so tenant-level
		// provider lists are not consulted for it.
		if (string.Equals(providerKey, "microsoft-entra", StringComparison.OrdinalIgnoreCase)
			&& MicrosoftEntraOidcSettingsResolver.IsHostConfigured(_config))
		{
			var authorizationUrl = await _ssoAuthenticationService.GetAuthorizationUrlAsync(
				Uuid7.From(tenantGuid),
				"AzureAD",
				userType,
				request.ReturnUrl.Trim(),
				loginHint: request.LoginHint?.Trim(),
				codeChallenge: request.CodeChallenge?.Trim(),
				codeChallengeMethod: request.CodeChallengeMethod?.Trim(),
				productCode: request.ProductCode?.Trim(),
				applicationId: request.AppId?.Trim()).ConfigureAwait(false);

			// The expiry is computed here as ten minutes from now in round-trip "O" format, for
			// example "2030-01-01T12:10:00.0000000Z" for a call made at 12:00 UTC; it is not taken
			// from the SSO service.
			return Ok(new AuthStartResponse
			{
				ProviderKey = "microsoft-entra",
				ChallengeUrl = authorizationUrl,
				ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10).ToString("O")
			});
		}

		// A provider matches when either its normalized name equals the normalized key or its raw
		// name equals the trimmed request key, both compared without regard to case.
		var providers = await _ssoAuthenticationService.GetEnabledProvidersAsync(Uuid7.From(tenantGuid), userType);
		var configuredProvider = providers.FirstOrDefault(p =>
			string.Equals(NormalizeProviderKey(p.Provider), providerKey, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(p.Provider, request.ProviderKey.Trim(), StringComparison.OrdinalIgnoreCase));

		if (configuredProvider is not null)
		{
			var authorizationUrl = await _ssoAuthenticationService.GetAuthorizationUrlAsync(
				Uuid7.From(tenantGuid),
				configuredProvider.Provider,
				userType,
				request.ReturnUrl.Trim(),
				loginHint: request.LoginHint?.Trim(),
				codeChallenge: request.CodeChallenge?.Trim(),
				codeChallengeMethod: request.CodeChallengeMethod?.Trim(),
				productCode: request.ProductCode?.Trim(),
				applicationId: request.AppId?.Trim()).ConfigureAwait(false);

			return Ok(new AuthStartResponse
			{
				ProviderKey = NormalizeProviderKey(configuredProvider.Provider),
				ChallengeUrl = authorizationUrl,
				ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10).ToString("O")
			});
		}

		// This fallback looks up the tenant-scoped provider entry by the trimmed key as sent, not
		// by the normalized key, so an alias that matched above may not match here.
		var configurationEntry = await _dbContext.CoreConfigurationEntries
			.AsNoTracking()
			.FirstOrDefaultAsync(
				e => e.ScopeType == TenantAuthProviderScopeType
					&& e.TenantUid == tenantGuid
					&& e.Key == request.ProviderKey.Trim(),
				cancellationToken);

		// A missing entry and a null deserialization result are handled the same way as a disabled
		// provider.
		var configured = configurationEntry is null
			? null
			: TryDeserializeTenantProviderConfig(configurationEntry);

		if (configured is null || !configured.Enabled)
		{
			return NotFound($"Provider '{request.ProviderKey}' is not enabled for this tenant/app context.");
		}

		// A context mismatch returns the same message as a disabled provider, so callers cannot
		// tell whether the provider exists for another app, surface or principal category.
		if (!MatchesContext(configured, request.AppId?.Trim(), request.Surface?.Trim(), request.PrincipalCategory?.Trim()))
		{
			return NotFound($"Provider '{request.ProviderKey}' is not enabled for this tenant/app context.");
		}

		// An enabled and matching entry can still lack a usable challenge URL; that case gets a
		// separate 404 message.
		var challengeUrl = BuildConfiguredChallengeUrl(configured, request.ReturnUrl.Trim());
		if (string.IsNullOrWhiteSpace(challengeUrl))
		{
			return NotFound($"Provider '{request.ProviderKey}' is not configured for interactive auth start.");
		}

		return Ok(new AuthStartResponse
		{
			ProviderKey = configured.ProviderKey,
			ChallengeUrl = challengeUrl,
			ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10).ToString("O")
		});
	}

	/// <summary>
	/// Discovery is delegated to BuildProviderDiscoveryAsync; the query values are echoed back
	/// exactly as received, while the tenant id comes from the discovery result and is null when no
	/// tenant was resolved.
	/// </summary>
	[AllowAnonymous]
	[HttpGet("providers")]
	public async Task<IActionResult> Providers(
		[FromQuery] string tenantUid = null,
		[FromQuery] string appId = null,
		[FromQuery] string surface = null,
		[FromQuery] string principalCategory = null,
		[FromQuery] string loginHint = null,
		CancellationToken cancellationToken = default)
	{
		var discovery = await BuildProviderDiscoveryAsync(
			tenantUid,
			appId,
			surface,
			principalCategory,
			loginHint,
			cancellationToken).ConfigureAwait(false);

		return Ok(new AuthProviderDiscoveryResponse
		{
			TenantUid = discovery.TenantUid?.ToString(),
			AppId = appId,
			Surface = surface,
			PrincipalCategory = principalCategory,
			LoginHint = loginHint,
			Providers = discovery.Providers
		});
	}

	/// <summary>
	/// An already authenticated caller gets a 409, and a missing or disabled passkey service gets a
	/// bare 404 so the endpoint gives no sign that passkeys exist.
	/// </summary>
	[AllowAnonymous]
	[HttpPost("passkeys/assertion/options")]
	public async Task<ActionResult<PasskeyChallengeResponse>> BeginPasskeyAssertion(
		CancellationToken cancellationToken = default)
	{
		if (User.Identity?.IsAuthenticated == true)
		{
			return Conflict("The broker session is already authenticated.");
		}

		var passkeyService = ResolvePasskeyService();
		if (passkeyService is null || !passkeyService.IsEnabled)
		{
			return NotFound();
		}

		var challenge = await passkeyService.BeginAssertionAsync(HttpContext, cancellationToken).ConfigureAwait(false);
		return Ok(ToChallengeResponse(challenge));
	}

	[AllowAnonymous]
	[HttpPost("mfa/challenges/verify")]
	public async Task<ActionResult<LoginResponse>> VerifySecondFactor([FromBody] AuthSecondFactorVerifyRequest request, CancellationToken cancellationToken = default)
	{
		// Both fields are checked for blank values before the multi-factor service is called.
		if (string.IsNullOrWhiteSpace(request.TransactionToken) || string.IsNullOrWhiteSpace(request.Code))
		{
			return Problem("transactionToken and code are required.", statusCode: 400);
		}

		var validation = await _multiFactorService.ValidateChallengeAsync(request.TransactionToken, request.Code, cancellationToken).ConfigureAwait(false);
		// Every failure becomes a 401 except a Locked status, which becomes a 429; a successful
		// validation must also carry a user, a tenant Guid and a method name before a token is
		// issued.
		if (!validation.Succeeded || validation.User is null || validation.TenantUid is not Guid tenantUid || string.IsNullOrWhiteSpace(validation.SecondFactorMethod))
		{
			return validation.Status == CoreMultiFactorChallengeValidationStatus.Locked
				? Problem("Additional verification is temporarily locked.", statusCode: 429)
				: Unauthorized("The verification code is invalid or expired.");
		}

		// An email code yields the weaker "urn:core:aal1:email-code" assurance value; any other
		// method name gets the strong assurance value.
		var accessClaimType = validation.SecondFactorMethod == "email_code"
			? "urn:core:aal1:email-code"
			: StrongAuthenticationAssurance;

		// The authentication methods are recorded as "password" followed by the verified method,
		// with the current time as the authentication time and empty collections for the remaining
		// arguments.
		var issuedBrokerToken = await IssueBrokerTokenAsync(
			validation.User,
			tenantUid,
			validation.ProductCode,
			validation.ApplicationId,
			["password", validation.SecondFactorMethod],
			accessClaimType,
			DateTimeOffset.UtcNow,
			null,
			[],
			[],
			cancellationToken: cancellationToken).ConfigureAwait(false);

		var response = new LoginResponse
		{
			Token = issuedBrokerToken.AccessToken,
			RefreshToken = issuedBrokerToken.RefreshToken,
			RefreshTokenExpiresAtUtc = issuedBrokerToken.RefreshTokenExpiresAtUtc?.ToString("O"),
			User = ToAuthUser(validation.User, tenantUid)
		};

		return Ok(response);
	}

	[AllowAnonymous]
	[HttpPost("mfa/challenges/resend")]
	public async Task<ActionResult<AuthSecondFactorChallengeResponse>> ResendSecondFactor([FromBody] AuthSecondFactorResendRequest request, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(request.TransactionToken))
		{
			return Problem("transactionToken is required.", statusCode: 400);
		}

		// A rate-limited resend still returns the challenge body with a 429, so the client can
		// show when it was last sent.
		var challenge = await _multiFactorService.ResendChallengeAsync(request.TransactionToken, cancellationToken).ConfigureAwait(false);
		if (challenge.Status == CoreMultiFactorChallengeIssueStatus.RateLimited)
		{
			if (challenge.RetryAfterUtc is DateTimeOffset retryAfterUtc)
			{
				// Retry-After is the remaining wait rounded up to whole seconds and never below
				// one: 2.3 seconds gives "3", and a retry time already past gives "1".
				Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling((retryAfterUtc - DateTimeOffset.UtcNow).TotalSeconds)).ToString(CultureInfo.InvariantCulture);
			}

			return StatusCode(StatusCodes.Status429TooManyRequests, ToSecondFactorChallengeResponse(challenge, includeSentAt: true));
		}

		// An issued challenge must carry a code, a delivery address, an expiry and a method; a
		// missing value on any of them is treated as an invalid challenge.
		if (challenge.Status != CoreMultiFactorChallengeIssueStatus.Issued ||
			challenge.Code is null ||
			challenge.DeliveryAddress is null ||
			challenge.ExpiresAtUtc is null ||
			challenge.Method is null)
		{
			return Unauthorized("The verification challenge is invalid or expired.");
		}

		// The code is issued by the service before delivery is attempted, so a failed delivery
		// returns a 503 even though a new code exists.
		var delivered = await DeliverAuthenticationCodeAsync(challenge, cancellationToken: cancellationToken).ConfigureAwait(false);
		if (!delivered)
		{
			return Problem("The configured second-factor delivery channel is unavailable.", statusCode: 503);
		}

		return Ok(ToSecondFactorChallengeResponse(challenge, includeSentAt: true));
	}

	[Authorize]
	[HttpGet("mfa/methods")]
	public async Task<ActionResult<IReadOnlyList<AuthSecondFactorMethodSummary>>> ListSecondFactorMethods(CancellationToken cancellationToken = default)
	{
		// Each factor-management endpoint checks that the feature is enabled first, so a disabled
		// deployment answers 404 before any authentication check.
		if (!_multiFactorService.IsEnabled)
		{
			return NotFound();
		}

		var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
		if (user is null)
		{
			return Unauthorized();
		}

		var methods = await _multiFactorService.ListMethodsAsync(user.UserUid, cancellationToken).ConfigureAwait(false);
		return Ok(methods.Select(ToSecondFactorMethodSummary).ToList());
	}

	[Authorize]
	[HttpPost("mfa/totp/enrollment/start")]
	public async Task<ActionResult<AuthTotpEnrollmentStartResponse>> BeginTotpEnrollment(
		[FromBody] AuthTotpEnrollmentStartRequest request,
		CancellationToken cancellationToken = default)
	{
		if (!_multiFactorService.IsEnabled)
		{
			return NotFound();
		}

		// Starting enrollment needs only recent authentication, while regenerating codes and
		// deleting a factor below need recent strong authentication; a failed check returns 428.
		if (!HasRecentAuthentication())
		{
			return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent authentication is required.");
		}

		var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
		if (user is null)
		{
			return Unauthorized();
		}

		// The shared key and authenticator URI are returned for the client to register; the method
		// is activated only when the complete endpoint accepts a code from it.
		var enrollment = await _multiFactorService.BeginTotpEnrollmentAsync(user, request.DisplayName, cancellationToken).ConfigureAwait(false);
		return Ok(new AuthTotpEnrollmentStartResponse
		{
			MethodUid = enrollment.MethodUid.ToString("D"),
			SharedKey = enrollment.SharedKey,
			AuthenticatorUri = enrollment.AuthenticatorUri
		});
	}

	[Authorize]
	[HttpPost("mfa/totp/enrollment/complete")]
	public async Task<ActionResult<AuthMultiFactorOperationResponse>> CompleteTotpEnrollment(
		[FromBody] AuthTotpEnrollmentCompleteRequest request,
		CancellationToken cancellationToken = default)
	{
		if (!_multiFactorService.IsEnabled)
		{
			return NotFound();
		}

		if (!HasRecentAuthentication())
		{
			return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent authentication is required.");
		}

		// An unparseable or all-zero method id and a blank code are both rejected with one
		// combined error message.
		if (!Guid.TryParse(request.MethodUid, out var methodUid) || methodUid == Guid.Empty || string.IsNullOrWhiteSpace(request.Code))
		{
			return BadRequest(new AuthMultiFactorOperationResponse { Error = "methodUid and code are required." });
		}

		var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
		if (user is null)
		{
			return Unauthorized();
		}

		// A false result, treated as an invalid authenticator code, yields a 400 and no recovery
		// codes.
		var activated = await _multiFactorService.CompleteTotpEnrollmentAsync(user, methodUid, request.Code, cancellationToken).ConfigureAwait(false);
		if (!activated)
		{
			return BadRequest(new AuthMultiFactorOperationResponse { Error = "The authenticator code is invalid." });
		}

		// Recovery codes are generated right after activation and returned in this same response.
		var recoveryCodes = await _multiFactorService.RegenerateRecoveryCodesAsync(user, cancellationToken).ConfigureAwait(false);
		return Ok(new AuthMultiFactorOperationResponse
		{
			Succeeded = true,
			RecoveryCodes = recoveryCodes.ToList()
		});
	}

	[Authorize]
	[HttpPost("mfa/recovery-codes/regenerate")]
	public async Task<ActionResult<AuthRecoveryCodesResponse>> RegenerateRecoveryCodes(CancellationToken cancellationToken = default)
	{
		if (!_multiFactorService.IsEnabled)
		{
			return NotFound();
		}

		if (!HasRecentStrongAuthentication())
		{
			return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent strong authentication is required.");
		}

		var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
		if (user is null)
		{
			return Unauthorized();
		}

		var codes = await _multiFactorService.RegenerateRecoveryCodesAsync(user, cancellationToken).ConfigureAwait(false);
		// Regenerating codes also revokes the user's other sessions, tagged with this event key;
		// the revocation runs after the new codes are created.
		await RevokeOtherSessionsForUserAsync(user, "auth.mfa.sessions_revoked_after_recovery_code_change", cancellationToken).ConfigureAwait(false);
		return Ok(new AuthRecoveryCodesResponse { RecoveryCodes = codes.ToList() });
	}

	[Authorize]
	[HttpPost("mfa/methods/delete")]
	public async Task<ActionResult<AuthMultiFactorOperationResponse>> DeleteSecondFactorMethod(
		[FromBody] AuthMultiFactorMethodDeleteRequest request,
		CancellationToken cancellationToken = default)
	{
		if (!_multiFactorService.IsEnabled)
		{
			return NotFound();
		}

		if (!HasRecentStrongAuthentication())
		{
			return StatusCode(StatusCodes.Status428PreconditionRequired, "Recent strong authentication is required.");
		}

		if (!Guid.TryParse(request.MethodUid, out var methodUid) || methodUid == Guid.Empty)
		{
			return BadRequest(new AuthMultiFactorOperationResponse { Error = "methodUid is required." });
		}

		var user = await ResolveAuthenticatedIdentityUserAsync(cancellationToken).ConfigureAwait(false);
		if (user is null)
		{
			return Unauthorized();
		}

		// A false result from the service is reported as a 404 for the factor, and no sessions are
		// revoked in that case.
		var disabled = await _multiFactorService.DisableMethodAsync(user, methodUid, cancellationToken).ConfigureAwait(false);
		if (!disabled)
		{
			return NotFound(new AuthMultiFactorOperationResponse { Error = "The factor was not found." });
		}

		// Removing a factor revokes the user's other sessions under its own event key, distinct
		// from the one used for recovery-code changes.
		await RevokeOtherSessionsForUserAsync(user, "auth.mfa.sessions_revoked_after_factor_change", cancellationToken).ConfigureAwait(false);
		return Ok(new AuthMultiFactorOperationResponse { Succeeded = true });
	}

}
