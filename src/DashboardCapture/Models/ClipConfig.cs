namespace DashboardCapture.Models;

/// <summary>
/// Region of the page to capture, in CSS pixels.
/// </summary>
public class ClipConfig
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
