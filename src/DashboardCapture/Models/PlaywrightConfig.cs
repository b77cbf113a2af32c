/*
 * Browser settings, defaulting to headless Chrome at 1920×1080 with a 30-second timeout.
 * GetEffectiveUserDataDir picks the profile folder the browser runs with.
 */
namespace DashboardCapture.Models;

/// <summary>
/// Browser settings for Playwright.
/// </summary>
public class PlaywrightConfig
{
    public bool Headless { get; set; } = true;
    public string? Channel { get; set; } = "chrome";
    public bool RequireBrowserClosed { get; set; }
    public int ViewportWidth { get; set; } = 1920;
    public int ViewportHeight { get; set; } = 1080;
    public float DefaultTimeoutMs { get; set; } = 30000;
    public string? UserDataDir { get; set; }
    public bool UseSystemProfile { get; set; }

    /// <summary>
    /// The browser's own profile folder when UseSystemProfile is set, else UserDataDir.
    /// </summary>
    public string? GetEffectiveUserDataDir()
    {
        if (!UseSystemProfile)
        {
            return UserDataDir;
        }

        // Channel is compared ignoring case, so "MSEdge" picks Edge's folder; any other value,
        // null included, picks Chrome's.
        var profile = Channel?.ToLowerInvariant() == "msedge"
            ? Path.Combine("Microsoft", "Edge", "User Data")
            : Path.Combine("Google", "Chrome", "User Data");
        // Example: channel msedge gives LocalApplicationData\Microsoft\Edge\User Data for the
        // current user.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profile);
    }
}
