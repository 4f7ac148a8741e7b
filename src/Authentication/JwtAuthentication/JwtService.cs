/*
 * Signs and validates HS256 JWTs using JwtSettings, which it reads through IOptionsMonitor on each
 * call, so the issuer, audience, key and lifetime follow configuration reloads. CreateAccessToken
 * and CreateValidationParameters derive the same symmetric key from the UTF-8 bytes of SigningKey.
 * A token minted here therefore passes the parameters built here for as long as the settings are
 * unchanged.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Core.Authentication.JwtAuthentication;

public sealed class JwtService : IJwtService
{
    private readonly IOptionsMonitor<JwtSettings> _settings;

    public JwtService(IOptionsMonitor<JwtSettings> settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Only reports the lifetime, for example 15 minutes for the default AccessTokenMinutes;
    /// CreateAccessToken takes its expiry from the caller.
    /// </summary>
    public TimeSpan AccessTokenLifetime => TimeSpan.FromMinutes(_settings.CurrentValue.AccessTokenMinutes);

    public string CreateAccessToken(IEnumerable<Claim> claims, DateTime issuedAtUtc, DateTime expiresAtUtc)
    {
        // Read once, so every field of the token comes from a single settings snapshot.
        var settings = _settings.CurrentValue;
        var token = new JwtSecurityToken(
            settings.Issuer,
            settings.Audience,
            claims,
            notBefore: issuedAtUtc,
            expires: expiresAtUtc,
            signingCredentials: new SigningCredentials(SigningKey(settings), SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public TokenValidationParameters CreateValidationParameters()
    {
        var settings = _settings.CurrentValue;
        // With ClockSkew at 30 seconds, a token that expires at 12:00:00 is still accepted until
        // 12:00:30; ValidAlgorithms accepts HS256 and nothing else.
        return new TokenValidationParameters
        {
            ValidIssuer = settings.Issuer,
            ValidAudience = settings.Audience,
            IssuerSigningKey = SigningKey(settings),
            ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateIssuerSigningKey = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(30),
            NameClaimType = "sub",
            RoleClaimType = "roles"
        };
    }

    /// <summary>
    /// Key length follows the string's UTF-8 encoding, so a 32-character ASCII key gives 32 bytes,
    /// which is 256 bits.
    /// </summary>
    private static SymmetricSecurityKey SigningKey(JwtSettings settings) => new(Encoding.UTF8.GetBytes(settings.SigningKey));
}
