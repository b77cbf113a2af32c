using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Opens, captures and stores one dashboard.
/// </summary>
public interface IDashboardCaptureWorkflow
{
    Task CaptureDashboardAsync(DashboardConfig dashboard);
}
