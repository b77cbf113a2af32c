using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Picks the capture strategy for a dashboard.
/// </summary>
public interface ICaptureStrategyFactory
{
    ICaptureStrategy GetStrategy(DashboardConfig dashboard);
}
