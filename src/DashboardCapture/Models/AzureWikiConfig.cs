/*
 * Settings for delivering captures to an Azure DevOps wiki. ConfigValidator requires Organization,
 * Project, WikiIdentifier and Pat, but checks neither BaseUrl nor PagePath.
 */
namespace DashboardCapture.Models;

/// <summary>
/// Azure DevOps Wiki delivery settings.
/// </summary>
public class AzureWikiConfig
{
    public string BaseUrl { get; set; } = "https://dev.azure.com";
    public string Organization { get; set; } = string.Empty;
    public string Project { get; set; } = string.Empty;
    public string WikiIdentifier { get; set; } = string.Empty;
    public string Pat { get; set; } = string.Empty;
    public string PagePath { get; set; } = string.Empty;
}
