using DashboardCapture.Models;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// Helper class for resolving Azure DevOps Wiki page paths based on configuration.
/// </summary>
public static class AzureWikiPathHelper
{
    /// <summary>
    /// Resolves the full Azure Wiki page path from the output configuration.
    /// </summary>
    /// <param name="output">The output configuration containing directory and file name.</param>
    /// <param name="config">The Azure Wiki configuration containing page path prefix.</param>
    /// <returns>The full wiki page path starting with '/' and uses forward slashes.</returns>
    public static string ResolveWikiPagePath(OutputConfig output, AzureWikiConfig config)
    {
        var directoryPath = output.Directory.Replace('\\', '/').Trim('/');

        if (!string.IsNullOrWhiteSpace(config.PagePath))
        {
            var prefix = config.PagePath.Replace('\\', '/').Trim('/');
            return "/" + prefix + "/" + directoryPath;
        }

        return "/" + directoryPath;
    }

    /// <summary>
    /// Extracts the section ID from the output file name by stripping the file extension.
    /// </summary>
    public static string GetSectionId(string fileName)
    {
        return Path.GetFileNameWithoutExtension(fileName);
    }
}
