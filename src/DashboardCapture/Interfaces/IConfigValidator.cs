using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Lists the problems of a configuration, one message each.
/// </summary>
public interface IConfigValidator
{
    IReadOnlyList<string> Validate(AppConfig config);
}
