using DashboardCapture.Models;
using Microsoft.Playwright;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Gets a dashboard page past its login page.
/// </summary>
public interface ILoginHandler
{
    Task EnsureLoggedInAsync(IPage page, DashboardConfig dashboard);
}
