/*
 * Runs every configured dashboard capture at the same time against one shared browser context,
 * then tells the output storage to finish delivery. The browser provider is started before any
 * capture begins and disposed once they all end, even if something throws. Finalization runs only
 * after that disposal. Each dashboard's exceptions are caught and logged, so one failure does not
 * stop the others. The result is true only if every capture and the finalize step succeed.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Extensions.Logging;

namespace DashboardCapture.Services;

/// <summary>
/// Service responsible for orchestrating the screenshot capture process for multiple dashboards in parallel
/// </summary>
public class ScreenshotService : IScreenshotService
{
    private readonly AppConfig _config;
    private readonly IBrowserContextProvider _browserContextProvider;
    private readonly IDashboardCaptureWorkflow _dashboardCaptureWorkflow;
    private readonly IOutputStorage _outputStorage;
    private readonly ILogger<ScreenshotService> _logger;
    
    /// <summary>
    /// Initializes a new instance of the ScreenshotService
    /// </summary>
    public ScreenshotService(
        AppConfig config,
        IBrowserContextProvider browserContextProvider,
        IDashboardCaptureWorkflow dashboardCaptureWorkflow,
        IOutputStorage outputStorage,
        ILogger<ScreenshotService> logger)
    {
        _config = config;
        _browserContextProvider = browserContextProvider;
        _dashboardCaptureWorkflow = dashboardCaptureWorkflow;
        _outputStorage = outputStorage;
        _logger = logger;
    }

    /// <summary>
    /// Captures screenshots for all configured dashboards in parallel
    /// </summary>
    public async Task<bool> CaptureAllDashboardsAsync()
    {
        _logger.LogInformation("Starting capture of {Count} dashboard(s) in parallel...", _config.Dashboards.Count);

        await _browserContextProvider.InitializeAsync();

        bool success;

        try
        {
            // Select is lazy, so Task.WhenAll enumerates it and starts every capture at once. Each
            // capture catches its own exceptions, so the awaited array holds one bool per
            // dashboard instead of faulting.
            var tasks = _config.Dashboards.Select(dashboard =>
                CaptureSingleDashboardAsync(dashboard));

            var results = await Task.WhenAll(tasks);

            // All returns true for an empty sequence, so zero configured dashboards counts as
            // success unless finalizing fails.
            success = results.All(r => r);
        }
        finally
        {
            await _browserContextProvider.DisposeAsync();
        }

        try
        {
            // A finalize failure is logged and turns the result false instead of propagating, so
            // delivery errors still reach the caller as a false return.
            await _outputStorage.FinalizeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Output delivery failed: {Message}", ex.Message);
            success = false;
        }

        return success;
    }
    
    private async Task<bool> CaptureSingleDashboardAsync(DashboardConfig dashboard)
    {
        try
        {
            _logger.LogInformation("[{Dashboard}] Processing...", dashboard.Name);
            await _dashboardCaptureWorkflow.CaptureDashboardAsync(dashboard);
            _logger.LogInformation("[{Dashboard}] Success", dashboard.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("[{Dashboard}] Error: {Message}", dashboard.Name, ex.Message);
            return false;
        }
    }
}
