namespace Core.Primitives;

public static class PrimitiveDefaults
{
    /// <summary>The slug of the platform's own tenant.</summary>
    public const string CoreTenantSlug = "core";
}

public static class TenantContext
{
    /// <summary>The platform account tenant, which holds the platform-wide (staff) roles.</summary>
    public static readonly Guid AccountTenant = new("00000000-0000-7000-8000-000000000001");
}

/// <summary>
/// Constants are copied into callers at compile time, so changing one needs every referencing
/// assembly rebuilt.
/// </summary>
public static class CoreSecurityCatalog
{
    public const string StaffRoleCode = "core.staff";
    public const string TenantAdminRoleCode = "core.tenant_admin";
}
