namespace Core.Identity;

/// <summary>
/// The password sign-in service the AuthController is handed. The password sign-in itself is not part of
/// this program, so the first commit calls none of its members.
/// </summary>
public sealed class IndigoAuthenticationService
{
}
