/*
 * Checks that LicenseManager refuses malformed strings and a well-formed key for this machine that
 * is signed with a newly generated P-256 key instead of the vendor's.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace NorsaVio.Tests;

public class LicenseManagerTests
{
    /// <summary>
    /// Well formed and naming this machine, but signed with a key that is not the vendor's.
    /// </summary>
    private static string ForeignSignedKey()
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload
        {
            Product = "NorsaVio",
            Machine = MachineFingerprint.GetMachineHash(),
            IssuedAtUtc = DateTime.UtcNow
        });

        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload names the right product and machine, so only the signature check in Verify
        // can refuse this key.
        byte[] signature = other.SignData(payload, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);
    }

    [Fact]
    public void VerifyRefusesMalformedAndForeignSignedKeys()
    {
        // "" and "not-a-key" split into one part; "@@@.###" splits into two but is not Base64, so
        // FromBase64String throws and Verify's catch returns false.
        Assert.False(LicenseManager.Verify(""));
        Assert.False(LicenseManager.Verify("not-a-key"));
        Assert.False(LicenseManager.Verify("@@@.###"));
        Assert.False(LicenseManager.Verify(ForeignSignedKey()));
    }

    [Fact]
    public void IsLicensedNeedsAStoredKeyThatVerifies()
    {
        Assert.False(LicenseManager.IsLicensed(new SecurityConfig()));
        Assert.False(LicenseManager.IsLicensed(new SecurityConfig { LicenseKey = ForeignSignedKey() }));
    }
}
