using Core.Api.Controllers.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Core.Api.Example;

/// <summary>The example's own data, in a database of its own (connection string "Example").</summary>
public sealed class ExampleDbContext : DbContext
{
    public ExampleDbContext(DbContextOptions<ExampleDbContext> options)
        : base(options)
    {
    }

    public DbSet<ExampleNote> Notes => Set<ExampleNote>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var note = modelBuilder.Entity<ExampleNote>();
        note.HasKey(e => e.Id);
        note.ConfigureUtcTimestamps();

    }
}

/// <summary>An entity stamped with UTC creation and update times (SetUtcTimestamps).</summary>
public sealed class ExampleNote
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
