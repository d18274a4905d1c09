using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorsaVio;

/// <summary>
/// Checks activation keys of the form "payload.signature", both Base64: the payload is the UTF-8
/// JSON of a <see cref="LicensePayload"/>, the signature ECDSA P-256 / SHA-256 over its bytes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LicenseManager
{
    private const string ProductName = "NorsaVio";

    /// <summary>
    /// The vendor's public key (SubjectPublicKeyInfo). Keys are signed with its private half,
    /// which never ships.
    /// </summary>
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElCX0Zv2He/GSVAb8PfVuXLW0TTZX9VIG5ZnxrWyRnQ1M5vEP5PMtJkA0v8xBY3A00ZypvIUKiQ6mD5yYlkSm+Q==";

    /// <summary>
    /// True only for a key signed by the vendor for this product and this machine that has not
    /// expired. A malformed key gives false, never an exception.
    /// </summary>
    public static bool Verify(string key)
    {
        try
        {
            string[] parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;

            byte[] payloadBytes = Convert.FromBase64String(parts[0]);
            byte[] signature = Convert.FromBase64String(parts[1]);

            using ECDsa vendor = ECDsa.Create();
            vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            if (!vendor.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256)) return false;

            LicensePayload? payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);

            // Stored machine values may be lower case, while GetMachineHash returns upper case.
            return payload != null &&
                   payload.Product == ProductName &&
                   string.Equals(payload.Machine, MachineFingerprint.GetMachineHash(), StringComparison.OrdinalIgnoreCase) &&
                   (!payload.ExpiresUtc.HasValue || payload.ExpiresUtc.Value > DateTime.UtcNow);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsLicensed(SecurityConfig cfg) => cfg.HasLicense() && Verify(cfg.LicenseKey!);
}
