/*
 * Wires the delivery service named by AppConfig.OutputStorage into dependency injection. Each
 * choice's config object and helpers are registered as singletons, so one instance of each is
 * shared for the run.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using DashboardCapture.Services.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace DashboardCapture.Services;

/// <summary>
/// Registers the <see cref="IOutputStorage"/> that AppConfig.OutputStorage names, with what it needs.
/// An unknown name registers none; the config validator reports it.
/// </summary>
public static class OutputStorageRegistrar
{
    public static void Register(IServiceCollection services, AppConfig config)
    {
        // For an unmatched name, resolving IOutputStorage later fails, as with any unregistered
        // service.
        switch (config.OutputStorage)
        {
            case "FileSystem":
                services.AddSingleton<IOutputStorage, FileSystemStorage>();
                break;
            case "AzureWiki":
                // Registers the loaded AzureWikiConfig instance itself, so services that ask for
                // it receive exactly these settings.
                services.AddSingleton(config.AzureWiki);
                services.AddSingleton<HttpClient>();
                services.AddSingleton<IAzureWikiApiClient, AzureWikiApiClient>();
                services.AddSingleton<AzureWikiRetryExecutor>();
                services.AddSingleton<IOutputStorage, AzureWikiStorage>();
                break;
            case "Email":
                services.AddSingleton(config.Email);
                services.AddSingleton<IEmailSender, SmtpEmailSender>();
                services.AddSingleton<IOutputStorage, EmailStorage>();
                break;
        }
    }
}
