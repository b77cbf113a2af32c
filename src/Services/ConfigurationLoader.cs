using DashboardCapture.Models;
using Microsoft.Extensions.Configuration;

namespace DashboardCapture.Services;

public static class ConfigurationLoader
{
    /// <summary>
    /// Loads configuration from appsettings.json located in the app's base directory.
    /// </summary>
    /// <param name="basePath">Optional path to load configuration from (defaults to AppContext.BaseDirectory)</param>
    /// <returns>Populated AppConfig instance</returns>
    /// <exception cref="FileNotFoundException">Configuration file not found</exception>
    public static AppConfig Load(string? basePath = null)
    {
        var baseDir = basePath ?? AppContext.BaseDirectory;
        var configPath = Path.Combine(baseDir, "appsettings.json");

        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"Configuration file not found at: {configPath}");
        }

        var configuration = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();

        var config = new AppConfig();
        configuration.Bind(config);

        return config;
    }
}
