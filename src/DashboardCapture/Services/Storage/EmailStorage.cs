using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Extensions.Logging;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// Output-storage provider that accumulates every captured image in memory and
/// delivers them as a single email digest via <see cref="IEmailSender"/> when
/// <see cref="FinalizeAsync"/> is called.
///
/// Never writes to disk — captures file names and raw bytes in-memory only.
/// Thread-safety: thread-safe writer (<see cref="SaveAsync"/>), single-threaded
/// reader (<see cref="FinalizeAsync"/>).
/// </summary>
public class EmailStorage : IOutputStorage
{
    private readonly EmailConfig _config;
    private readonly IEmailSender _emailSender;
    private readonly ILogger<EmailStorage> _logger;
    private readonly object _gate = new();
    private readonly List<(string FileName, byte[] Data)> _buffer = [];

    public EmailStorage(EmailConfig config, IEmailSender emailSender, ILogger<EmailStorage> logger)
    {
        _config = config;
        _emailSender = emailSender;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task SaveAsync(byte[] data, OutputConfig output)
    {
        lock (_gate)
        {
            _buffer.Add((output.FileName, data));
        }
        _logger.LogInformation("  Queued for email digest: {FileName}", output.FileName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds and sends a single email digest containing all buffered captures.
    /// Called once after all dashboards have been processed.
    /// </summary>
    public async Task FinalizeAsync()
    {
        List<(string FileName, byte[] Data)> captures;
        lock (_gate)
        {
            captures = new List<(string FileName, byte[] Data)>(_buffer);
            _buffer.Clear();
        }

        if (captures.Count == 0)
        {
            _logger.LogWarning("No captures to email; skipping digest.");
            return;
        }

        var message = EmailDigestBuilder.Build(_config, captures, DateTimeOffset.Now);
        await _emailSender.SendAsync(message);
        _logger.LogInformation("Emailed digest with {Count} capture(s) to {Recipients}", captures.Count, string.Join(", ", _config.To));
    }
}
