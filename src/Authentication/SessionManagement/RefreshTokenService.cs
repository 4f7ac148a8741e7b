/*
 * Generates refresh tokens from 32 random bytes encoded as 43 base64url characters, and hashes
 * them with SHA-256 to 64 lower-case hex characters for storage. The lifetime follows
 * RefreshTokenDays on each read, 14 days by default.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;

namespace Core.Authentication.SessionManagement;

public sealed class RefreshTokenService : IRefreshTokenService
{
    private readonly IOptionsMonitor<JwtSettings> _settings;

    public RefreshTokenService(IOptionsMonitor<JwtSettings> settings)
    {
        _settings = settings;
    }

    public TimeSpan RefreshTokenLifetime => TimeSpan.FromDays(_settings.CurrentValue.RefreshTokenDays);

    /// <summary>
    /// A new random value on each call; nothing about it is stored here.
    /// </summary>
    public string GenerateRefreshToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    public string HashRefreshToken(string refreshToken)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken)));
}
