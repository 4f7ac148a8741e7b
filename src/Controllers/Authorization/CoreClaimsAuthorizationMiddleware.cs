/*
 * Turns a signed-in caller's claims into one CoreClaimsPayload and checks it against every
 * CoreAuthorizeAttribute on the matched endpoint. InvokeAsync builds the payload once through
 * FromPrincipal, then runs FindMissing for each attribute and stops at the first failure.
 * FromPrincipal merges several claim-type spellings through FindFirst and FindAll, so the checks
 * compare against deduplicated, case-insensitive lists rather than raw claims.
 */
using System.Security.Claims;

namespace Core.Api.Controllers.Authorization;

public sealed class AuthorizationErrorResponse
{
    public string Error { get; set; } = string.Empty;
}

public sealed class CoreClaimsPayload
{
    public string UserId { get; init; } = string.Empty;
    public string? CustomerId { get; init; }
    public IReadOnlyList<string> TenantIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Attributes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Division { get; init; }
    public string? ProductArea { get; init; }
    public string? LlcId { get; init; }
    public string? PropertyId { get; init; }

    public static CoreClaimsPayload FromPrincipal(ClaimsPrincipal principal)
    {
        // Legacy claim types are tried only when "user_id" is absent or blank, and an empty
        // string, not null, marks a missing user.
        var userId = FindFirst(principal, "user_id")
                  ?? FindFirst(principal, CoreClaimTypes.LegacyUserIdClaims)
                  ?? string.Empty;

        // Values from all four spellings land in one deduplicated list, so a token carrying both
        // "tenant_id" and "TenantId" with the same value yields it once.
        var tenantIds = FindAll(
            principal,
            "tenant_id",
            "tenant_ids",
            "TenantId",
            "tenant_uid");

        var roles = FindAll(principal, "roles")
            .Concat(FindAll(principal, CoreClaimTypes.LegacyRoleClaims))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each token of a space-separated scope counts as a permission: "orders.read orders.write"
        // adds two.
        var permissions = FindAll(principal, "permissions")
            .Concat(FindAll(principal, "scope").SelectMany(scope => scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A claim typed "abac:<key>" becomes an attribute keyed without the five-character prefix.
        // When a key repeats, the first claim's value wins, and lookups ignore case.
        var attributes = principal.Claims
            .Where(c => c.Type.StartsWith("abac:", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Type[5..], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First().Value,
                StringComparer.OrdinalIgnoreCase);

        var division = FindFirst(principal, "division");
        var productArea = FindFirst(principal, "product_area");
        var llcId = FindFirst(principal, "llc_id");
        var propertyId = FindFirst(principal, "property_id");

        // These run after the abac dictionary is built, so a non-blank plain "division" claim
        // overwrites an "abac:division" value.
        AddAttributeIfPresent("division", division);
        AddAttributeIfPresent("product_area", productArea);
        AddAttributeIfPresent("llc_id", llcId);
        AddAttributeIfPresent("property_id", propertyId);

        return new CoreClaimsPayload
        {
            UserId = userId,
            CustomerId = FindFirst(principal, "customer_id"),
            TenantIds = tenantIds,
            Roles = roles,
            Permissions = permissions,
            Division = division,
            ProductArea = productArea,
            LlcId = llcId,
            PropertyId = propertyId,
            Attributes = attributes
        };

        void AddAttributeIfPresent(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                attributes[key] = value;
            }
        }
    }

    /// <summary>
    /// Returns the first non-blank value across the types, in order, or null. Only the first claim
    /// of each type is read, so a blank first claim moves on to the next type.
    /// </summary>
    internal static string? FindFirst(ClaimsPrincipal p, params string[] claimTypes)
    {
        foreach (var type in claimTypes)
        {
            var v = p.FindFirst(type)?.Value;
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }

        return null;
    }

    /// <summary>
    /// Type names match case-insensitively. Duplicate values collapse case-insensitively, and the
    /// first spelling is kept.
    /// </summary>
    internal static IReadOnlyList<string> FindAll(ClaimsPrincipal p, params string[] claimTypes)
    {
        var values = new List<string>();

        foreach (var type in claimTypes)
        {
            values.AddRange(p.Claims
                .Where(c => string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(c.Value))
                .Select(c => c.Value));
        }

        return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>
/// Enforces the endpoint's <see cref="CoreAuthorizeAttribute"/> metadata against the caller's claims:
/// 401 when not signed in, 403 with <see cref="AuthorizationErrorResponse"/> when a permission, role or attribute is missing.
/// </summary>
public sealed class CoreClaimsAuthorizationMiddleware
{
    private readonly RequestDelegate _next;

    public CoreClaimsAuthorizationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // AllowMultiple and Inherited let class- and method-level attributes all appear here. If
        // there is no endpoint or no attribute, no check is made.
        var requirements = context.GetEndpoint()?.Metadata.GetOrderedMetadata<CoreAuthorizeAttribute>();
        if (requirements is null || requirements.Count == 0)
        {
            await _next(context);
            return;
        }

        // Sends a bare 401 and skips the rest of the pipeline.
        if (context.User.Identity?.IsAuthenticated != true)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var payload = CoreClaimsPayload.FromPrincipal(context.User);
        foreach (var requirement in requirements)
        {
            var error = FindMissing(requirement, payload);
            if (error is not null)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new AuthorizationErrorResponse { Error = error });
                return;
            }
        }

        await _next(context);
    }

    /// <summary>
    /// Checks permission, then role, then attribute, and reports only the first that fails. Blank
    /// fields are not required, so an empty attribute demands only sign-in. The attribute key must
    /// exist, and its value must match case-insensitively when AttributeValue is set. For example,
    /// key "division" with a null AttributeValue passes for any non-blank division.
    /// </summary>
    private static string? FindMissing(CoreAuthorizeAttribute requirement, CoreClaimsPayload payload)
    {
        if (!string.IsNullOrWhiteSpace(requirement.Permission)
            && !payload.Permissions.Contains(requirement.Permission, StringComparer.OrdinalIgnoreCase))
        {
            return $"Missing permission '{requirement.Permission}'.";
        }

        if (!string.IsNullOrWhiteSpace(requirement.Role)
            && !payload.Roles.Contains(requirement.Role, StringComparer.OrdinalIgnoreCase))
        {
            return $"Missing role '{requirement.Role}'.";
        }

        if (!string.IsNullOrWhiteSpace(requirement.AttributeKey)
            && (!payload.Attributes.TryGetValue(requirement.AttributeKey, out var value)
                || (requirement.AttributeValue is not null
                    && !string.Equals(value, requirement.AttributeValue, StringComparison.OrdinalIgnoreCase))))
        {
            return $"Missing attribute '{requirement.AttributeKey}'.";
        }

        return null;
    }
}
