/*
 * Writes a byte array to a file in the folder named by OutputConfig. Relative folders go under the
 * user's Downloads folder, environment variables are expanded, and a missing folder is created. An
 * existing file is refused unless Overwrite is set.
 */
using DashboardCapture.Interfaces;
using DashboardCapture.Models;

namespace DashboardCapture.Services.Storage;

public class FileSystemStorage : IOutputStorage
{
    public async Task SaveAsync(byte[] data, OutputConfig output)
    {
        var path = ResolveOutputPath(output);
        await File.WriteAllBytesAsync(path, data);
    }

    private static string ResolveOutputPath(OutputConfig output)
    {
        var directory = output.Directory;

        if (!Path.IsPathRooted(directory))
        {
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            directory = Path.Combine(downloads, directory);
        }

        directory = Environment.ExpandEnvironmentVariables(directory);
        directory = Path.GetFullPath(directory);

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var fullPath = Path.Combine(directory, output.FileName);

        // With Overwrite false, an existing file stops the save before any bytes are written, but
        // the folder has already been created by this point.
        if (!output.Overwrite && File.Exists(fullPath))
        {
            throw new InvalidOperationException(
                $"File already exists and Overwrite is false: {fullPath}");
        }

        return fullPath;
    }
}
