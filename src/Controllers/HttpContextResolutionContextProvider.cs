/*
 * Builds the configuration resolution context for the current request. The environment name comes
 * from the hosting environment, while tenant and product area are read from the request's Items
 * bag, so they are filled only when earlier request code stored values under those keys.
 */
using Core.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;

namespace Core.Api.Controllers;

public sealed class HttpContextResolutionContextProvider : IConfigurationResolutionContextProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IWebHostEnvironment _environment;

    public HttpContextResolutionContextProvider(
        IHttpContextAccessor httpContextAccessor,
        IWebHostEnvironment environment)
    {
        _httpContextAccessor = httpContextAccessor;
        _environment = environment;
    }

    public ConfigurationResolutionContext GetContext()
    {
        // Outside a request this accessor returns null, and the null-conditional reads then give
        // null tenant and product area while Environment is still set.
        var httpContext = _httpContextAccessor.HttpContext;

        return new ConfigurationResolutionContext
        {
            Environment = _environment.EnvironmentName,
            TenantUid = httpContext?.Items["TenantUid"]?.ToString(),
            ProductArea = httpContext?.Items["ProductArea"]?.ToString(),
            ServiceName = null
        };
    }
}
