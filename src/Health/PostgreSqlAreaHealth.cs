/*
 * Checks a PostgreSQL database for a named area and turns the outcome into an HTTP result.
 * CheckAsync picks the first configured connection string from the keys it is given, opens a
 * connection and runs SELECT 1. Success returns 200 with an AreaDatabaseHealthResponse. Any
 * exception returns 503 with the same payload shape, carrying the exception message. An empty key
 * list, or keys that all resolve to blank, yield a 500 problem response before any connection is
 * attempted.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Core.Api.Health;

/// <summary>Area-specific PostgreSQL probes returning <see cref="AreaDatabaseHealthResponse"/>.</summary>
public static class PostgreSqlAreaHealth
{
    /// <summary>Tries each connection string key in order until one is configured and <c>SELECT 1</c> succeeds.</summary>
    public static async Task<IResult> CheckAsync(
        IConfiguration configuration,
        string areaDisplayName,
        CancellationToken cancellationToken,
        params string[] connectionStringKeysInOrder)
    {
        if (connectionStringKeysInOrder.Length == 0)
        {
            return Results.Problem(
                detail: "No connection string keys were provided for the area health check.",
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Database configuration missing");
        }

        string? connectionString = null;
        // Keys are read in order and the first non-blank value wins; later keys are never looked
        // up. For example, with keys "A" and "B", where "A" is blank and "B" is set, "B" is used.
        foreach (string key in connectionStringKeysInOrder)
        {
            connectionString = configuration.GetConnectionString(key);
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                break;
            }
        }

        // If every key is blank, the variable holds the last key's blank or null value, which this
        // check catches.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            string keysLabel = string.Join(", ", connectionStringKeysInOrder);
            return Results.Problem(
                detail: $"No connection string found for keys: {keysLabel}.",
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Database configuration missing");
        }

        // Cancellation and connection or query failures are all caught below and reported as
        // Unhealthy with 503, not rethrown.
        try
        {
            await using NpgsqlConnection connection = new(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using NpgsqlCommand command = new("SELECT 1", connection);
            _ = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

            // Database reports the name of the database the opened connection is actually using,
            // and Error stays null. The "O" format gives a round-trip ISO 8601 UTC timestamp.
            AreaDatabaseHealthResponse payload = new()
            {
                Area = areaDisplayName,
                Status = "Healthy",
                Database = connection.Database,
                TimestampUtc = DateTime.UtcNow.ToString("O")
            };
            return Results.Ok(payload);
        }
        catch (Exception exception)
        {
            // Database is left null here because the connection may never have opened.
            AreaDatabaseHealthResponse payload = new()
            {
                Area = areaDisplayName,
                Status = "Unhealthy",
                Error = exception.Message,
                TimestampUtc = DateTime.UtcNow.ToString("O")
            };
            return Results.Json(payload, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}

/// <summary>JSON payload for PostgreSQL-backed area health endpoints.</summary>
public sealed class AreaDatabaseHealthResponse
{
    public string Area { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Set only on healthy responses, while Error is set only on unhealthy ones.
    /// </summary>
    public string? Database { get; set; }
    public string? Error { get; set; }
    public string TimestampUtc { get; set; } = string.Empty;
}
