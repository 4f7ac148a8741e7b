using System.Linq.Expressions;
using Core.Persistence.Entities;

namespace Core.Data.Access;

/// <summary>Whether a user may start in a tenant context through an active membership.</summary>
public static class TenantMembershipAccess
{
    /// <summary>Memberships that let the user start in the tenant; any of the user's tenants when none is named.</summary>
    public static Expression<Func<TenantMembershipEntity, bool>> CanUseInitialTenantContext(Guid? tenantUid, Guid userUid)
        => membership => membership.UserUid == userUid
            && membership.IsActive
            && (tenantUid == null || membership.TenantUid == tenantUid);

    /// <summary>A membership's tenant is usable as an initial context only when both the tenant and the user are named.</summary>
    public static bool CanUseInitialTenantContext(Guid tenantUid, Guid userUid)
        => tenantUid != Guid.Empty && userUid != Guid.Empty;
}
