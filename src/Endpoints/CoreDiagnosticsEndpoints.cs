/*
 * Maps the service's anonymous diagnostic routes: a POST echo endpoint and liveness, readiness and
 * full health probes. An echo request is checked for content type first, read as binary or JSON,
 * and then may fail on request, wait for a bounded delay, or build a reply. The reply is written
 * as binary or JSON depending on the Accept header. Readiness runs only the health checks tagged
 * "ready", while the full health route runs every registered check and adds per-check detail. Both
 * return 503 whenever the aggregate status is not Healthy.
 */
using System.Text;
using Core.Api.Formatters;
using Core.Contracts;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Core.Api.Endpoints;

public static class CoreDiagnosticsEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so calls can be chained after it in startup code.
    /// </summary>
    public static IEndpointRouteBuilder MapCoreDiagnosticsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/echo", (HttpRequest request, CancellationToken cancellationToken) => EchoAsync(request, cancellationToken))
            .AllowAnonymous()
            .WithTags("Health");

        app.MapGet("/livez", Liveness)
            .AllowAnonymous()
            .WithTags("Health");

        // HEAD shares the GET handler, so the same work runs for HEAD as for GET; excluding it
        // from the description keeps only the GET route in the generated API listing.
        app.MapMethods("/livez", new[] { HttpMethods.Head }, Liveness)
            .AllowAnonymous()
            .WithTags("Health")
            .ExcludeFromDescription();

        app.MapGet("/readyz", ReadinessAsync)
            .AllowAnonymous()
            .WithTags("Health");

        app.MapMethods("/readyz", new[] { HttpMethods.Head }, ReadinessAsync)
            .AllowAnonymous()
            .WithTags("Health")
            .ExcludeFromDescription();

        app.MapGet("/health", HealthAsync)
            .AllowAnonymous()
            .WithTags("Health");

        app.MapMethods("/health", new[] { HttpMethods.Head }, HealthAsync)
            .AllowAnonymous()
            .WithTags("Health")
            .ExcludeFromDescription();

        return app;
    }

    /// <summary>
    /// The content type is checked before the body is read, so a request with an unsupported or
    /// missing type never has its body parsed. A body that deserializes to null, such as the JSON
    /// literal null, gets a 400 with a plain message rather than a problem object.
    /// </summary>
    private static async Task<IResult> EchoAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        var unsupportedRequestContentTypeResult = RejectUnsupportedRequestContentType(request.ContentType);
        if (unsupportedRequestContentTypeResult is not null)
        {
            return unsupportedRequestContentTypeResult;
        }

        var echoRequest = await ReadEchoRequestAsync(request, cancellationToken).ConfigureAwait(false);
        if (echoRequest is null)
        {
            return TypedResults.BadRequest("Echo request payload is required.");
        }

        if (echoRequest.GenerateError)
        {
            return TypedResults.Problem(
                detail: "GenerateError=true in the request payload.",
                title: "Echo error requested",
                statusCode: StatusCodes.Status400BadRequest);
        }

        // Out-of-range delays are clamped rather than rejected: -5 becomes 0 and 25000 becomes
        // 10000. Cancelling the request ends the wait early with a cancellation exception.
        var delay = Math.Clamp(echoRequest.DelayInMilliseconds, 0, 10_000);
        if (delay > 0)
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        var response = BuildResponse(echoRequest);

        return WriteEchoResponse(request, response);

    }

    private static async Task<EchoRequest?> ReadEchoRequestAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        // Only two kinds of request reach this point, binary or JSON, so anything that is not
        // binary is read as JSON. The binary body is first buffered in memory and rewound to
        // position 0 so the parser starts at its first byte.
        if (ContentTypeHelpers.IsCoreBinaryContentType(request.ContentType?.ToLowerInvariant()))
        {
            await using var stream = new MemoryStream();
            await request.Body.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            stream.Position = 0;
            // leaveOpen lets the outer await using own and dispose the memory stream.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            return EchoRequest.ParseFrom(reader);
        }

        return await request.ReadFromJsonAsync<EchoRequest>(cancellationToken).ConfigureAwait(false);
    }

    private static IResult WriteEchoResponse(HttpRequest request, EchoResponse response)
    {
        // The "is var" pattern always matches and only binds the lowercased Accept value. An empty
        // or missing Accept header therefore falls through to the JSON 200 response.
        return request.Headers.Accept.ToString().ToLowerInvariant() is var acceptHeader
            && ContentTypeHelpers.IsCoreBinaryAccept(acceptHeader)
            ? WriteCoreBinaryResponse(response)
            : TypedResults.Ok(response);
    }

    private static IResult WriteCoreBinaryResponse(EchoResponse response)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            response.WriteTo(writer);
        } // writer flushed here

        // ToArray must run after the writer's block has closed, or bytes still buffered in the
        // writer would be missing from the body.
        return TypedResults.Bytes(stream.ToArray(), ContentTypeHelpers.CoreBinaryContentType);
    }

    /// <summary>
    /// Returns null to mean the type is accepted, and a ready 415 result otherwise. A null, empty
    /// or whitespace-only type is always rejected.
    /// </summary>
    private static IResult? RejectUnsupportedRequestContentType(string? requestContentType)
    {
        var normalizedContentType = requestContentType?.ToLowerInvariant();
        var isSupported = !string.IsNullOrWhiteSpace(normalizedContentType)
            && (ContentTypeHelpers.IsCoreBinaryContentType(normalizedContentType) || ContentTypeHelpers.IsJsonContentType(normalizedContentType));

        if (isSupported)
        {
            return null;
        }

        return TypedResults.Json(new ProblemDetails
        {
            Status = StatusCodes.Status415UnsupportedMediaType,
            Title = "Unsupported Media Type",
            Detail = ContentTypeHelpers.SupportedRequestContentTypesMessage
        }, statusCode: StatusCodes.Status415UnsupportedMediaType);
    }

    private static EchoResponse BuildResponse(EchoRequest request)
    {
        // The count is clamped to between 1 and 50, so 0 becomes 1 and 100 becomes 50. It only
        // matters when mirroring, and a null message is treated as empty.
        var repeatCount = Math.Clamp(request.NumberOfResponsesToReturn, 1, 50);
        var inputMessage = request.Message ?? string.Empty;
        var message = request.DoMirror
            ? BuildMirroredMessage(inputMessage, repeatCount)
            : $"Echo acknowledged: {inputMessage}";

        return new EchoResponse
        {
            Message = message,
            CorrelationString = request.CorrelationString,
            ServerDateTimeUtc = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// For "hi" and a count of 3, the result is "1: hi\n2: hi\n3: hi". A count of 1 returns the
    /// message with no number prefix.
    /// </summary>
    private static string BuildMirroredMessage(string message, int repeatCount)
    {
        if (repeatCount <= 1)
        {
            return message;
        }

        var iterations = new string[repeatCount];
        for (var i = 0; i < repeatCount; i++)
        {
            iterations[i] = $"{i + 1}: {message}";
        }

        return string.Join('\n', iterations);
    }

    /// <summary>
    /// Reports that the process can answer requests; it consults no health checks.
    /// </summary>
    private static IResult Liveness()
    {
        var response = new HealthSimpleResponse
        {
            Status = "alive",
            TimestampUtc = DateTime.UtcNow.ToString("O")
        };

        return TypedResults.Ok(response);
    }

    private static async Task<IResult> ReadinessAsync(HealthCheckService healthCheckService)
    {
        // The predicate keeps only registrations whose tags include "ready". Other checks are not
        // run for this route.
        var report = await healthCheckService.CheckHealthAsync(
            reg => reg.Tags.Contains("ready"))
            .ConfigureAwait(false);

        // Only Healthy counts as ready, so a Degraded report gives "not_ready" and a 503.
        var isHealthy = report.Status == HealthStatus.Healthy;
        var response = new HealthReadinessResponse
        {
            Status = isHealthy ? "ready" : "not_ready",
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            Checks = report.Entries
                .Select(entry => new HealthCheckSummary
                {
                    Name = entry.Key,
                    Status = entry.Value.Status.ToString()
                })
                .ToList()
        };

        return isHealthy
            ? TypedResults.Ok(response)
            : TypedResults.Json(response, statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    private static async Task<IResult> HealthAsync(HealthCheckService healthCheckService)
    {
        var report = await healthCheckService.CheckHealthAsync().ConfigureAwait(false);
        var response = new HealthDetailedResponse
        {
            Status = report.Status.ToString(),
            TimestampUtc = DateTime.UtcNow.ToString("O"),
            DurationMs = report.TotalDuration.TotalMilliseconds,
            Checks = report.Entries
                .Select(entry => new HealthCheckDetail
                {
                    Name = entry.Key,
                    Status = entry.Value.Status.ToString(),
                    Description = entry.Value.Description,
                    DurationMs = entry.Value.Duration.TotalMilliseconds,
                    Exception = entry.Value.Exception?.Message,
                    Data = entry.Value.Data.Count > 0
                        ? entry.Value.Data.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString())
                        : null
                })
                .ToList()
        };

        // Both Degraded and Unhealthy give a 503, while the body's Status still names the exact
        // aggregate state.
        return report.Status == HealthStatus.Healthy
            ? TypedResults.Ok(response)
            : TypedResults.Json(response, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
}

public sealed class HealthSimpleResponse
{
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Holds the time as a round-trip "O" formatted UTC string, not as a DateTime.
    /// </summary>
    public string TimestampUtc { get; set; } = string.Empty;
}

public sealed class HealthReadinessResponse
{
    public string Status { get; set; } = string.Empty;
    public string TimestampUtc { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array so the serialized list is never null.
    /// </summary>
    public IReadOnlyList<HealthCheckSummary> Checks { get; set; } = Array.Empty<HealthCheckSummary>();
}

public sealed class HealthDetailedResponse
{
    public string Status { get; set; } = string.Empty;
    public string TimestampUtc { get; set; } = string.Empty;
    public double DurationMs { get; set; }
    public IReadOnlyList<HealthCheckDetail> Checks { get; set; } = Array.Empty<HealthCheckDetail>();
}

public sealed class HealthCheckSummary
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public sealed class HealthCheckDetail
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Description { get; set; }
    public double DurationMs { get; set; }
    public string? Exception { get; set; }
    /// <summary>
    /// Null when the check reported no data entries.
    /// </summary>
    public IReadOnlyDictionary<string, string?>? Data { get; set; }
}
