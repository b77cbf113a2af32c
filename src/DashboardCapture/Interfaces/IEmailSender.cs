using MimeKit;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Sends one email message.
/// </summary>
public interface IEmailSender
{
    Task SendAsync(MimeMessage message);
}
