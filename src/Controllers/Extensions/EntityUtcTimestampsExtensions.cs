/*
 * Maps CreatedAt and UpdatedAt to zone-less timestamp columns that hold UTC, and stamps both on
 * entities through reflection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Core.Api.Controllers.Extensions;

public static class EntityUtcTimestampsExtensions
{
    /// <summary>
    /// CreatedAt is required and UpdatedAt optional. Both values read back with DateTimeKind.Utc.
    /// </summary>
    public static void ConfigureUtcTimestamps<TEntity>(this EntityTypeBuilder<TEntity> builder)
        where TEntity : class
    {
        builder.Property<DateTime>("CreatedAt")
            .HasColumnType("timestamp without time zone")
            .HasConversion(UtcWithoutZone)
            .IsRequired();

        builder.Property<DateTime>("UpdatedAt")
            .HasColumnType("timestamp without time zone")
            .HasConversion(UtcWithoutZone);
    }

    // Npgsql writes only unspecified-kind values to "timestamp without time zone": the UTC value is stored as it is
    // and read back as UTC.
    private static readonly ValueConverter<DateTime, DateTime> UtcWithoutZone = new(
        value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified),
        value => DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Reflects on the static type TEntity, so the declared type of the variable decides which
    /// properties are found.
    /// </summary>
    public static void SetUtcTimestamps<TEntity>(this TEntity entity)
        where TEntity : class
    {
        var type = typeof(TEntity);
        var now = DateTime.UtcNow;

        var createdAtProperty = type.GetProperty("CreatedAt");
        // CreatedAt is set only while it holds default(DateTime). A null nullable property is
        // skipped because its boxed value is not a DateTime.
        if (createdAtProperty?.GetValue(entity) is DateTime createdAt && createdAt == default)
        {
            createdAtProperty.SetValue(entity, now);
        }

        var updatedAtProperty = type.GetProperty("UpdatedAt");
        // UpdatedAt is overwritten on every call with the same instant used for CreatedAt.
        if (updatedAtProperty?.GetValue(entity) is DateTime)
        {
            updatedAtProperty.SetValue(entity, now);
        }
    }
}
