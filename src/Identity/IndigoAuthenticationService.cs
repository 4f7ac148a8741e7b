namespace Core.Identity;

/// <summary>
/// The password sign-in service the AuthController is handed. The password sign-in itself is not part of
/// this program, so none of its members are called here.
/// </summary>
public sealed class IndigoAuthenticationService
{
}
