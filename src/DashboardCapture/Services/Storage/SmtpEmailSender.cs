/*
 * Sends a prepared MimeMessage over a new SMTP connection on each call, using the host, port and
 * credentials from EmailConfig, then disconnects.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace DashboardCapture.Services.Storage;

public class SmtpEmailSender : IEmailSender
{
    private readonly EmailConfig _config;

    public SmtpEmailSender(EmailConfig config)
    {
        _config = config;
    }

    public async Task SendAsync(MimeMessage message)
    {
        using var client = new SmtpClient();

        // Auto lets MailKit choose SSL or STARTTLS from the port and what the server offers, while
        // StartTls requires the upgrade.
        var secureSocket = _config.UseStartTls
            ? SecureSocketOptions.StartTls
            : SecureSocketOptions.Auto;

        await client.ConnectAsync(_config.SmtpHost, _config.SmtpPort, secureSocket);

        // Authentication runs only when a username is set, so the password is resolved only in
        // that case.
        if (!string.IsNullOrWhiteSpace(_config.Username))
        {
            var password = ConfigSecretResolver.Resolve(_config.Password, "Email.Password");
            await client.AuthenticateAsync(_config.Username, password);
        }

        await client.SendAsync(message);
        await client.DisconnectAsync(true);
    }
}
