namespace DashboardCapture.Models;

/// <summary>
/// The licence that license.json grants.
/// </summary>
public class License
{
    public string Licensee { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public DateTime ExpiryUtc { get; set; }
}
