/*
 * Picks the OpenAPI tag name for an API description. Controller actions use a declared tag on the
 * method, then on the controller class, then the route's controller value, then the controller
 * name. Other endpoints try tag metadata, then fixed path rules for health-style routes, then the
 * area segment after "api/", then the route's controller value, and finally "Endpoints". Tag
 * attributes are matched by type name through reflection rather than by a compile-time type.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Core.Api.Swagger;

/// <summary>
/// Resolves stable OpenAPI tag/group names for gateway Swagger UI (controllers and common minimal API patterns).
/// </summary>
public static class PublicApiSwaggerTagResolver
{
    public static string ResolveTag(ApiDescription apiDescription)
    {
        if (apiDescription.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
        {
            // Method attributes are checked before class attributes, so a tag on the action
            // overrides one on its controller.
            var declaredTag = GetDeclaredTag(controllerActionDescriptor.MethodInfo.GetCustomAttributes(true))
                ?? GetDeclaredTag(controllerActionDescriptor.ControllerTypeInfo.GetCustomAttributes(true));
            if (!string.IsNullOrWhiteSpace(declaredTag))
            {
                return declaredTag;
            }

            if (apiDescription.ActionDescriptor.RouteValues.TryGetValue("controller", out var controllerName)
                && !string.IsNullOrWhiteSpace(controllerName))
            {
                return controllerName;
            }

            return controllerActionDescriptor.ControllerName;
        }

        var minimalTag = TryGetMinimalApiTagFromMetadata(apiDescription.ActionDescriptor);
        if (!string.IsNullOrWhiteSpace(minimalTag))
        {
            return minimalTag;
        }

        // Trailing slashes are trimmed so "health/" matches like "health"; comparisons ignore
        // case.
        var path = (apiDescription.RelativePath ?? string.Empty).TrimEnd('/');
        if (path.Equals("livez", StringComparison.OrdinalIgnoreCase)
            || path.Equals("readyz", StringComparison.OrdinalIgnoreCase)
            || path.Equals("health", StringComparison.OrdinalIgnoreCase))
        {
            return "Health";
        }

        if (path.Equals("echo", StringComparison.OrdinalIgnoreCase))
        {
            return "Health";
        }

        if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
        {
            // For "api/orders/{id}" the segments are "api", "orders" and "{id}", giving "Orders";
            // a path with only the "api" segment falls through.
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2)
            {
                return HumanizeApiAreaSegment(segments[1]);
            }
        }

        if (apiDescription.ActionDescriptor.RouteValues.TryGetValue("controller", out var fallbackController)
            && !string.IsNullOrWhiteSpace(fallbackController))
        {
            return fallbackController;
        }

        return "Endpoints";
    }

    private static string HumanizeApiAreaSegment(string segment)
    {
        if (string.IsNullOrEmpty(segment))
        {
            return "Endpoints";
        }

        if (segment.Equals("echo", StringComparison.OrdinalIgnoreCase))
        {
            return "Health";
        }

        // Known lowercase segments map to fixed casings and must match exactly; any other segment
        // gets only its first letter uppercased, so "billing" becomes "Billing".
        return segment switch
        {
            "portawhere" => "PortaWhere",
            "rentalrunner" => "RentalRunner",
            "condorunner" => "CondoRunner",
            "wastewhere" => "WasteWhere",
            "scrapwhere" => "ScrapWhere",
            "utilityrunner" => "UtilityRunner",
            "loyaltyrunner" => "LoyaltyRunner",
            "synergytransportationsuite" => "SynergyTransportationSuite",
            "timbertophouse" => "TimbertopHouse",
            "blueoasishouse" => "BlueOasisHouse",
            _ => char.ToUpperInvariant(segment[0]) + segment[1..]
        };
    }

    /// <summary>
    /// Any metadata object whose type is named "TagsAttribute" and exposes a string sequence Tags
    /// counts; the first non-blank tag of the first such object that has one is returned.
    /// </summary>
    private static string? TryGetMinimalApiTagFromMetadata(ActionDescriptor descriptor)
    {
        foreach (var metadata in descriptor.EndpointMetadata)
        {
            var metadataType = metadata.GetType();
            if (!string.Equals(metadataType.Name, "TagsAttribute", StringComparison.Ordinal))
            {
                continue;
            }

            if (metadataType.GetProperty("Tags")?.GetValue(metadata) is IEnumerable<string> tags)
            {
                var firstTag = tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                if (!string.IsNullOrWhiteSpace(firstTag))
                {
                    return firstTag;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Same matching rule as the metadata lookup, applied to reflected attributes; returns null
    /// when no attribute yields a non-blank tag.
    /// </summary>
    private static string? GetDeclaredTag(IEnumerable<object> attributes)
    {
        foreach (var attribute in attributes)
        {
            var attributeType = attribute.GetType();
            if (!string.Equals(attributeType.Name, "TagsAttribute", StringComparison.Ordinal))
            {
                continue;
            }

            if (attributeType.GetProperty("Tags")?.GetValue(attribute) is IEnumerable<string> tags)
            {
                var firstTag = tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                if (!string.IsNullOrWhiteSpace(firstTag))
                {
                    return firstTag;
                }
            }
        }

        return null;
    }
}
