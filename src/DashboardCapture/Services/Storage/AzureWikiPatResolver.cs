/*
 * Returns the configured PAT unchanged unless it starts with 'env:' in any letter case. In that
 * case it returns the environment variable named by the rest, for example 'env:WIKI_PAT' reads
 * WIKI_PAT. A missing or empty variable throws instead of giving an empty token.
 */
namespace DashboardCapture.Services.Storage;

/// <summary>
/// Resolves PAT secrets using the "env:VAR_NAME" convention.
/// </summary>
public static class AzureWikiPatResolver
{
    public static string Resolve(string patValue)
    {
        if (patValue.StartsWith("env:", StringComparison.OrdinalIgnoreCase))
        {
            var varName = patValue[4..];
            var envValue = Environment.GetEnvironmentVariable(varName);
            if (string.IsNullOrEmpty(envValue))
            {
                throw new InvalidOperationException(
                    $"Environment variable '{varName}' specified in AzureWiki.Pat is not set or empty.");
            }
            return envValue;
        }

        return patValue;
    }
}
