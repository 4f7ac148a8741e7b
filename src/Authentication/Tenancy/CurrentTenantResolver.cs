/*
 * Resolves tenants for the API-key filters from CoreDbContext. A uid resolves only when an active
 * tenant row with that id exists, and the result is a Tenant carrying just the uid string. The
 * services API key maps to the platform tenant: the key is compared with
 * CoreApiOptions.ServicesApiKey, Auth:PlatformTenantUid is parsed, and that uid then goes through
 * the same active-tenant lookup, so an inactive platform tenant also yields null.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Api;
using Core.Api.Controllers;
using Core.Contracts;
using Core.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Core.Authentication.Tenancy;

/// <summary>
/// Tenants for the API-key filters: an active tenant by uid, and the platform tenant (Auth:PlatformTenantUid)
/// for the services API key of <see cref="CoreApiOptions"/>.
/// </summary>
public sealed class CurrentTenantResolver : ICurrentTenantResolver
{
    private readonly CoreDbContext _dbContext;
    private readonly IOptionsMonitor<CoreApiOptions> _options;
    private readonly IConfiguration _configuration;

    public CurrentTenantResolver(CoreDbContext dbContext, IOptionsMonitor<CoreApiOptions> options, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _options = options;
        _configuration = configuration;
    }

    public async Task<Tenant?> GetTenantByUidAsync(Guid tenantUid, CancellationToken cancellationToken)
    {
        var exists = await _dbContext.Tenants
            .AsNoTracking()
            .AnyAsync(tenant => tenant.TenantId == tenantUid && tenant.IsActive, cancellationToken)
            .ConfigureAwait(false);
        // Uid in "D" form, so the string matches whatever the caller passed in.
        return exists ? new Tenant { Uid = tenantUid.ToString("D") } : null;
    }

    public Task<Tenant?> GetTenantByApiKeyAsync(string apiKey, CancellationToken cancellationToken)
    {
        var servicesApiKey = _options.CurrentValue.ServicesApiKey;
        // A blank configured key never matches anything. FixedTimeEquals compares equal-length
        // byte arrays in constant time, and if any of the three checks fails the method returns
        // null without querying the database.
        if (string.IsNullOrWhiteSpace(servicesApiKey)
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(apiKey), Encoding.UTF8.GetBytes(servicesApiKey))
            || !Guid.TryParse(_configuration["Auth:PlatformTenantUid"], out var platformTenantUid))
        {
            return Task.FromResult<Tenant?>(null);
        }

        return GetTenantByUidAsync(platformTenantUid, cancellationToken);
    }
}
