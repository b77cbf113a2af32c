/*
 * Drives the AzureWiki output storage, registered through OutputStorageRegistrar, against a local
 * WikiServer started on a free loopback port for each test instance and disposed afterwards. One
 * test checks that captures saved to the same directory share one page: each file name gets a
 * single section, and a repeated name replaces both its section and its attachment. The other
 * checks that a failed request does not stop the save, and that an env: PAT naming an unset
 * variable makes resolving the storage throw.
 */
using System.Net;
using System.Net.Sockets;
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using DashboardCapture.Services;
using AzureWikiServer;
using Microsoft.Extensions.DependencyInjection;

namespace DashboardCapture.Tests;

public class AzureWikiDeliveryTests : IDisposable
{
    private readonly WikiServer _server = new(FreePort());

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task SavesCapturesAsSectionsOfOnePageAndReplacesAnAttachmentThroughGit()
    {
        await using var provider = Build("secret-pat");
        var storage = provider.GetRequiredService<IOutputStorage>();

        await storage.SaveAsync([1, 2, 3], Output("sales.png"));
        await storage.SaveAsync([4, 5], Output("ops.png"));
        await storage.SaveAsync([9, 9, 9, 9], Output("sales.png"));

        // The page path joins AzureWiki.PagePath "Reports/Daily" with Output.Directory "Team".
        // Splitting on a marker gives two parts only when the marker occurs once, so three saves
        // leave one header and one section per file name, and the parents /Reports and
        // /Reports/Daily exist as pages too.
        var page = _server.Pages["/Reports/Daily/Team"];
        Assert.Equal(2, page.Split("<!-- BEGIN:_header -->").Length);
        Assert.Equal(2, page.Split("<!-- BEGIN:sales -->").Length);
        Assert.Equal(2, page.Split("<!-- BEGIN:ops -->").Length);
        Assert.Contains("![sales](/.attachments/sales.png)", page);
        Assert.Contains("/Reports", _server.Pages.Keys);
        Assert.Contains("/Reports/Daily", _server.Pages.Keys);
        Assert.Equal([9, 9, 9, 9], _server.Attachments["sales.png"]);
    }

    [Fact]
    public async Task RetriesServerErrorsAndRefusesAnUnsetPatVariable()
    {
        await using (var provider = Build("secret-pat"))
        {
            // One request fails first, yet the attachment still ends up holding [1], so the save
            // went through anyway.
            _server.FailNextRequests = 1;
            await provider.GetRequiredService<IOutputStorage>().SaveAsync([1], Output("sales.png"));
            Assert.Equal([1], _server.Attachments["sales.png"]);
        }

        await using var unset = Build("env:DOM_SHOT_TEST_UNSET_PAT");
        // The error comes when the storage is resolved, not when the provider is built, so Build
        // itself succeeds here.
        var error = Assert.Throws<InvalidOperationException>(() => unset.GetRequiredService<IOutputStorage>());
        Assert.Equal("Environment variable 'DOM_SHOT_TEST_UNSET_PAT' specified in AzureWiki.Pat is not set or empty.", error.Message);
    }

    private ServiceProvider Build(string pat)
    {
        var config = new AppConfig
        {
            OutputStorage = "AzureWiki",
            AzureWiki = new AzureWikiConfig
            {
                BaseUrl = _server.BaseUrl, Organization = "org", Project = "Ops", WikiIdentifier = "Ops.wiki",
                Pat = pat, PagePath = "Reports/Daily"
            }
        };
        var services = new ServiceCollection().AddLogging();
        OutputStorageRegistrar.Register(services, config);
        return services.BuildServiceProvider();
    }

    private static OutputConfig Output(string fileName) => new() { Directory = "Team", FileName = fileName };

    /// <summary>
    /// Port 0 lets the OS pick a free port, and the listener is stopped so WikiServer can bind that
    /// port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
