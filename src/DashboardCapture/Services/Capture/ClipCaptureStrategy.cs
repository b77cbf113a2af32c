using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Playwright;

namespace DashboardCapture.Services.Capture;

/// <summary>
/// Captures the page region that the dashboard's Clip gives.
/// </summary>
public class ClipCaptureStrategy : ICaptureStrategy
{
    public Task<byte[]> CaptureAsync(IPage page, DashboardConfig dashboard)
    {
        var clip = dashboard.Clip!;
        return page.ScreenshotAsync(new PageScreenshotOptions
        {
            Clip = new Clip { X = clip.X, Y = clip.Y, Width = clip.Width, Height = clip.Height }
        });
    }
}
