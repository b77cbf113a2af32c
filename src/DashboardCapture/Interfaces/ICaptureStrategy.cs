using DashboardCapture.Models;
using Microsoft.Playwright;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Takes the screenshot of one dashboard.
/// </summary>
public interface ICaptureStrategy
{
    Task<byte[]> CaptureAsync(IPage page, DashboardConfig dashboard);
}
