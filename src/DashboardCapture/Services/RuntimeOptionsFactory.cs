/*
 * Derives the run's file locations from one base directory: the logs folder, runtime.log,
 * license.json and the setup.pending marker all sit under it.
 */
using DashboardCapture.Models;

namespace DashboardCapture.Services;

/// <summary>
/// Builds the run's <see cref="RuntimeOptions"/> from the command line and the app's base directory.
/// </summary>
public static class RuntimeOptionsFactory
{
    public static RuntimeOptions Create(string[] args, string? appBaseDirectory)
    {
        var baseDirectory = appBaseDirectory ?? AppContext.BaseDirectory;
        var logDirectory = Path.Combine(baseDirectory, "logs");
        // As a side effect, the logs folder exists after Create returns; an existing folder is
        // left as is.
        Directory.CreateDirectory(logDirectory);

        // SetupPending reflects whether the marker exists at this moment. "--setup" must appear as
        // a whole argument, in any letter case.
        var setupPendingMarkerPath = Path.Combine(baseDirectory, "setup.pending");
        return new RuntimeOptions
        {
            AppBaseDirectory = baseDirectory,
            LogDirectory = logDirectory,
            LogFilePath = Path.Combine(logDirectory, "runtime.log"),
            LicenseFilePath = Path.Combine(baseDirectory, "license.json"),
            SetupPendingMarkerPath = setupPendingMarkerPath,
            IsSetupMode = args.Contains("--setup", StringComparer.OrdinalIgnoreCase),
            SetupPending = File.Exists(setupPendingMarkerPath)
        };
    }
}
