namespace DashboardCapture.Models;

/// <summary>
/// Paths and mode of the current run, derived from the command line and the app's base directory.
/// </summary>
public class RuntimeOptions
{
    public string AppBaseDirectory { get; set; } = string.Empty;
    public string LogDirectory { get; set; } = string.Empty;
    public string LogFilePath { get; set; } = string.Empty;
    public string LicenseFilePath { get; set; } = string.Empty;
    public string SetupPendingMarkerPath { get; set; } = string.Empty;
    public bool IsSetupMode { get; set; }
    public bool SetupPending { get; set; }
}
