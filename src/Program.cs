/*
 * Builds and runs the Core API host. It registers the PostgreSQL-backed CoreDbContext and its
 * health check, OpenAPI, JWT bearer authentication, and the SSO, multi-factor, passkey and tenant
 * services. After building, it creates the database schema and then sets up the middleware
 * pipeline and endpoints in a set order. The compatibility and security middleware run before
 * authentication, and authorization runs after it.
 */
using Core.Api;
using Core.Api.Controllers;
using Core.Api.Controllers.Extensions;
using Core.Api.Endpoints;
using Core.Api.Health;
using Core.Api.Security;
using Core.Api.Swagger;
using Core.Authentication;
using Core.Authentication.JwtAuthentication;
using Core.Authentication.MultiFactor;
using Core.Authentication.Passkeys;
using Core.Authentication.SessionManagement;
using Core.Authentication.Sso;
using Core.Authentication.Tenancy;
using Core.Configuration;
using Core.Identity;
using Core.Persistence;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.OpenApi.Generated;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCommonControllers();
// The connection string named "Core" is read from configuration each time a context is created.
builder.Services.AddDbContext<CoreDbContext>((services, options) =>
    options.UseNpgsql(services.GetRequiredService<IConfiguration>().GetConnectionString("Core")));
// Tagged "ready" so that health checks filtered by that tag include the database check.
builder.Services.AddHealthChecks().AddDbContextCheck<CoreDbContext>("database", tags: ["ready"]);
builder.Services.AddOpenApi(options =>
{
    options.AddXmlCommentTransformers();
    // Replaces any tags on every operation with the single tag the resolver picks from the
    // endpoint description.
    options.AddOperationTransformer((operation, context, _) =>
    {
        var tag = PublicApiSwaggerTagResolver.ResolveTag(context.Description);
        operation.Tags = new HashSet<OpenApiTagReference> { new(tag, context.Document) };
        return Task.CompletedTask;
    });
});

// Broker tokens and sessions
builder.Services.Configure<JwtSettings>(builder.Configuration.GetSection(JwtSettings.SectionName));
builder.Services.AddSingleton<IJwtService, JwtService>();
builder.Services.AddSingleton<IRefreshTokenService, RefreshTokenService>();
builder.Services.AddScoped<IndigoAuthenticationService>();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
// Bearer validation takes its parameters from the same IJwtService that creates tokens.
// MapInboundClaims = false keeps claim names as they are in the token, for example "sub" stays
// "sub" instead of becoming the long ClaimTypes name.
builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<IJwtService>((options, jwtService) =>
    {
        options.MapInboundClaims = false;
        options.TokenValidationParameters = jwtService.CreateValidationParameters();
    });
builder.Services.AddAuthorization();

// SSO
builder.Services.AddDataProtection();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<SsoAuthFlowStateService>();
builder.Services.AddScoped<SsoAuthenticationService>();

// Multi-factor and passkeys
builder.Services.AddScoped<CoreMultiFactorService>();
// Registered alongside the passkey service.
builder.Services.AddMemoryCache();
builder.Services.AddScoped<CorePasskeyService>();

// Parts for Core controllers
builder.Services.Configure<CoreApiOptions>(builder.Configuration.GetSection(CoreApiOptions.SectionName));
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentTenantResolver, CurrentTenantResolver>();
builder.Services.AddSingleton<IAppAccessTokenService, AppAccessTokenService>();
builder.Services.AddScoped<IConfigurationResolutionContextProvider, HttpContextResolutionContextProvider>();
builder.Services.AddSingleton<IAuthorizationHandler, UserTypeAuthorizationHandler>();

var app = builder.Build();

// A scope is needed because CoreDbContext is registered as scoped.
using (var scope = app.Services.CreateScope())
{
    // Creates the tables only if the database has none; an existing schema is left unchanged.
    scope.ServiceProvider.GetRequiredService<CoreDbContext>().Database.EnsureCreated();
}

app.UseApiKeyHeaderCompatibility();
app.UseApiProblemDetailsForEmptyAuthFailures();
app.UseCommonSecurityHeaders();
// Authentication must come before authorization, and UseCoreClaimsAuthorization runs last, so the
// user is already set when it runs.
app.UseAuthentication();
app.UseAuthorization();
app.UseCoreClaimsAuthorization();

app.MapControllers();
app.MapCoreDiagnosticsEndpoints();
app.MapOpenApi();
// Returns the PostgreSQL health result for the "Core" connection under the "Core" label, separate
// from the health-check registration above.
app.MapGet("/api/core/health", (IConfiguration configuration, CancellationToken cancellationToken)
    => PostgreSqlAreaHealth.CheckAsync(configuration, "Core", cancellationToken, "Core"))
    .WithTags("Core");

app.Run();

public partial class Program;
