/*
 * Checks ConfigValidator's messages: a complete dashboard yields none, and broken configs yield
 * every problem in a fixed order rather than stopping at the first.
 */
using DashboardCapture.Models;
using DashboardCapture.Services;

namespace DashboardCapture.Tests;

public class ConfigValidatorTests
{
    private readonly ConfigValidator _validator = new();

    [Fact]
    public void AcceptsValidConfig()
    {
        var config = new AppConfig
        {
            Dashboards =
            [
                new DashboardConfig
                {
                    Name = "Sales",
                    Url = "https://example.com/sales",
                    Selector = "#chart",
                    Login = new LoginConfig { Enabled = true, LoginPageUrlContains = "/login" },
                    Output = new OutputConfig { Directory = "Dashboards", FileName = "sales.png" }
                }
            ]
        };

        Assert.Empty(_validator.Validate(config));
    }

    [Fact]
    public void ReportsEachProblemOfBrokenDashboards()
    {
        var config = new AppConfig
        {
            Dashboards =
            [
                new DashboardConfig { Url = "sales.html", Login = new LoginConfig { Enabled = true } },
                new DashboardConfig
                {
                    Name = "Clip",
                    Url = "https://example.com",
                    Clip = new ClipConfig { Width = 0, Height = 10 },
                    Output = new OutputConfig { Directory = "d", FileName = "f.png" }
                }
            ]
        };

        var errors = _validator.Validate(config);

        // Messages follow dashboard order and, within the first dashboard, the order Name, Url,
        // capture target, Output, Login.
        Assert.Equal(
        [
            "Dashboard Name is required.",
            "[(unnamed)] Url must be an absolute URL.",
            "[(unnamed)] Selector or Clip is required.",
            "[(unnamed)] Output.Directory is required.",
            "[(unnamed)] Output.FileName is required.",
            "[(unnamed)] Login.LoginPageUrlContains is required.",
            "[Clip] Clip Width and Height must be positive."
        ], errors);
    }

    [Fact]
    public void ReportsMissingDashboardsAndOutputSettings()
    {
        // A default AppConfig has no dashboards, so that message comes first, followed by checks
        // of the chosen OutputStorage only. AzureWiki BaseUrl and PagePath are not required, and
        // an unknown storage name is rejected by name.
        Assert.Equal(
            ["No dashboards are configured.", "Unknown OutputStorage 'Ftp': use FileSystem, AzureWiki or Email."],
            _validator.Validate(new AppConfig { OutputStorage = "Ftp" }));
        Assert.Equal(
            ["No dashboards are configured.", "AzureWiki.Organization is required.", "AzureWiki.Project is required.",
             "AzureWiki.WikiIdentifier is required.", "AzureWiki.Pat is required."],
            _validator.Validate(new AppConfig { OutputStorage = "AzureWiki" }));
        Assert.Equal(
            ["No dashboards are configured.", "Email.SmtpHost is required.", "Email.From is required.",
             "Email.To needs at least one address."],
            _validator.Validate(new AppConfig { OutputStorage = "Email" }));
    }
}
