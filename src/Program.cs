/*
 * Runs one capture session as a console process. It registers extra code pages, builds runtime
 * options from the arguments and checks the license. It stops early while setup is pending outside
 * setup mode, then loads and validates configuration and captures the dashboards through the
 * screenshot service resolved from the container. The exit code tells the caller how the run
 * ended: 0 for success, 1 for a configuration or capture failure, 2 for pending setup and 3 for a
 * failed license check. License and missing-configuration outcomes are written straight to the log
 * file, because they happen before any logger exists.
 */
using System.IO;
using System.Text;
using DashboardCapture.Services;
using DashboardCapture.Services.Capture;
using DashboardCapture.Models;
using DashboardCapture.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DashboardCapture;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // Register code page encodings beyond the built-in ones
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Runtime options come first because the license path, the log file path and the setup
        // flags all live on them.
        var runtimeOptions = RuntimeOptionsFactory.Create(args, null);
        // Exit code 3 is kept for license failures so a caller can tell them apart from ordinary
        // failures (1) and pending setup (2).
        if (!TryValidateLicense(runtimeOptions))
        {
            return 3;
        }

        // A background run cannot prompt anyone, so while setup is pending it exits with code 2
        // unless this is the setup-mode run.
        if (runtimeOptions.SetupPending && !runtimeOptions.IsSetupMode)
        {
            Console.WriteLine("Dashboard Capture setup is pending.");
            Console.WriteLine("Please run the 'Dashboard Capture Setup' shortcut on your desktop to log in and complete setup.");
            Console.WriteLine($"Log file: {runtimeOptions.LogFilePath}");
            return 2; // Setup pending (no browser interaction needed in background mode)
        }

        AppConfig appConfig;
        try
        {
            appConfig = ConfigurationLoader.Load(runtimeOptions.AppBaseDirectory);
        }
        catch (FileNotFoundException configEx)
        {
            // No logger exists yet, so the error is appended to the runtime log file directly, in
            // the same timestamped line format that TryValidateLicense uses.
            File.AppendAllText(
                runtimeOptions.LogFilePath,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [Error] Configuration file not found: {configEx.Message}{Environment.NewLine}",
                Encoding.UTF8);
            Console.Error.WriteLine($"Configuration file not found: {configEx.Message}");
            Console.Error.WriteLine("Please ensure appsettings.json exists in the application directory (copy appsettings.template.json to get started).");
            Console.Error.WriteLine($"Log file: {runtimeOptions.LogFilePath}");
            return 1;
        }

        // In setup mode, force manual login so the user can enter credentials and 2FA
        ApplySetupModeOverrides(appConfig, runtimeOptions.IsSetupMode);

        // Setup-mode overrides have already been applied, so the AppConfig and PlaywrightConfig
        // instances registered as singletons here carry the headed, manual-login settings.
        var services = new ServiceCollection();
        ConfigureServices(services, appConfig, runtimeOptions);

        var serviceProvider = services.BuildServiceProvider();

        // The finally block disposes the provider asynchronously, so singletons it created that
        // implement IAsyncDisposable, such as the browser context provider, are shut down on
        // success, on a validation failure and on an exception.
        try
        {
            var logger = serviceProvider.GetRequiredService<ILogger<Program>>();
            LogStartup(logger, runtimeOptions);

            try
            {
                var validator = serviceProvider.GetRequiredService<IConfigValidator>();
                // Every validation error is logged before returning 1, so the user sees the whole
                // list in one run.
                var validationErrors = validator.Validate(appConfig);
                if (validationErrors.Any())
                {
                    logger.LogError("Configuration validation failed:");
                    foreach (var error in validationErrors)
                    {
                        logger.LogError("  - {Error}", error);
                    }

                    return 1;
                }
                logger.LogInformation("Configuration validated successfully.");

                // Browser installation runs only after validation passes. Its failure produces a
                // warning and does not stop the run.
                EnsurePlaywrightBrowsersInstalled(logger);

                var screenshotService = serviceProvider.GetRequiredService<IScreenshotService>();
                // The service reports a single combined result, so one failed dashboard makes the
                // whole run exit with 1 and also leaves setup uncompleted.
                var success = await screenshotService.CaptureAllDashboardsAsync();
                if (success)
                {
                    // Setup is marked complete only after a fully successful capture. A failed
                    // setup run therefore keeps the pending state.
                    CompleteSetupIfNeeded(runtimeOptions, logger);
                    logger.LogInformation("All dashboards captured successfully.");
                    return 0;
                }

                logger.LogError("One or more dashboards failed to capture.");
                return 1;
            }
            catch (Exception ex)
            {
                // Any exception thrown while resolving services, validating, installing or
                // capturing ends as a critical log entry and exit code 1.
                logger.LogCritical(ex, "Fatal error: {Message}", ex.Message);
                return 1;
            }
        }
        finally
        {
            if (serviceProvider != null)
            {
                await serviceProvider.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Validates the license file named in the runtime options and appends the outcome to the log
    /// file whichever way it goes. On success it prints the licensee, tier and expiry date. On
    /// failure it prints the reason plus both file paths and returns false. The validator is
    /// constructed directly because the service container is not built yet.
    /// </summary>
    private static bool TryValidateLicense(RuntimeOptions runtimeOptions)
    {
        var licenseValidator = new Services.Licensing.LicenseValidator();
        var result = licenseValidator.Validate(runtimeOptions.LicenseFilePath);

        File.AppendAllText(
            runtimeOptions.LogFilePath,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{(result.IsValid ? "Information" : "Error")}] License check: {result.Message}{Environment.NewLine}",
            Encoding.UTF8);

        if (result.IsValid)
        {
            var license = result.License!;
            Console.WriteLine($"Licensed to {license.Licensee} ({license.Tier}) — expires {license.ExpiryUtc:yyyy-MM-dd}.");
            return true;
        }

        Console.Error.WriteLine("Dom-shot cannot start: license validation failed.");
        Console.Error.WriteLine($"  {result.Message}");
        Console.Error.WriteLine($"  Expected license file: {runtimeOptions.LicenseFilePath}");
        Console.Error.WriteLine($"  Log file: {runtimeOptions.LogFilePath}");
        return false;
    }

    /// <summary>
    /// Logging goes to a single-line console and to a "runtime" file provider in the log directory,
    /// both at Information level. Every service is registered as a singleton, so one browser
    /// provider and one workflow are shared for the whole run. Output storage registration is
    /// delegated last and receives the config.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services, AppConfig config, RuntimeOptions runtimeOptions)
    {
        services.AddLogging(builder =>
        {
            builder.AddSimpleConsole(options =>
            {
                options.SingleLine = true;
                options.TimestampFormat = "HH:mm:ss ";
            });
            builder.AddProvider(new Services.FileLoggerProvider(runtimeOptions.LogDirectory, "runtime", LogLevel.Information));
            builder.SetMinimumLevel(LogLevel.Information);
        });

        services.AddSingleton(runtimeOptions);
        services.AddSingleton(config);
        // The Playwright section is registered on its own so services can take PlaywrightConfig
        // directly. It is the same object the setup overrides modify.
        services.AddSingleton(config.Playwright);
        services.AddSingleton<ILicenseValidator, Services.Licensing.LicenseValidator>();
        services.AddSingleton<IConfigValidator, ConfigValidator>();
        services.AddSingleton<IUserInteraction, ConsoleUserInteraction>();
        services.AddSingleton<IProcessChecker, SystemProcessChecker>();
        services.AddSingleton<ILoginHandler, LoginHandler>();
        services.AddSingleton<IBrowserContextProvider, BrowserContextProvider>();
        services.AddSingleton<ElementCaptureStrategy>();
        services.AddSingleton<ClipCaptureStrategy>();
        services.AddSingleton<ICaptureStrategyFactory, CaptureStrategyFactory>();
        services.AddSingleton<IDashboardCaptureWorkflow, DashboardCaptureWorkflow>();
        services.AddSingleton<IScreenshotService, ScreenshotService>();
        Services.OutputStorageRegistrar.Register(services, config);
    }

    /// <summary>
    /// Outside setup mode nothing changes. In setup mode it turns headless off and switches to
    /// manual login each dashboard whose login is enabled and whose login-page URL fragment is
    /// non-blank. For example, a dashboard with Login.Enabled true but an empty
    /// LoginPageUrlContains keeps its existing ManualLogin value.
    /// </summary>
    internal static void ApplySetupModeOverrides(AppConfig config, bool isSetupMode)
    {
        if (!isSetupMode)
        {
            return;
        }

        config.Playwright.Headless = false;
        foreach (var dashboard in config.Dashboards)
        {
            // The null-conditional check treats a missing Login section as disabled, which
            // guarantees Login is not null on the next line.
            if (dashboard.Login?.Enabled == true &&
                !string.IsNullOrWhiteSpace(dashboard.Login.LoginPageUrlContains))
            {
                dashboard.Login.ManualLogin = true;
            }
        }
    }

    private static void LogStartup(ILogger logger, RuntimeOptions runtimeOptions)
    {
        // Falls back to "unknown" when the assembly carries no version.
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";

        logger.LogInformation("Dashboard Screenshot Capture Tool");
        logger.LogInformation("==================================");
        logger.LogInformation("App version: {Version}", version);
        logger.LogInformation("App base directory: {BaseDirectory}", runtimeOptions.AppBaseDirectory);
        logger.LogInformation("Runtime log file: {LogFilePath}", runtimeOptions.LogFilePath);

        if (runtimeOptions.IsSetupMode)
        {
            logger.LogInformation("*** SETUP MODE ***");
            logger.LogInformation("The browser will open for each dashboard. Log in and press ENTER to continue.");
            logger.LogInformation("==================================");
        }
    }

    /// <summary>
    /// Deletes the setup-pending marker only when this is a setup run and setup was pending. A
    /// setup run with nothing pending touches no files.
    /// </summary>
    private static void CompleteSetupIfNeeded(RuntimeOptions runtimeOptions, ILogger logger)
    {
        if (runtimeOptions.IsSetupMode && runtimeOptions.SetupPending)
        {
            File.Delete(runtimeOptions.SetupPendingMarkerPath);
            logger.LogInformation("Setup complete. The scheduled task will now run automatically.");
        }
    }

    /// <summary>
    /// Calls Playwright's own command-line entry point in-process to install Chromium. A non-zero
    /// exit code or an exception only logs a warning with a manual install command, so the run
    /// continues and any missing browser shows up later when capture starts.
    /// </summary>
    private static void EnsurePlaywrightBrowsersInstalled(ILogger logger)
    {
        logger.LogInformation("Checking Playwright browser installation...");
        try
        {
            var exitCode = Microsoft.Playwright.Program.Main(new[] { "install", "chromium" });
            if (exitCode != 0)
            {
                logger.LogWarning("Playwright browser installation returned non-zero exit code. " +
                    "If you encounter browser-related errors, run: pwsh bin/Debug/net8.0/playwright.ps1 install chromium");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("Could not auto-install Playwright browsers: {Message}. " +
                "If you encounter errors, manually install with: pwsh bin/Debug/net8.0/playwright.ps1 install chromium", ex.Message);
        }
    }
}
