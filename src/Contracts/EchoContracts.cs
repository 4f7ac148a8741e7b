namespace Core.Contracts;

/// <summary>
/// Echo diagnostics request. Binary form (application/x-core-binary): the fields in declaration order written
/// with <see cref="BinaryWriter"/> primitives; a nullable string is preceded by a presence flag (bool).
/// </summary>
public sealed class EchoRequest
{
    public string? Message { get; set; }
    public string? CorrelationString { get; set; }
    public bool DoMirror { get; set; }
    public int NumberOfResponsesToReturn { get; set; }
    public int DelayInMilliseconds { get; set; }
    public bool GenerateError { get; set; }

    public static EchoRequest ParseFrom(BinaryReader reader) => new()
    {
        Message = BinaryFields.ReadNullableString(reader),
        CorrelationString = BinaryFields.ReadNullableString(reader),
        DoMirror = reader.ReadBoolean(),
        NumberOfResponsesToReturn = reader.ReadInt32(),
        DelayInMilliseconds = reader.ReadInt32(),
        GenerateError = reader.ReadBoolean()
    };
}

/// <summary>
/// Echo diagnostics response. Binary form: the fields in declaration order written with <see cref="BinaryWriter"/>
/// primitives; a nullable string is preceded by a presence flag (bool).
/// </summary>
public sealed class EchoResponse
{
    public string Message { get; set; } = string.Empty;
    public string? CorrelationString { get; set; }
    public string ServerDateTimeUtc { get; set; } = string.Empty;

    public void WriteTo(BinaryWriter writer)
    {
        writer.Write(Message);
        BinaryFields.WriteNullableString(writer, CorrelationString);
        writer.Write(ServerDateTimeUtc);
    }
}

internal static class BinaryFields
{
    public static string? ReadNullableString(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;

    public static void WriteNullableString(BinaryWriter writer, string? value)
    {
        writer.Write(value is not null);
        if (value is not null)
        {
            writer.Write(value);
        }
    }
}
