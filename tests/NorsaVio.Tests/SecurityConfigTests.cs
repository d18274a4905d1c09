using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace NorsaVio.Tests;

public class SecurityConfigTests : ConfigFolderTest
{
    [Fact]
    public void GuardianContactSurvivesSaveAndLoadAndPassesIntegrityCheck()
    {
        SecurityConfig cfg = SecurityConfig.Load();
        cfg.GuardianName = "Ann Guardian";
        cfg.GuardianPhone = "+1 (555) 010-0199";
        cfg.Save();

        SecurityConfig loaded = SecurityConfig.Load();

        Assert.Equal("Ann Guardian", loaded.GuardianName);
        Assert.Equal("+1 (555) 010-0199", loaded.GuardianPhone);
        Assert.True(loaded.ValidateIntegrity());
    }

    [Fact]
    public void HandEditedClaimsOfProtectionAndLicenceAreClearedRewrittenAndLogged()
    {
        new SecurityConfig { GuardianName = "Ann Guardian" }.Save();
        JsonNode json = JsonNode.Parse(File.ReadAllText(ConfigPath))!;
        json["IsProtected"] = true;
        json["LicenseKey"] = "forged-key";
        File.WriteAllText(ConfigPath, json.ToJsonString());

        SecurityConfig loaded = SecurityConfig.Load();

        Assert.False(loaded.IsProtected);
        Assert.Null(loaded.LicenseKey);
        Assert.Equal("Ann Guardian", loaded.GuardianName);
        Assert.Contains("SecurityConfig tamper detected", LogText());

        SecurityConfig rewritten = JsonSerializer.Deserialize<SecurityConfig>(File.ReadAllText(ConfigPath))!;
        Assert.True(rewritten.ValidateIntegrity());
    }

    [Fact]
    public void IntegrityWithoutHashHoldsOnlyWhileNothingIsClaimed()
    {
        Assert.True(new SecurityConfig { GuardianName = "Ann Guardian" }.ValidateIntegrity());
        Assert.False(new SecurityConfig { IsProtected = true }.ValidateIntegrity());
    }

    [Fact]
    public void SaveKeepsStoredPinAndLicenceWhenTheObjectInMemoryHasNone()
    {
        new SecurityConfig { EncryptedPin = "stored-pin", LicenseKey = "stored-key" }.Save();

        new SecurityConfig { GuardianName = "Bob Guardian" }.Save();
        SecurityConfig loaded = SecurityConfig.Load();

        Assert.Equal("stored-pin", loaded.EncryptedPin);
        Assert.Equal("stored-key", loaded.LicenseKey);
        Assert.Equal("Bob Guardian", loaded.GuardianName);
    }

    [Fact]
    public void PinChecksRefuseWhileNoPinIsSet()
    {
        SecurityConfig cfg = new();

        Assert.False(cfg.TryChangePin("1234", "5678", out string error));
        Assert.Equal("No PIN is currently set.", error);
        Assert.False(cfg.VerifyPin("1234"));
    }
}
