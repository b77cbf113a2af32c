/*
 * Handles any setting the same way: a case-insensitive 'env:' prefix reads the named environment
 * variable, and any other value is returned as is. settingName is used only in the error thrown
 * when that variable is unset or empty.
 */
namespace DashboardCapture.Services.Storage;

/// <summary>
/// Resolves configuration secrets using the shared "env:VAR_NAME" convention.
/// </summary>
public static class ConfigSecretResolver
{
    public static string Resolve(string value, string settingName)
    {
        if (value.StartsWith("env:", StringComparison.OrdinalIgnoreCase))
        {
            var varName = value[4..];
            var envValue = Environment.GetEnvironmentVariable(varName);
            if (string.IsNullOrEmpty(envValue))
            {
                throw new InvalidOperationException(
                    $"Environment variable '{varName}' specified in {settingName} is not set or empty.");
            }
            return envValue;
        }

        return value;
    }
}
