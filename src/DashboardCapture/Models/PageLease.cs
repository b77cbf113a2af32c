using Microsoft.Playwright;

namespace DashboardCapture.Models;

/// <summary>
/// A page lent out by the browser context provider; disposing it releases the page.
/// </summary>
public sealed class PageLease : IAsyncDisposable
{
    private readonly Func<Task> _release;

    public PageLease(IPage page, Func<Task> release)
    {
        Page = page;
        _release = release;
    }

    public IPage Page { get; }

    public async ValueTask DisposeAsync()
    {
        await _release();
    }
}
