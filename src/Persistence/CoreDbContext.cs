/*
 * Maps the Core tables for Entity Framework Core. Each entity set is exposed as a DbSet property,
 * and OnModelCreating sets each entity's primary key and adds the lookup indexes. Every key is
 * named explicitly because none of the key properties (UserUid, TenantId, ProductCode and the
 * rest) matches EF Core's Id or type-name-plus-Id convention. Related rows refer to each other
 * only through Guid columns, so relationships are not modelled.
 */
using Core.Persistence.Entities;
using Core.Persistence.Entities.Config;
using Core.Persistence.Entities.Iam;
using Microsoft.EntityFrameworkCore;

namespace Core.Persistence;

/// <summary>The one database context of Core.Api; the schema is created at start (EnsureCreated).</summary>
public class CoreDbContext : DbContext
{
    /// <summary>
    /// Receives the options built by the AddDbContext registration in Program, which selects the
    /// Npgsql provider.
    /// </summary>
    public CoreDbContext(DbContextOptions<CoreDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access. Declaring a DbSet here is also what
    /// brings that entity type into the model.
    /// </summary>
    public DbSet<IdentityUserEntity> IdentityUsers => Set<IdentityUserEntity>();
    public DbSet<CoreSessionEntity> CoreSessions => Set<CoreSessionEntity>();
    public DbSet<CoreConfigurationEntry> CoreConfigurationEntries => Set<CoreConfigurationEntry>();
    public DbSet<GrantEntity> Grants => Set<GrantEntity>();
    public DbSet<SecurityRoleEntity> SecurityRoles => Set<SecurityRoleEntity>();
    public DbSet<SecurityRoleAssignmentEntity> SecurityRoleAssignments => Set<SecurityRoleAssignmentEntity>();
    public DbSet<TenantMembershipEntity> TenantMemberships => Set<TenantMembershipEntity>();
    public DbSet<MasterTenantEntity> MasterTenants => Set<MasterTenantEntity>();
    public DbSet<ProductDefinitionEntity> ProductDefinitions => Set<ProductDefinitionEntity>();
    public DbSet<TenantEntity> Tenants => Set<TenantEntity>();
    public DbSet<SecondFactorMethodEntity> SecondFactorMethods => Set<SecondFactorMethodEntity>();
    public DbSet<RecoveryCodeEntity> RecoveryCodes => Set<RecoveryCodeEntity>();
    public DbSet<SecondFactorChallengeEntity> SecondFactorChallenges => Set<SecondFactorChallengeEntity>();
    public DbSet<PasskeyCredentialEntity> PasskeyCredentials => Set<PasskeyCredentialEntity>();

    /// <summary>
    /// Only keys and indexes are configured; column types and nullability follow the property
    /// types.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<IdentityUserEntity>().HasKey(e => e.UserUid);
        modelBuilder.Entity<CoreSessionEntity>().HasKey(e => e.SessionUid);
        // This index is non-unique, and the column is nullable. Many sessions may have no refresh
        // token, and a session can be found by the hash of its refresh token.
        modelBuilder.Entity<CoreSessionEntity>().HasIndex(e => e.RefreshTokenHash);
        modelBuilder.Entity<CoreConfigurationEntry>().HasKey(e => e.EntryUid);
        modelBuilder.Entity<GrantEntity>().HasKey(e => e.GrantUid);
        modelBuilder.Entity<SecurityRoleEntity>().HasKey(e => e.RoleUid);
        modelBuilder.Entity<SecurityRoleAssignmentEntity>().HasKey(e => e.AssignmentUid);
        modelBuilder.Entity<TenantMembershipEntity>().HasKey(e => e.MembershipUid);
        modelBuilder.Entity<MasterTenantEntity>().HasKey(e => e.TenantUid);
        // ProductCode is a natural string key, so a product defined with the default empty code
        // takes the empty-string key.
        modelBuilder.Entity<ProductDefinitionEntity>().HasKey(e => e.ProductCode);
        modelBuilder.Entity<TenantEntity>().HasKey(e => e.TenantId);
        modelBuilder.Entity<SecondFactorMethodEntity>().HasKey(e => e.MethodUid);
        modelBuilder.Entity<RecoveryCodeEntity>().HasKey(e => e.RecoveryCodeUid);
        modelBuilder.Entity<SecondFactorChallengeEntity>().HasKey(e => e.ChallengeUid);
        // Unique, so inserting a second challenge with the same token hash fails on save.
        modelBuilder.Entity<SecondFactorChallengeEntity>().HasIndex(e => e.TransactionTokenHash).IsUnique();
        modelBuilder.Entity<PasskeyCredentialEntity>().HasKey(e => e.CredentialUid);
        // Unique over the raw credential id bytes, so registering the same authenticator
        // credential twice fails on save.
        modelBuilder.Entity<PasskeyCredentialEntity>().HasIndex(e => e.CredentialId).IsUnique();
    }
}
