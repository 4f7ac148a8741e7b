/*
 * Extracts a flat permission list from JSON that may be a string, an array, or objects nesting
 * either, walking it recursively. AddPermissions dispatches on the element kind, and
 * AddObjectPermissions reads only recognized property names. AddPermissionValue splits each string
 * into tokens gathered in one shared set. For example, {"permissions":["a.read",{"key":"b.write
 * c.read"}]} yields a.read, b.write and c.read.
 */
using System.Text.Json;

namespace Core.Api.Controllers.Authorization;

public static class CoreRolePermissionClaims
{
    private static readonly string[] PermissionPropertyNames =
    [
        "permission",
        "permissionCode",
        "permissionKey",
        "scope",
        "key",
        "value"
    ];

    private static readonly string[] PermissionCollectionPropertyNames =
    [
        "permissions",
        "permissionCodes",
        "permissionKeys",
        "scopes"
    ];

    public static IReadOnlyList<string> ParsePermissionsJson(string? permissionsJson)
    {
        if (string.IsNullOrWhiteSpace(permissionsJson))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var document = JsonDocument.Parse(permissionsJson);
            // The set sorts and drops case-insensitive duplicates, keeping the first spelling
            // added.
            var permissions = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            AddPermissions(document.RootElement, permissions);
            return permissions.ToArray();
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list instead of an exception.
            return Array.Empty<string>();
        }
    }

    private static void AddPermissions(JsonElement element, ISet<string> permissions)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                AddPermissionValue(element.GetString(), permissions);
                break;

            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    AddPermissions(item, permissions);
                }
                break;

            case JsonValueKind.Object:
                AddObjectPermissions(element, permissions);
                break;
        }
    }

    private static void AddObjectPermissions(JsonElement element, ISet<string> permissions)
    {
        foreach (var property in element.EnumerateObject())
        {
            // Single-value names accept only a string, and any other value under them is ignored.
            // Collection names recurse, so they accept any shape.
            if (PermissionPropertyNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            {
                AddPermissionValue(
                    property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null,
                    permissions);
                continue;
            }

            if (PermissionCollectionPropertyNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            {
                AddPermissions(property.Value, permissions);
            }
        }
    }

    private static void AddPermissionValue(string? value, ISet<string> permissions)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // One string may hold several permissions separated by whitespace, commas or semicolons,
        // e.g. "a; b,c" gives a, b and c.
        var segments = value.Split([' ', ',', ';', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var segment in segments)
        {
            permissions.Add(segment);
        }
    }
}
