/*
 * Checks the Email output storage against a local netDumbster SMTP server. Saves only collect
 * captures, and FinalizeAsync sends one message with all of them, or none when nothing was saved.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using DashboardCapture.Services;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;

namespace DashboardCapture.Tests;

public class EmailDeliveryTests : IDisposable
{
    private readonly SimpleSmtpServer _server = SimpleSmtpServer.Start();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task SendsOneDigestWithEveryCaptureInline()
    {
        await using var provider = Build();
        var storage = provider.GetRequiredService<IOutputStorage>();

        await storage.SaveAsync([1, 2, 3], new OutputConfig { Directory = "d", FileName = "sales.png" });
        await storage.SaveAsync([4, 5], new OutputConfig { Directory = "d", FileName = "ops.png" });
        await storage.FinalizeAsync();

        // Two saves followed by one FinalizeAsync produce exactly one received message, sent from
        // From to both To addresses.
        var received = Assert.Single(_server.ReceivedEmail);
        Assert.Equal("reports@example.com", received.FromAddress.ToString());
        Assert.Equal(["a@example.com", "b@example.com"], received.ToAddresses.Select(a => a.ToString()));
        var message = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(received.Data)));
        // The {date} token in Subject becomes the local date as yyyy-MM-dd.
        Assert.Equal($"Dashboards {DateTimeOffset.Now:yyyy-MM-dd}", message.Subject);
        var attachments = message.Attachments.OfType<MimePart>().ToList();
        // Attachments keep save order, and each inline part's Content-Id is referenced from the
        // HTML body as cid:.
        Assert.Equal(["sales.png", "ops.png"], attachments.Select(a => a.FileName));
        var inline = message.BodyParts.OfType<MimePart>().Where(p => p.ContentId != null).ToList();
        Assert.Equal(2, inline.Count);
        Assert.All(inline, part => Assert.Contains($"cid:{part.ContentId}", message.HtmlBody));
    }

    [Fact]
    public async Task SendsNothingWithoutCaptures()
    {
        await using var provider = Build();

        await provider.GetRequiredService<IOutputStorage>().FinalizeAsync();

        Assert.Equal(0, _server.ReceivedEmailCount);
    }

    private ServiceProvider Build()
    {
        var config = new AppConfig
        {
            OutputStorage = "Email",
            Email = new EmailConfig
            {
                SmtpHost = "127.0.0.1", SmtpPort = _server.Configuration.Port, UseStartTls = false,
                From = "reports@example.com", To = ["a@example.com", "b@example.com"], Subject = "Dashboards {date}"
            }
        };
        var services = new ServiceCollection().AddLogging();
        OutputStorageRegistrar.Register(services, config);
        return services.BuildServiceProvider();
    }
}
