/*
 * Captures one dashboard end to end: lease a page, navigate, get past the login page, take the
 * screenshot with the strategy the factory picks, then hand the bytes to output storage. Any
 * failure propagates to the caller.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;

namespace DashboardCapture.Services;

/// <summary>
/// Opens one dashboard in a leased page, gets it past its login page, captures it and stores the image.
/// </summary>
public class DashboardCaptureWorkflow : IDashboardCaptureWorkflow
{
    private readonly IBrowserContextProvider _browserContextProvider;
    private readonly ILoginHandler _loginHandler;
    private readonly ICaptureStrategyFactory _captureStrategyFactory;
    private readonly IOutputStorage _outputStorage;
    private readonly ILogger<DashboardCaptureWorkflow> _logger;

    public DashboardCaptureWorkflow(
        IBrowserContextProvider browserContextProvider,
        ILoginHandler loginHandler,
        ICaptureStrategyFactory captureStrategyFactory,
        IOutputStorage outputStorage,
        ILogger<DashboardCaptureWorkflow> logger)
    {
        _browserContextProvider = browserContextProvider;
        _loginHandler = loginHandler;
        _captureStrategyFactory = captureStrategyFactory;
        _outputStorage = outputStorage;
        _logger = logger;
    }

    public async Task CaptureDashboardAsync(DashboardConfig dashboard)
    {
        // await using releases the lease when the method exits, even when a later step throws, so
        // each page goes back to the provider.
        await using var lease = await _browserContextProvider.CreatePageAsync();
        var page = lease.Page;

        _logger.LogInformation("[{Dashboard}] Opening {Url}", dashboard.Name, dashboard.Url);
        await page.GotoAsync(dashboard.Url, new PageGotoOptions { WaitUntil = WaitUntilState.NetworkIdle });
        // This must run before capture, or the login page itself would be screenshotted. It may
        // navigate the page again.
        await _loginHandler.EnsureLoggedInAsync(page, dashboard);

        var data = await _captureStrategyFactory.GetStrategy(dashboard).CaptureAsync(page, dashboard);
        _logger.LogInformation("[{Dashboard}] Captured {Bytes} bytes", dashboard.Name, data.Length);

        // Only this dashboard's Output settings go to storage. FinalizeAsync is not called here.
        await _outputStorage.SaveAsync(data, dashboard.Output);
    }
}
