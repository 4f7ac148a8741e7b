using Core.Authentication.Sso;

namespace Core.Configuration.Settings;

/// <summary>
/// The host's own Microsoft Entra ID (OIDC) client, from the "MicrosoftEntra" settings section: ClientId,
/// ClientSecret (optional), AuthorizationEndpoint, TokenEndpoint and Scopes (optional).
/// </summary>
public static class MicrosoftEntraOidcSettingsResolver
{
    public const string SectionName = "MicrosoftEntra";

    /// <summary>The host's Entra client as a provider config, or null when the section lacks the client id or an endpoint.</summary>
    public static SsoProviderConfig? Resolve(IConfiguration configuration)
    {
        var section = configuration.GetSection(SectionName);
        if (string.IsNullOrWhiteSpace(section["ClientId"])
            || string.IsNullOrWhiteSpace(section["AuthorizationEndpoint"])
            || string.IsNullOrWhiteSpace(section["TokenEndpoint"]))
        {
            return null;
        }

        return new SsoProviderConfig
        {
            Provider = SsoAuthenticationService.EntraProvider,
            IsEnabled = true,
            ClientId = section["ClientId"],
            ClientSecret = section["ClientSecret"],
            AuthorizationEndpoint = section["AuthorizationEndpoint"],
            TokenEndpoint = section["TokenEndpoint"],
            Scopes = section["Scopes"]
        };
    }

    public static bool IsHostConfigured(IConfiguration configuration) => Resolve(configuration) is not null;
}
