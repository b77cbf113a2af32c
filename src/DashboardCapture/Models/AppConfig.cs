namespace DashboardCapture.Models;

/// <summary>
/// Root of appsettings.json.
/// </summary>
public class AppConfig
{
    public PlaywrightConfig Playwright { get; set; } = new();
    public List<DashboardConfig> Dashboards { get; set; } = [];

    /// <summary>
    /// Where captures are delivered: "FileSystem", "AzureWiki" or "Email".
    /// </summary>
    public string OutputStorage { get; set; } = "FileSystem";
    public AzureWikiConfig AzureWiki { get; set; } = new();
    public EmailConfig Email { get; set; } = new();
}
