/*
 * Keeps a capture off a login page. When the dashboard's login is enabled and the current URL
 * looks like its login page, an unattended run fails. A manual-login dashboard instead waits for
 * the user, reloads the dashboard and checks again.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;

namespace DashboardCapture.Services;

/// <summary>
/// Detects a dashboard's login page: fails unattended runs, and lets the user log in by hand in setup mode.
/// </summary>
public class LoginHandler : ILoginHandler
{
    private readonly IUserInteraction _userInteraction;
    private readonly ILogger<LoginHandler> _logger;

    public LoginHandler(IUserInteraction userInteraction, ILogger<LoginHandler> logger)
    {
        _userInteraction = userInteraction;
        _logger = logger;
    }

    public async Task EnsureLoggedInAsync(IPage page, DashboardConfig dashboard)
    {
        var login = dashboard.Login;
        // This also returns when LoginPageUrlContains is blank, since IsOnLoginPage is then false.
        // Past this point, login is not null.
        if (login?.Enabled != true || !IsOnLoginPage(page, login))
        {
            return;
        }

        if (!login.ManualLogin)
        {
            throw new InvalidOperationException(
                $"Login page detected ({page.Url}): the session has expired. Run the setup to log in again.");
        }

        _logger.LogInformation("[{Dashboard}] Login page detected. Waiting for manual login...", dashboard.Name);
        // WaitForEnter blocks on Console.ReadLine, so it runs on a pool thread.
        // ConsoleUserInteraction shows one prompt at a time.
        await Task.Run(() => _userInteraction.WaitForEnter(
            $"[{dashboard.Name}] Log in in the browser window, then press ENTER to continue..."));

        // Reloads the dashboard URL, since the login flow may leave the browser on another page.
        await page.GotoAsync(dashboard.Url, new PageGotoOptions { WaitUntil = WaitUntilState.NetworkIdle });
        if (IsOnLoginPage(page, login))
        {
            throw new InvalidOperationException($"Still on the login page after manual login: {page.Url}");
        }

        _logger.LogInformation("[{Dashboard}] Logged in.", dashboard.Name);
    }

    private static bool IsOnLoginPage(IPage page, LoginConfig login)
    {
        // Case-insensitive substring match, so "/login" matches "/Account/Login?returnUrl=x".
        return !string.IsNullOrWhiteSpace(login.LoginPageUrlContains) &&
               page.Url.Contains(login.LoginPageUrlContains, StringComparison.OrdinalIgnoreCase);
    }
}
