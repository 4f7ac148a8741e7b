/*
 * Registers MVC controllers and adds this library's assembly plus any given assemblies as
 * application parts so their controllers are discovered. It returns the service collection, not
 * the MVC builder.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Api.Controllers.Extensions;

public static class HealthCheckExtensions
{
    public static IServiceCollection AddCommonControllers(
        this IServiceCollection services,
        params Assembly[] additionalAssemblies)
    {
        var mvcBuilder = services
            .AddControllers()
            .AddApplicationPart(typeof(HealthCheckExtensions).Assembly);

        foreach (var assembly in additionalAssemblies)
        {
            mvcBuilder.AddApplicationPart(assembly);
        }

        return services;
    }
}
