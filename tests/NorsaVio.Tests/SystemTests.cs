/*
 * Exercises system helpers on a machine without the service or a registry: the service is reported
 * absent and cannot be started, enabling run at login stays off and logs its error, and the
 * machine hash is 64 upper-case hex characters that repeat between calls.
 */
using Xunit;

namespace NorsaVio.Tests;

public class SystemTests : ConfigFolderTest
{
    [Fact]
    public void MissingServiceIsReportedNotInstalledAndCannotBeStarted()
    {
        const string name = "NorsaVio Service";

        Assert.False(ServiceDetector.IsServiceInstalled(name));
        Assert.False(ServiceDetector.IsServiceRunning(name));
        Assert.False(ServiceDetector.TryStartServiceIfStopped(name, out string message));
        Assert.StartsWith("Could not start NorsaVio Service:", message);
    }

    [Fact]
    public void RunAtLoginWithoutARegistryIsOffAndLogsItsError()
    {
        StartupManager.SetRunAtLogin(true);

        Assert.False(StartupManager.IsRunAtLoginEnabled());
        Assert.Contains("StartupManager error:", LogText());
    }

    [Fact]
    public void ActivationIdIsStableUpperCaseHex()
    {
        string id = MachineFingerprint.GetMachineHash();

        Assert.Matches("^[0-9A-F]{64}$", id);
        Assert.Equal(id, MachineFingerprint.GetMachineHash());
    }
}
