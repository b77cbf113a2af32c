/*
 * Collects every configuration problem into one list rather than stopping at the first. It checks
 * the dashboard list, then each dashboard's URL, capture target, output and login settings, then
 * the settings of the chosen output storage. An empty list means the configuration passed.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;

namespace DashboardCapture.Services;

/// <summary>
/// Reports, one message each, the configuration problems that would otherwise fail later in the run.
/// </summary>
public class ConfigValidator : IConfigValidator
{
    public IReadOnlyList<string> Validate(AppConfig config)
    {
        var errors = new List<string>();
        if (config.Dashboards.Count == 0)
        {
            errors.Add("No dashboards are configured.");
        }

        foreach (var dashboard in config.Dashboards)
        {
            ValidateDashboard(dashboard, errors);
        }

        // Matched case-sensitively, as in OutputStorageRegistrar, so "filesystem" is reported as
        // unknown here and registers no storage there.
        switch (config.OutputStorage)
        {
            case "FileSystem":
                break;
            case "AzureWiki":
                var wiki = config.AzureWiki;
                Require(wiki.Organization, "AzureWiki.Organization", errors);
                Require(wiki.Project, "AzureWiki.Project", errors);
                Require(wiki.WikiIdentifier, "AzureWiki.WikiIdentifier", errors);
                Require(wiki.Pat, "AzureWiki.Pat", errors);
                break;
            case "Email":
                Require(config.Email.SmtpHost, "Email.SmtpHost", errors);
                Require(config.Email.From, "Email.From", errors);
                // An empty list fails, and so does a list holding only blank entries; one
                // non-blank address is enough.
                if (!config.Email.To.Any(to => !string.IsNullOrWhiteSpace(to)))
                {
                    errors.Add("Email.To needs at least one address.");
                }
                break;
            default:
                errors.Add($"Unknown OutputStorage '{config.OutputStorage}': use FileSystem, AzureWiki or Email.");
                break;
        }

        return errors;
    }

    private static void ValidateDashboard(DashboardConfig dashboard, List<string> errors)
    {
        // A blank Name adds its own error and also tags the dashboard's other messages as
        // "(unnamed)".
        var name = string.IsNullOrWhiteSpace(dashboard.Name) ? "(unnamed)" : dashboard.Name;
        Require(dashboard.Name, "Dashboard Name", errors);

        if (!Uri.TryCreate(dashboard.Url, UriKind.Absolute, out _))
        {
            errors.Add($"[{name}] Url must be an absolute URL.");
        }

        // As in CaptureStrategyFactory, a Clip takes precedence, so Selector is not checked when
        // Clip is set. Example: Width 800 with Height 0 gives "[name] Clip Width and Height must
        // be positive."
        if (dashboard.Clip is { } clip)
        {
            if (clip.Width <= 0 || clip.Height <= 0)
            {
                errors.Add($"[{name}] Clip Width and Height must be positive.");
            }
        }
        else if (string.IsNullOrWhiteSpace(dashboard.Selector))
        {
            errors.Add($"[{name}] Selector or Clip is required.");
        }

        Require(dashboard.Output.Directory, $"[{name}] Output.Directory", errors);
        Require(dashboard.Output.FileName, $"[{name}] Output.FileName", errors);

        // LoginHandler never matches a blank LoginPageUrlContains, so an enabled login without it
        // would never be detected.
        if (dashboard.Login?.Enabled == true)
        {
            Require(dashboard.Login.LoginPageUrlContains, $"[{name}] Login.LoginPageUrlContains", errors);
        }
    }

    private static void Require(string? value, string setting, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"{setting} is required.");
        }
    }
}
