/*
 * Builds the member IDs the C# compiler writes into XML documentation files, so reflected types,
 * properties and actions can be found there. Each overload adds a kind prefix and names types
 * through TypeName, which recurses through by-ref, pointer, array, nested and generic types.
 * NormalizeDocId strips a return-type suffix from IDs before comparison.
 */
using System.Reflection;
using System.Text;

namespace Core.Api.Swagger;

/// <summary>
/// Builds documentation IDs in the compiler's XML documentation ID format (T:, M:, P:) so that OpenAPI
/// transformers can find the XML comments of types, actions and properties.
/// </summary>
public static class SwaggerDocTransformer
{
    public static string CreateDocumentationId(Type type) => "T:" + TypeName(type, definition: true);

    /// <summary>
    /// Inherited properties get the ID of the base type that declares them.
    /// </summary>
    public static string CreateDocumentationId(PropertyInfo property)
        => CreateDocumentationId(property.DeclaringType ?? property.ReflectedType!, property.Name);

    public static string CreateDocumentationId(Type containerType, string propertyName)
        => "P:" + TypeName(containerType, definition: true) + "." + propertyName;

    public static string CreateDocumentationId(MethodInfo method)
    {
        var builder = new StringBuilder("M:")
            .Append(TypeName(method.DeclaringType!, definition: true))
            .Append('.')
            .Append(method.Name);
        if (method.IsGenericMethod)
        {
            // Map<TIn,TOut> ends in "Map``2", and its parameters refer to those arguments as ``0
            // and ``1.
            builder.Append("``").Append(method.GetGenericArguments().Length);
        }

        var parameters = method.GetParameters();
        if (parameters.Length > 0)
        {
            builder.Append('(')
                .AppendJoin(',', parameters.Select(parameter => TypeName(parameter.ParameterType, definition: false)))
                .Append(')');
        }

        // Conversion operators alone may overload on return type, so only they append ~ and that
        // type.
        if (method.Name is "op_Implicit" or "op_Explicit")
        {
            builder.Append('~').Append(TypeName(method.ReturnType, definition: false));
        }

        return builder.ToString();
    }

    /// <summary>Drops the return-type suffix (~T) that only conversion operators need to tell overloads apart.</summary>
    public static string NormalizeDocId(string docId)
    {
        var trimmed = docId.Trim();
        var tilde = trimmed.IndexOf('~');
        // "M:N.C.Get(System.Int32)~System.String" becomes "M:N.C.Get(System.Int32)";
        // conversion-operator IDs keep their suffix.
        return tilde < 0 || trimmed.Contains(".op_Implicit(", StringComparison.Ordinal) || trimmed.Contains(".op_Explicit(", StringComparison.Ordinal)
            ? trimmed
            : trimmed[..tilde];
    }

    private static string TypeName(Type type, bool definition)
    {
        if (type.IsGenericParameter)
        {
            return (type.DeclaringMethod is null ? "`" : "``") + type.GenericParameterPosition;
        }

        if (type.IsByRef)
        {
            return TypeName(type.GetElementType()!, definition) + "@";
        }

        if (type.IsPointer)
        {
            return TypeName(type.GetElementType()!, definition) + "*";
        }

        if (type.IsArray)
        {
            var rank = type.GetArrayRank();
            // Rank 1 gives "[]"; rank 2 gives "[0:,0:]".
            return TypeName(type.GetElementType()!, definition) + (rank == 1 ? "[]" : "[" + string.Join(',', Enumerable.Repeat("0:", rank)) + "]");
        }

        var prefix = type.IsNested
            ? TypeName(type.DeclaringType!, definition: true) + "."
            : string.IsNullOrEmpty(type.Namespace) ? string.Empty : type.Namespace + ".";
        var name = type.Name;
        if (!type.IsGenericType)
        {
            return prefix + name;
        }

        var tick = name.IndexOf('`');
        // Definitions keep the backtick arity, e.g. "List`1", while parameter types spell out
        // their arguments in braces.
        if (definition)
        {
            return prefix + name;
        }

        // A nested type's generic arguments include its declaring types'; skipping their count
        // leaves only its own, e.g. [U] from Outer<T>.Inner<U>.
        var ownArguments = type.GetGenericArguments().Skip(type.IsNested ? type.DeclaringType!.GetGenericArguments().Length : 0).ToArray();
        return tick < 0
            ? prefix + name
            : prefix + name[..tick] + "{" + string.Join(',', ownArguments.Select(argument => TypeName(argument, definition: false))) + "}";
    }
}
