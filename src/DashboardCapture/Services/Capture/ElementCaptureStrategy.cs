using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Playwright;

namespace DashboardCapture.Services.Capture;

/// <summary>
/// Captures the element that the dashboard's Selector names.
/// </summary>
public class ElementCaptureStrategy : ICaptureStrategy
{
    public Task<byte[]> CaptureAsync(IPage page, DashboardConfig dashboard)
    {
        return page.Locator(dashboard.Selector!).ScreenshotAsync();
    }
}
