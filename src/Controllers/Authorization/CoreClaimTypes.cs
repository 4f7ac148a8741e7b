using System.Security.Claims;

namespace Core.Api.Controllers.Authorization;

/// <summary>Claim types older Core tokens carry, read after the broker's own names.</summary>
public static class CoreClaimTypes
{
    public static readonly string[] LegacyUserIdClaims = [ClaimTypes.NameIdentifier, "sub", "UserId", "uid"];

    public static readonly string[] LegacyRoleClaims = [ClaimTypes.Role, "role", "Role"];
}
