using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Core.Authentication;

/// <summary>The broker's token settings (section "Jwt" of appsettings.json).</summary>
public sealed class JwtSettings
{
    public const string SectionName = "Jwt";

    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string SigningKey { get; set; } = string.Empty;
    public int AccessTokenMinutes { get; set; } = 15;
    public int RefreshTokenDays { get; set; } = 14;
}

/// <summary>Mints and describes the broker's HS256 access tokens.</summary>
public interface IJwtService
{
    TimeSpan AccessTokenLifetime { get; }

    string CreateAccessToken(IEnumerable<Claim> claims, DateTime issuedAtUtc, DateTime expiresAtUtc);

    /// <summary>What a broker-signed token must satisfy: signing key, issuer, audience and lifetime.</summary>
    TokenValidationParameters CreateValidationParameters();
}

/// <summary>Makes opaque refresh tokens; only their hashes are stored.</summary>
public interface IRefreshTokenService
{
    TimeSpan RefreshTokenLifetime { get; }

    string GenerateRefreshToken();

    /// <summary>SHA-256 of the token, lower-case hex.</summary>
    string HashRefreshToken(string refreshToken);
}
