using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Core.Api.Controllers.Extensions;

/// <summary>
/// Extension methods for user type authorization in HttpContext
/// </summary>
public static class UserTypeAuthorizationExtensions
{
    /// <summary>
    /// Gets the user type from the user claims
    /// </summary>
    public static string? GetUserType(this HttpContext context)
    {
        return context.User.FindFirst("UserType")?.Value;
    }

    /// <summary>
    /// Gets the tenant ID from the user claims
    /// </summary>
    public static int? GetTenantId(this HttpContext context)
    {
        var tenantIdClaim = context.User.FindFirst("TenantId");
        // A missing or non-numeric TenantId claim gives null instead of throwing.
        return tenantIdClaim != null && int.TryParse(tenantIdClaim.Value, out var tenantId)
            ? tenantId
            : null;
    }

    /// <summary>
    /// Gets the user ID from the user claims
    /// </summary>
    public static int? GetUserId(this HttpContext context)
    {
        var userIdClaim = context.User.FindFirst(ClaimTypes.NameIdentifier);
        return userIdClaim != null && int.TryParse(userIdClaim.Value, out var userId)
            ? userId
            : null;
    }

    /// <summary>
    /// Checks if the current user has any of the specified user types
    /// </summary>
    public static bool HasUserType(this HttpContext context, params string[] allowedUserTypes)
    {
        var userType = context.GetUserType();
        // The match is ordinal and case-sensitive, unlike the role and permission checks in the
        // claims middleware.
        return userType != null && allowedUserTypes.Contains(userType);
    }
}

/// <summary>
/// Authorization requirement that validates user type claims
/// </summary>
public class UserTypeRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// Creates a new user type requirement
    /// </summary>
    /// <param name="allowedUserTypes">Array of allowed user types</param>
    public UserTypeRequirement(params string[] allowedUserTypes)
    {
        // An empty list means no user type can satisfy this requirement.
        AllowedUserTypes = allowedUserTypes;
    }

    /// <summary>
    /// Gets the array of allowed user types
    /// </summary>
    public string[] AllowedUserTypes { get; }
}

/// <summary>
/// Authorization handler that validates user type claims
/// </summary>
public class UserTypeAuthorizationHandler : AuthorizationHandler<UserTypeRequirement>
{
    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        UserTypeRequirement requirement)
    {
        // Only the first "UserType" claim is considered, even if the user has several.
        var userTypeClaim = context.User.FindFirst("UserType");

        if (userTypeClaim != null && requirement.AllowedUserTypes.Contains(userTypeClaim.Value))
        {
            context.Succeed(requirement);
        }
        else
        {
            // Fail() makes the whole policy fail, even if another handler succeeds for the same
            // requirement.
            context.Fail();
        }

        return Task.CompletedTask;
    }
}
