/*
 * Declares one access requirement per use: a permission, role or attribute value. Unset members
 * are skipped, and stacked uses must all pass.
 */
namespace Core.Api.Controllers.Authorization;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public sealed class CoreAuthorizeAttribute : Attribute
{
    public string? Permission { get; init; }
    public string? Role { get; init; }
    public string? AttributeKey { get; init; }
    public string? AttributeValue { get; init; }
}
