using Core.Authentication;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Core.Api.Security;

/// <summary>
/// Validates app access tokens: JWTs signed with the broker's signing key (issuer, audience and lifetime checked)
/// that carry the caller's API key in their api_key claim.
/// </summary>
public sealed class AppAccessTokenService : IAppAccessTokenService
{
    private readonly IJwtService _jwtService;

    public AppAccessTokenService(IJwtService jwtService)
    {
        _jwtService = jwtService;
    }

    public AppAccessToken? ValidateToken(string token)
    {
        var result = new JsonWebTokenHandler().ValidateTokenAsync(token, _jwtService.CreateValidationParameters()).GetAwaiter().GetResult();
        return result.IsValid && result.Claims.TryGetValue("api_key", out var apiKey) && apiKey is string { Length: > 0 } value
            ? new AppAccessToken { ApiKey = value }
            : null;
    }
}
