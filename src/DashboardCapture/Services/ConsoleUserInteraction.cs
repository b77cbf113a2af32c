using DashboardCapture.Interfaces;

namespace DashboardCapture.Services;

/// <summary>
/// Prompts at the console; dashboards run in parallel, so one prompt is shown at a time.
/// </summary>
public class ConsoleUserInteraction : IUserInteraction
{
    private readonly object _gate = new();

    public void WaitForEnter(string message)
    {
        lock (_gate)
        {
            Console.WriteLine(message);
            Console.ReadLine();
        }
    }
}
