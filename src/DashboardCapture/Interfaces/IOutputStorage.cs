using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Where captures are delivered.
/// </summary>
public interface IOutputStorage
{
    Task SaveAsync(byte[] data, OutputConfig output);

    /// <summary>
    /// Called once after all dashboards have been processed.
    /// </summary>
    Task FinalizeAsync() => Task.CompletedTask;
}
