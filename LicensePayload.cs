namespace NorsaVio;

/// <summary>
/// Payload stored inside a license file.
/// </summary>
public sealed class LicensePayload
{
    public string? Product { get; set; }

    /// <summary>64-char hex (lowercase or uppercase) from <see cref="MachineFingerprint.GetMachineHash"/>.</summary>
    public string? Machine { get; set; }

    public string? Version { get; set; }

    /// <summary>
    /// Nullable; absence is not treated here as either unissued or expired.
    /// </summary>
    public DateTime? IssuedAtUtc { get; set; }

    public DateTime? ExpiresUtc { get; set; }
}
