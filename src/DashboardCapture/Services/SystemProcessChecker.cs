using System.Diagnostics;
using DashboardCapture.Interfaces;

namespace DashboardCapture.Services;

/// <summary>
/// Queries the local OS process list via <see cref="Process.GetProcessesByName(string)"/>.
/// </summary>
public class SystemProcessChecker : IProcessChecker
{
    /// <inheritdoc />
    public int CountByName(string processName)
    {
        return Process.GetProcessesByName(processName).Length;
    }
}
