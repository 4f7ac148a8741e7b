/*
 * Normalizes identity-provider names and value lists for comparison by trimming and lowercasing.
 * NormalizeProvider also folds "azuread", "microsoftentra" and "microsoft-entra" into
 * "microsoft-entra" and returns null for blank input. NormalizeValues drops blanks and duplicates
 * and turns null into an empty array.
 */
namespace Core.Api.Controllers.Authorization;

public static class CoreExternalIdentityPermissionResolver
{
    public static string? NormalizeProvider(string? provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            return null;
        }

        var normalized = provider.Trim().ToLowerInvariant();
        return normalized is "azuread" or "microsoftentra" or "microsoft-entra"
            ? "microsoft-entra"
            : normalized;
    }

    public static string[] NormalizeValues(IEnumerable<string>? values)
        => values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
        ?? [];
}
