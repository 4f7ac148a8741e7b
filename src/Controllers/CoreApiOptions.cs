/*
 * Binds the CoreApi configuration section; ServicesApiKey returns the legacy value only when
 * ApiKey is blank.
 */
namespace Core.Api.Controllers;

public class CoreApiOptions
{
    public const string SectionName = "CoreApi";

    public string ApiKey { get; set; } = "";

    public string ServicesApiKey
    {
        get => !string.IsNullOrWhiteSpace(ApiKey) ? ApiKey : _legacyServicesApiKey;
        set => _legacyServicesApiKey = value;
    }

    private string _legacyServicesApiKey = "";
}
