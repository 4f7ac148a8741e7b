namespace Core.Configuration.Settings;

public static class MicrosoftEntraOidcSettingsResolver
{
    public static bool IsHostConfigured(IConfiguration configuration) => throw new NotImplementedException();
}
