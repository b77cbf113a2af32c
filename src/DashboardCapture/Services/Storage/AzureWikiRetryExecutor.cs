/*
 * Runs an async operation up to three times, retrying only on HttpRequestException after a
 * linearly growing pause and logging each retry; the void overload routes through the generic one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// Transient-error retry wrapper for Azure Wiki REST API calls.
/// </summary>
public class AzureWikiRetryExecutor
{
    private readonly ILogger<AzureWikiRetryExecutor> _logger;
    /// <summary>
    /// Counts total attempts, so an operation gets at most two retries.
    /// </summary>
    private const int MaxRetries = 3;

    public AzureWikiRetryExecutor(ILogger<AzureWikiRetryExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, string context)
    {
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                // Any other exception type propagates immediately without a retry.
                return await operation();
            }
            catch (System.Net.Http.HttpRequestException ex) when (attempt < MaxRetries)
            {
                // Attempt 1 waits 2s and attempt 2 waits 4s; on attempt 3 the filter is false, so
                // that failure reaches the caller.
                var delay = RetryBaseDelay * attempt;
                _logger.LogWarning(
                    "  Azure Wiki call failed for '{Context}' (attempt {Attempt}/{Max}): {Message}. Retrying in {Delay}s...",
                    context, attempt, MaxRetries, ex.Message, delay.TotalSeconds);
                await Task.Delay(delay);
            }
            // Final attempt exception propagates to the caller.
        }

        // Unreachable: the loop either returns or the final attempt's exception propagates.
        return await operation();
    }

    public async Task ExecuteAsync(Func<Task> operation, string context)
    {
        // A dummy true result lets the generic retry loop serve void operations.
        await ExecuteAsync(async () => { await operation(); return true; }, context);
    }

    private static readonly TimeSpan RetryBaseDelay = TimeSpan.FromSeconds(2);
}
