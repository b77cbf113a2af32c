/*
 * Owns the Playwright runtime and browser for one run and hands out pages wrapped in leases that
 * carry their own cleanup. InitializeAsync must run before CreatePageAsync. It can refuse to start
 * while the browser process is running, then launches either a persistent context on a user data
 * directory or a plain browser, and records which one in _isPersistent. In persistent mode all
 * pages share one context and a lease closes only its page; otherwise each page gets a fresh
 * context and its lease closes both. Persistent launches retry once after clearing a stale
 * SingletonLock file.
 */
using Microsoft.Playwright;
using Microsoft.Extensions.Logging;
using DashboardCapture.Interfaces;
using DashboardCapture.Models;

namespace DashboardCapture.Services;

public class BrowserContextProvider : IBrowserContextProvider, IAsyncDisposable
{
    private readonly PlaywrightConfig _config;
    private readonly IProcessChecker _processChecker;
    private readonly ILogger<BrowserContextProvider> _logger;
    /// <summary>
    /// Created in InitializeAsync and null until then.
    /// </summary>
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    private IBrowserContext? _persistentContext;
    /// <summary>
    /// Decides which of _persistentContext or _browser gets set. CreatePageAsync relies on that one
    /// field being non-null.
    /// </summary>
    private bool _isPersistent;

    public BrowserContextProvider(PlaywrightConfig config, IProcessChecker processChecker, ILogger<BrowserContextProvider> logger)
    {
        _config = config;
        _processChecker = processChecker;
        _logger = logger;
    }

    /// <summary>
    /// Used both for the running-browser check and for the lock diagnostics. It is "msedge" when
    /// the channel is msedge in any casing, and "chrome" otherwise, including when no channel is
    /// set.
    /// </summary>
    private string BrowserProcessName => _config.Channel?.ToLowerInvariant() == "msedge" ? "msedge" : "chrome";

