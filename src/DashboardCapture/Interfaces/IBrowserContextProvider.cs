using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Starts the browser and lends out pages.
/// </summary>
public interface IBrowserContextProvider : IAsyncDisposable
{
    Task InitializeAsync();
    Task<PageLease> CreatePageAsync();
}
