/*
 * Takes SecurityConfig through the real config.json: contact fields survive Save and Load, a hand
 * edit claiming protection or a licence is undone, logged and rewritten, Save keeps a stored PIN
 * and key the saved object lacks, and the PIN is kept as a salted PBKDF2 hash that can be checked
 * and changed. The base class makes each test start without config.json.
 */
using System.Security.Cryptography;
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
        // Editing the raw JSON bypasses Save, so the file now claims protection and a licence that
        // Save never wrote.
        JsonNode json = JsonNode.Parse(File.ReadAllText(ConfigPath))!;
        json["IsProtected"] = true;
        json["LicenseKey"] = "forged-key";
        File.WriteAllText(ConfigPath, json.ToJsonString());

        SecurityConfig loaded = SecurityConfig.Load();

        Assert.False(loaded.IsProtected);
        Assert.Null(loaded.LicenseKey);
        Assert.Equal("Ann Guardian", loaded.GuardianName);
        Assert.Contains("SecurityConfig tamper detected", LogText());

        // The file is read directly instead of through Load, to check that Load wrote back a
        // config that passes the integrity check by itself.
        SecurityConfig rewritten = JsonSerializer.Deserialize<SecurityConfig>(File.ReadAllText(ConfigPath))!;
        Assert.True(rewritten.ValidateIntegrity());
    }

    [Fact]
    public void IntegrityWithoutHashHoldsOnlyWhileNothingIsClaimed()
    {
        Assert.True(new SecurityConfig { GuardianName = "Ann Guardian" }.ValidateIntegrity());
        // A config that claims nothing validates without a hash, while claiming IsProtected alone
        // is enough to fail.
        Assert.False(new SecurityConfig { IsProtected = true }.ValidateIntegrity());
    }

    [Fact]
    public void SaveKeepsStoredPinAndLicenceWhenTheObjectInMemoryHasNone()
    {
        new SecurityConfig { EncryptedPin = "stored-pin", LicenseKey = "stored-key" }.Save();

        // This object has no PIN or key, yet the first save's values survive, so Save merges with
        // the file on disk instead of overwriting it.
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

    [Fact]
    public void PinIsStoredAsSaltedHashThatVerifiesAndChangesAfterSaveAndLoad()
    {
        SecurityConfig cfg = SecurityConfig.Load();
        cfg.SetPinPlaintext("1234");
        cfg.Save();

        SecurityConfig loaded = SecurityConfig.Load();
        string[] parts = loaded.EncryptedPin!.Split(':');
        // The stored form is "pbkdf2:salt:hash" with Base64 parts; PBKDF2-SHA256 with 100,000
        // iterations and a 32-byte output over the stored salt must give the stored hash.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2("1234", Convert.FromBase64String(parts[1]), 100_000, HashAlgorithmName.SHA256, 32);

        Assert.Equal("pbkdf2", parts[0]);
        Assert.Equal(Convert.ToBase64String(hash), parts[2]);
        Assert.True(loaded.VerifyPin("1234"));
        Assert.False(loaded.VerifyPin("4321"));
        Assert.True(loaded.TryChangePin("1234", "5678", out _));
        Assert.True(loaded.VerifyPin("5678"));
        Assert.False(loaded.VerifyPin("1234"));
    }
}
