namespace DashboardCapture.Interfaces;

/// <summary>
/// Counts running processes by name.
/// </summary>
public interface IProcessChecker
{
    /// <summary>
    /// The capture job throws when this reports a running browser and
    /// Playwright.RequireBrowserClosed is set.
    /// </summary>
    int CountByName(string processName);
}
