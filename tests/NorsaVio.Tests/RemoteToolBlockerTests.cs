/*
 * Runs a copy of the sleep binary named anydesk and checks that KillBlockedProcesses, given the
 * loaded configuration, ends it and reports an entry starting with that name, but leaves it
 * running while NORSAVIO_DISABLE is set.
 */
using System.Diagnostics;
using Xunit;

namespace NorsaVio.Tests;

public class RemoteToolBlockerTests : ConfigFolderTest
{
    /// <summary>
    /// A copy of /bin/sleep named like a remote-control tool, run from a temp folder.
    /// </summary>
    private static Process StartFakeAnyDesk()
    {
        string dir = Directory.CreateTempSubdirectory("norsavio-").FullName;
        string exe = Path.Combine(dir, "anydesk");
        // Only the file name changes; the program is still sleep, which with argument 60 outlives
        // the test.
        File.Copy("/bin/sleep", exe);
        return Process.Start(exe, "60");
    }

    [Fact]
    public void ClosesARunningRemoteToolAndReportsIt()
    {
        using Process tool = StartFakeAnyDesk();

        IReadOnlyList<string> killed = new RemoteToolBlocker().KillBlockedProcesses(SecurityConfig.Load());

        Assert.Contains(killed, k => k.StartsWith("anydesk", StringComparison.Ordinal));
        Assert.True(tool.WaitForExit(5000));
    }

    [Fact]
    public void ClosesNothingWhileDisabled()
    {
        using Process tool = StartFakeAnyDesk();
        Environment.SetEnvironmentVariable("NORSAVIO_DISABLE", "1");

        try
        {
            Assert.Empty(new RemoteToolBlocker().KillBlockedProcesses(SecurityConfig.Load()));
            Assert.False(tool.HasExited);
        }
        finally
        {
            // The variable is process-wide, so finally clears it before later tests run, and kills
            // the tool the blocker left running.
            Environment.SetEnvironmentVariable("NORSAVIO_DISABLE", null);
            tool.Kill();
        }
    }
}
