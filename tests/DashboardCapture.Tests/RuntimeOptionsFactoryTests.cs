/*
 * Shows that --setup sets IsSetupMode, that a setup.pending file in the base directory sets
 * SetupPending, and that Create makes the logs directory with runtime.log inside it.
 */
using DashboardCapture.Services;

namespace DashboardCapture.Tests;

public class RuntimeOptionsFactoryTests
{
    [Fact]
    public void SetupFlagAndPendingMarkerSetTheModes()
    {
        var baseDirectory = Directory.CreateTempSubdirectory().FullName;

        var scheduled = RuntimeOptionsFactory.Create([], baseDirectory);
        Assert.False(scheduled.IsSetupMode);
        Assert.False(scheduled.SetupPending);
        Assert.True(Directory.Exists(scheduled.LogDirectory));
        Assert.Equal(Path.Combine(baseDirectory, "logs", "runtime.log"), scheduled.LogFilePath);

        // An empty marker file is enough to set SetupPending.
        File.WriteAllText(Path.Combine(baseDirectory, "setup.pending"), "");
        var setup = RuntimeOptionsFactory.Create(["--setup"], baseDirectory);
        Assert.True(setup.IsSetupMode);
        Assert.True(setup.SetupPending);

        Directory.Delete(baseDirectory, true);
    }
}
