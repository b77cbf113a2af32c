namespace DashboardCapture.Models;

/// <summary>
/// Where one capture is stored.
/// </summary>
public class OutputConfig
{
    public string Directory { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public bool Overwrite { get; set; } = true;
}
