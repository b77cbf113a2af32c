namespace DashboardCapture.Models;

/// <summary>
/// One dashboard: where it is, what to capture (Selector or Clip) and where the image goes.
/// </summary>
public class DashboardConfig
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public LoginConfig? Login { get; set; }
    public string? Selector { get; set; }
    public ClipConfig? Clip { get; set; }
    public OutputConfig Output { get; set; } = new();
}
