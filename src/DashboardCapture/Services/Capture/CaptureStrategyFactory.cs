/*
 * Chooses the capture strategy: a set Clip wins over any Selector and selects the clip strategy,
 * else the element strategy runs. The same two injected instances serve every dashboard.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;

namespace DashboardCapture.Services.Capture;

/// <summary>
/// Clip capture when the dashboard has a Clip, else element capture.
/// </summary>
public class CaptureStrategyFactory : ICaptureStrategyFactory
{
    private readonly ElementCaptureStrategy _elementStrategy;
    private readonly ClipCaptureStrategy _clipStrategy;

    public CaptureStrategyFactory(ElementCaptureStrategy elementStrategy, ClipCaptureStrategy clipStrategy)
    {
        _elementStrategy = elementStrategy;
        _clipStrategy = clipStrategy;
    }

    public ICaptureStrategy GetStrategy(DashboardConfig dashboard)
    {
        return dashboard.Clip != null ? _clipStrategy : _elementStrategy;
    }
}
