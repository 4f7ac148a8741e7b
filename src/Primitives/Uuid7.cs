namespace Core.Primitives;

/// <summary>A Core identifier (UUID, version 7 when minted here) as the services take it.</summary>
public readonly record struct Uuid7(Guid Value)
{
    public static Uuid7 New() => new(Guid.CreateVersion7());

    public static Uuid7 From(Guid value) => new(value);

    /// <summary>An absent id becomes <see cref="Guid.Empty"/>, which names no tenant or user.</summary>
    public static Uuid7 From(Guid? value) => new(value ?? Guid.Empty);

    public override string ToString() => Value.ToString("D");
}
