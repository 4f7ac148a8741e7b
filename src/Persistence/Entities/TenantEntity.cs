/*
 * Tenant record keyed by TenantId, with optional code and name.
 */
namespace Core.Persistence.Entities.Iam;

public class TenantEntity
{
    public Guid TenantId { get; set; }
    public string? TenantCode { get; set; }
    public string? DisplayName { get; set; }
    public bool IsActive { get; set; }
}
