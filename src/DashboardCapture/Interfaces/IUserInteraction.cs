namespace DashboardCapture.Interfaces;

/// <summary>
/// Talks to the user at the console.
/// </summary>
public interface IUserInteraction
{
    void WaitForEnter(string message);
}