    public async Task InitializeAsync()
    {
        // With RequireBrowserClosed set, one running process of that name is enough to abort
        // before Playwright is even created.
        if (_config.RequireBrowserClosed)
        {
            if (_processChecker.CountByName(BrowserProcessName) > 0)
            {
                throw new InvalidOperationException(
                    $"'{BrowserProcessName}' is currently running. Close the browser before running this tool. " +
                    "The scheduled task must run when the browser is not in use, as both cannot share the same profile simultaneously.");
            }

            _logger.LogInformation("Browser '{ProcessName}' is not running. Proceeding with system profile.", BrowserProcessName);
        }

        _playwright = await Playwright.CreateAsync();

        var userDataDir = _config.GetEffectiveUserDataDir();
        // An empty or whitespace user data directory selects the non-persistent branch.
        _isPersistent = !string.IsNullOrWhiteSpace(userDataDir);

        if (_isPersistent)
        {
            // %NAME% references in the configured path are expanded before use.
            var expandedPath = Environment.ExpandEnvironmentVariables(userDataDir!);
            _logger.LogInformation("Using persistent browser context: {UserDataDir}", expandedPath);
            _persistentContext = await LaunchPersistentContextWithRetryAsync(expandedPath);
            // This default timeout covers every page later opened in the shared context. The
            // non-persistent branch sets it per context in CreatePageAsync instead.
            _persistentContext.SetDefaultTimeout(_config.DefaultTimeoutMs);
        }
        else
        {
            // Only the browser is launched here; the viewport is supplied per context when pages
            // are created.
            _browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = _config.Headless,
                Channel = _config.Channel
            });
        }
    }

    /// <summary>
    /// Launches a persistent browser context and retries once after releasing a stale profile lock.
    /// Chrome sometimes fails to start on the first attempt with "Target page, context or browser has been closed".
    /// </summary>
    private async Task<IBrowserContext> LaunchPersistentContextWithRetryAsync(string userDataDir)
    {
        // Diagnostics are logged before the first attempt, so the lock and process state are on
        // record even if both attempts fail.
        DiagnoseProfileState(userDataDir);

        try
        {
            return await LaunchPersistentContextAsync(userDataDir, 1);
        }
        catch (Exception ex) when (IsBrowserStartupFailure(ex))
        {
            _logger.LogWarning("Browser startup failed on first attempt: {Message}", ex.Message);
            _logger.LogWarning("Releasing stale profile lock and retrying in {Delay}ms...", 3000);

            // The lock is removed only if no browser process is running, and the code then waits
            // 3000 ms before attempt 2.
            ReleaseProfileLock(userDataDir);
            await Task.Delay(3000);

            return await LaunchPersistentContextAsync(userDataDir, 2);
        }
    }

    private async Task<IBrowserContext> LaunchPersistentContextAsync(string userDataDir, int attempt)
    {
        _logger.LogInformation("Launching persistent browser context (attempt {Attempt})...", attempt);

        var context = await _playwright!.Chromium.LaunchPersistentContextAsync(userDataDir, new BrowserTypeLaunchPersistentContextOptions
        {
            Headless = _config.Headless,
            ViewportSize = new ViewportSize
            {
                Width = _config.ViewportWidth,
                Height = _config.ViewportHeight
            },
            Channel = _config.Channel
        });

        _logger.LogInformation("Browser context ready.");
        return context;
    }

    private void DiagnoseProfileState(string userDataDir)
    {
        var lockPath = Path.Combine(userDataDir, "SingletonLock");
        // Path.Exists is checked as well, so the lock also counts as present when it exists as a
        // directory rather than a file.
        var lockExists = File.Exists(lockPath) || Path.Exists(lockPath);
        var browserCount = _processChecker.CountByName(BrowserProcessName);

        _logger.LogInformation("Profile path: {UserDataDir}", userDataDir);
        _logger.LogInformation("Profile lock present: {LockExists}", lockExists);
        _logger.LogInformation("Running {ProcessName} processes: {Count}", BrowserProcessName, browserCount);

        // A lock with no browser running is reported as stale, and a lock with browsers running as
        // possibly in use. When there is no lock, nothing is warned.
        if (lockExists && browserCount == 0)
        {
            _logger.LogWarning("Stale profile lock detected — previous run may have crashed.");
        }
        else if (lockExists && browserCount > 0)
        {
            _logger.LogWarning("{Count} {ProcessName} process(es) running — profile may be in use by another instance.",
                browserCount, BrowserProcessName);
        }
    }

    /// <summary>
    /// Removes the lock only when it exists and no process with the browser's name is running. A
    /// failed delete is only logged, and the retry proceeds anyway.
    /// </summary>
    private void ReleaseProfileLock(string userDataDir)
    {
        var lockPath = Path.Combine(userDataDir, "SingletonLock");

        if (!File.Exists(lockPath) && !Path.Exists(lockPath))
        {
            return;
        }

        var browserCount = _processChecker.CountByName(BrowserProcessName);
        if (browserCount > 0)
        {
            _logger.LogWarning(
                "Profile lock exists and {Count} {ProcessName} process(es) are running — skipping lock removal to avoid corrupting a live session.",
                browserCount, BrowserProcessName);
            return;
        }

        try
        {
            File.Delete(lockPath);
            _logger.LogInformation("Removed stale profile lock: {LockPath}", lockPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not remove stale profile lock {LockPath}: {Message}", lockPath, ex.Message);
        }
    }

    /// <summary>
    /// Matches the message case-insensitively against four phrases. For example, "Browser closed
    /// unexpectedly" matches the second phrase, while a timeout message matches none and is not
    /// retried.
    /// </summary>
    private static bool IsBrowserStartupFailure(Exception ex)
    {
        return ex.Message.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("Browser closed", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("browser has been closed", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("Process exited", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Create a new page for screenshot capture.
    /// Manages context lifecycle internally.
    /// </summary>
    public async Task<PageLease> CreatePageAsync()
    {
        // A persistent lease closes only its page and leaves the shared context open for the next
        // dashboard.
        if (_isPersistent)
        {
            var page = await _persistentContext!.NewPageAsync();
            return new PageLease(page, async () =>
            {
                await page.CloseAsync();
            });
        }
        else
        {
            // Each lease gets its own context with the configured viewport and default timeout.
            // Cleanup closes the page first, then the context.
            var context = await _browser!.NewContextAsync(new BrowserNewContextOptions
            {
                ViewportSize = new ViewportSize
                {
                    Width = _config.ViewportWidth,
                    Height = _config.ViewportHeight
                }
            });

            context.SetDefaultTimeout(_config.DefaultTimeoutMs);
            var page = await context.NewPageAsync();

            return new PageLease(page, async () =>
            {
                await page.CloseAsync();
                await context.CloseAsync();
            });
        }
    }

    /// <summary>
    /// Null fields are skipped, and the Playwright instance is disposed last, after the context or
    /// browser it created.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_persistentContext is not null)
            await _persistentContext.DisposeAsync();

        if (_browser is not null)
            await _browser.DisposeAsync();
        _playwright?.Dispose();
    }
}
