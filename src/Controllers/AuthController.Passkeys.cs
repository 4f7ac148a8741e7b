/*
 * Passkey helpers: fetch the optional passkey service, which is null when not registered, and
 * shape a challenge into its response with a UTC expiry.
 */
using Core.Authentication.Passkeys;
using Core.Contracts;

namespace Core.Api.Controllers;

public partial class AuthController
{
    private CorePasskeyService? ResolvePasskeyService() => HttpContext.RequestServices.GetService<CorePasskeyService>();

    private static PasskeyChallengeResponse ToChallengeResponse(PasskeyChallenge challenge) => new()
    {
        TransactionToken = challenge.TransactionToken,
        OptionsJson = challenge.OptionsJson,
        ExpiresAtUtc = challenge.ExpiresAtUtc.UtcDateTime.ToString("O")
    };
}
