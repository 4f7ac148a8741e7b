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

        // ConfigureUtcTimestamps keeps the columns 'timestamp without time zone', to which Npgsql will not write a
        // DateTime of Kind Utc: the UTC values are stored as they are and read back as UTC.
        foreach (var name in new[] { nameof(ExampleNote.CreatedAt), nameof(ExampleNote.UpdatedAt) })
        {
            note.Property<DateTime>(name).HasConversion(
                value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified),
                value => DateTime.SpecifyKind(value, DateTimeKind.Utc));
        }
    }
}

/// <summary>An entity stamped with UTC creation and update times (SetUtcTimestamps).</summary>
public sealed class ExampleNote
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
