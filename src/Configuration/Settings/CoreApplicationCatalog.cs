using Core.Primitives;

namespace Core.Configuration.Settings;

public sealed record CoreProduct(string ProductCode);

/// <summary>The products this API knows, and the product and tenant it serves by default.</summary>
public static class CoreApplicationCatalog
{
    public const string CoreProductCode = "core";

    /// <summary>The product this API signs in for.</summary>
    public const string ProductCode = CoreProductCode;

    public static IReadOnlyList<CoreProduct> Products { get; } = [new(CoreProductCode)];

    /// <summary>The tenant slug set for this deployment (CORE_TENANT_SLUG), else the platform tenant's.</summary>
    public static string ConfiguredTenantSlug()
        => Environment.GetEnvironmentVariable("CORE_TENANT_SLUG")?.Trim().ToLowerInvariant() is { Length: > 0 } slug
            ? slug
            : PrimitiveDefaults.CoreTenantSlug;
}
