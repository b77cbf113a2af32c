namespace DashboardCapture.Interfaces;

/// <summary>
/// Captures every configured dashboard.
/// </summary>
public interface IScreenshotService
{
    /// <summary>
    /// Returns false if any dashboard fails; the other dashboards are still captured.
    /// </summary>
    Task<bool> CaptureAllDashboardsAsync();
}
