namespace DashboardCapture.Models;

/// <summary>
/// How to recognise a dashboard's login page and whether the user may log in by hand.
/// </summary>
public class LoginConfig
{
    public bool Enabled { get; set; }
    public string? LoginPageUrlContains { get; set; }
    public bool ManualLogin { get; set; }
}
