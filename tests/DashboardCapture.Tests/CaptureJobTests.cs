/*
 * Runs the full capture pipeline, wired by Program.ConfigureServices, against static HTML pages
 * written to a temporary directory and opened through file URLs. Each test builds an AppConfig
 * from element and clip dashboards and asserts that it validates. It then runs
 * CaptureAllDashboardsAsync and checks the result flag and the pixel size of the PNGs written
 * under out. The pages are a plain chart, a page that redirects to a login page until localStorage
 * holds an auth flag, and that login page, which sets the flag.
 */
using System.Buffers.Binary;
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using DashboardCapture.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DashboardCapture.Tests;

public class CaptureJobTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public CaptureJobTests()
    {
        Page("dashboard.html", "<div id='chart' style='width:300px;height:200px;background:#c33'></div>");
        // secure.html shows its 200x100 chart only after login.html has run in the same browser
        // profile. Otherwise the URL ends up containing login.html, which the dashboards'
        // LoginPageUrlContains matches.
        Page("secure.html", "<script>if (!localStorage.getItem('auth')) location.replace('login.html');</script>" +
                            "<div id='chart' style='width:200px;height:100px;background:#3c3'></div>");
        Page("login.html", "<script>localStorage.setItem('auth', '1');</script><form>Sign in</form>");
    }

    public void Dispose() { File.Copy(Path.Combine(_directory, "logs", "runtime.log"), "/tmp/run-" + Guid.NewGuid() + ".log"); Directory.Delete(_directory, true); }

    [Fact]
    public async Task ScheduledRunCapturesElementAndClipToFiles()
    {
        var config = Config(Element("Sales", "dashboard.html", "sales.png"), Clipped("Region", "region.png"));
        config.Playwright.UserDataDir = Path.Combine(_directory, "profile");

        Assert.True(await RunAsync(config));

        Assert.Equal((300, 200), PngSize("sales.png"));
        Assert.Equal((120, 80), PngSize("region.png"));
    }

    [Fact]
    public async Task UnattendedRunOnLoginPageFailsThatDashboardOnly()
    {
        var config = Config(Element("Secure", "secure.html", "secure.png"), Clipped("Region", "region.png"));

        // With no UserDataDir and no manual login, Secure stays on the login page and fails while
        // Region is still captured, so the run reports false.
        Assert.False(await RunAsync(config));

        Assert.False(File.Exists(Output("secure.png")));
        Assert.Equal((120, 80), PngSize("region.png"));
    }

    [Fact]
    public async Task SetupRunLetsTheUserLogInAndCaptures()
    {
        var config = Config(Element("Secure", "secure.html", "secure.png"));
        config.Playwright.UserDataDir = Path.Combine(_directory, "profile");
        // Feeds one empty line to Console.In so the setup prompt's wait for Enter returns at once.
        Console.SetIn(new StringReader(Environment.NewLine));

        Assert.True(await RunAsync(config, setup: true));

        // Setup mode forces a visible browser through ApplySetupModeOverrides.
        Assert.False(config.Playwright.Headless);
        Assert.Equal((200, 100), PngSize("secure.png"));
    }

    [Fact]
    public async Task ExistingFileWithoutOverwriteAndRunningBrowserAreRefused()
    {
        var kept = Element("Sales", "dashboard.html", "sales.png");
        kept.Output.Overwrite = false;
        File.WriteAllText(Output("sales.png"), "old");

        // With Overwrite off and a file already present, the run fails and the old content stays.
        Assert.False(await RunAsync(Config(kept, Clipped("Region", "region.png"))));
        Assert.Equal("old", File.ReadAllText(Output("sales.png")));

        var config = Config(Clipped("Region", "region.png"));
        config.Playwright.RequireBrowserClosed = true;
        // replace runs after ConfigureServices, so this later IProcessChecker registration is the
        // one the container resolves. Reporting one running process makes the RequireBrowserClosed
        // check throw rather than return false.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(config,
            services => services.AddSingleton<IProcessChecker>(new RunningBrowser())));
        Assert.Contains("'chrome' is currently running", error.Message);
    }

    private async Task<bool> RunAsync(AppConfig config, Action<IServiceCollection>? replace = null, bool setup = false)
    {
        // _directory serves as the app base directory, so logs/runtime.log is created inside it.
        var runtimeOptions = RuntimeOptionsFactory.Create(setup ? ["--setup"] : [], _directory);
        Program.ApplySetupModeOverrides(config, runtimeOptions.IsSetupMode);
        var services = new ServiceCollection();
        Program.ConfigureServices(services, config, runtimeOptions);
        replace?.Invoke(services);
        await using var provider = services.BuildServiceProvider();

        Assert.Empty(provider.GetRequiredService<IConfigValidator>().Validate(config));
        return await provider.GetRequiredService<IScreenshotService>().CaptureAllDashboardsAsync();
    }

    private static AppConfig Config(params DashboardConfig[] dashboards) => new() { Dashboards = [.. dashboards] };

    /// <summary>
    /// Turning the file path into a URI yields an absolute file URL, which the validator's
    /// absolute-URL rule accepts.
    /// </summary>
    private DashboardConfig Element(string name, string page, string fileName) => new()
    {
        Name = name,
        Url = new Uri(Path.Combine(_directory, page)).AbsoluteUri,
        Selector = "#chart",
        Login = new LoginConfig { Enabled = true, LoginPageUrlContains = "login.html" },
        Output = new OutputConfig { Directory = Path.Combine(_directory, "out"), FileName = fileName }
    };

    private DashboardConfig Clipped(string name, string fileName)
    {
        var dashboard = Element(name, "dashboard.html", fileName);
        // Clearing Selector leaves Clip as the only capture target; the 120x80 region at (10,10)
        // lies inside the 300x200 chart.
        dashboard.Selector = null;
        dashboard.Clip = new ClipConfig { X = 10, Y = 10, Width = 120, Height = 80 };
        return dashboard;
    }

    private void Page(string name, string body) =>
        File.WriteAllText(Path.Combine(_directory, name), $"<html><body style='margin:0'>{body}</body></html>");

    private string Output(string fileName)
    {
        // The out directory is created here so a file can be placed in it before any run.
        Directory.CreateDirectory(Path.Combine(_directory, "out"));
        return Path.Combine(_directory, "out", fileName);
    }

    private (int, int) PngSize(string fileName)
    {
        // A PNG begins with an 8-byte signature followed by the IHDR chunk's 4-byte length and
        // 4-byte type, so bytes 16-19 hold the width and 20-23 the height, both big-endian.
        var header = File.ReadAllBytes(Output(fileName))[16..24];
        return (BinaryPrimitives.ReadInt32BigEndian(header), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)));
    }

    private sealed class RunningBrowser : IProcessChecker
    {
        public int CountByName(string processName) => 1;
    }
}
