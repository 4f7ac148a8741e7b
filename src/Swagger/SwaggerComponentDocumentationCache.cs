/*
 * Reads the assembly's XML documentation file once, on first access to Cache. Each member element
 * becomes an XmlComment record, keyed by SwaggerDocTransformer.NormalizeDocId. Text converts every
 * element to plain text by inlining references as short names and folding white space. When the
 * file or the assembly location is missing, the cache is simply empty.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Core.Api.Swagger;

/// <summary>One member's XML documentation comment, as the OpenAPI transformers read it.</summary>
public sealed record XmlComment(
    string? Summary,
    string? Description,
    string? Remarks,
    string? Returns,
    string? Value,
    bool Deprecated,
    List<string>? Examples,
    List<XmlParameterComment>? Parameters,
    List<XmlResponseComment>? Responses);

/// <summary>
/// Example and Deprecated come from attributes on the param element; Deprecated is set only for
/// deprecated="true".
/// </summary>
public sealed record XmlParameterComment(string? Name, string? Description, string? Example, bool Deprecated);

/// <summary>
/// Code is the response element's code attribute, and Load always leaves Example null.
/// </summary>
public sealed record XmlResponseComment(string Code, string? Description, string? Example);

/// <summary>
/// The XML documentation comments of this assembly, read once from its documentation file
/// (GenerateDocumentationFile) and keyed by normalized documentation ID.
/// </summary>
public static partial class SwaggerComponentDocumentationCache
{
    /// <summary>
    /// Lazy defaults to thread-safe, single-run initialization, so concurrent first readers share
    /// one load.
    /// </summary>
    private static readonly Lazy<Dictionary<string, XmlComment>> LazyCache = new(() => Load(typeof(SwaggerComponentDocumentationCache).Assembly));

    public static Dictionary<string, XmlComment> Cache => LazyCache.Value;

    private static Dictionary<string, XmlComment> Load(Assembly assembly)
    {
        var comments = new Dictionary<string, XmlComment>(StringComparer.Ordinal);
        // The documentation file sits beside the assembly, for example Core.Api.dll becomes
        // Core.Api.xml.
        var path = Path.ChangeExtension(assembly.Location, ".xml");
        // An empty Location, as with single-file publishing, gives an empty dictionary rather than
        // an error.
        if (string.IsNullOrEmpty(assembly.Location) || !File.Exists(path))
        {
            return comments;
        }

        foreach (var member in XDocument.Load(path).Descendants("member"))
        {
            var name = member.Attribute("name")?.Value;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // OfType drops examples whose text came back null because they were empty.
            var examples = member.Elements("example").Select(Text).OfType<string>().ToList();
            var parameters = member.Elements("param")
                .Select(param => new XmlParameterComment(param.Attribute("name")?.Value, Text(param), param.Attribute("example")?.Value, param.Attribute("deprecated")?.Value == "true"))
                .ToList();
            var responses = member.Elements("response")
                .Where(response => response.Attribute("code") is not null)
                .Select(response => new XmlResponseComment(response.Attribute("code")!.Value, Text(response), null))
                .ToList();
            // Assigned through the indexer, so if two names normalize to the same id, the later
            // member wins.
            comments[SwaggerDocTransformer.NormalizeDocId(name)] = new XmlComment(
                Text(member.Element("summary")),
                Text(member.Element("description")),
                Text(member.Element("remarks")),
                Text(member.Element("returns")),
                Text(member.Element("value")),
                member.Element("deprecated") is not null,
                examples.Count > 0 ? examples : null,
                parameters.Count > 0 ? parameters : null,
                responses.Count > 0 ? responses : null);
        }

        return comments;
    }

    /// <summary>The element's text, with references (see, paramref, typeparamref) as plain names and white space folded.</summary>
    private static string? Text(XElement? element)
    {
        if (element is null)
        {
            return null;
        }

        // Works on a copy so the loaded element is not altered. ToList snapshots the references
        // before ReplaceWith changes the tree.
        var copy = new XElement(element);
        foreach (var reference in copy.Descendants().Where(e => e.Name.LocalName is "see" or "seealso" or "paramref" or "typeparamref").ToList())
        {
            // The target is taken from the first attribute present, in the order cref, name,
            // langword, href; with none it is empty.
            var target = reference.Attribute("cref")?.Value ?? reference.Attribute("name")?.Value ?? reference.Attribute("langword")?.Value ?? reference.Attribute("href")?.Value ?? string.Empty;
            // Inner text wins if present. Otherwise a prefixed id is shortened:
            // "M:Core.Foo.Bar(System.String)" drops "M:", cuts at "(", and keeps "Bar". A target
            // without a colon, such as langword "null", stays as it is.
            var plain = reference.Value.Length > 0 ? reference.Value : target.Contains(':') ? target[(target.IndexOf(':') + 1)..].Split('(')[0].Split('.').Last() : target;
            reference.ReplaceWith(plain);
        }

        // Folds every run of white space, including line breaks, into one space, so "a\n    b"
        // becomes "a b".
        var text = Whitespace().Replace(copy.Value, " ").Trim();
        // Empty text becomes null, matching the null for a missing element.
        return text.Length == 0 ? null : text;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
