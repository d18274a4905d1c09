using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorsaVio;

/// <summary>
/// Produces a stable 64-character hex hash for this Windows machine (SHA-256 of MachineGuid + host info).
/// Intended for license binding — use only on Windows (reads registry).
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineFingerprint
{
    /// <summary>
    /// Returns a 64-character uppercase hex string (SHA-256).
    /// </summary>
    public static string GetMachineHash()
    {
        string source = BuildFingerprintSource();
        using SHA256 sha = SHA256.Create();
        // Any change to the source string's fields, order or casing changes every hash and unbinds
        // existing licenses.
        byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        // Convert.ToHexString emits uppercase, so comparisons against stored values must ignore
        // case.
        return Convert.ToHexString(bytes);
    }

    private static string BuildFingerprintSource()
    {
        // Canonical MachineGuid — present on all supported Windows versions.
        string machineGuid = ReadMachineGuid();
        // Trimmed here and again when joined, so surrounding whitespace in the host name never
        // changes the hash.
        string machine = Environment.MachineName?.Trim() ?? "";
        string arch = Environment.Is64BitOperatingSystem ? "64" : "32";

        // Pipe-separated segments keep fields distinguishable if guid is empty (rare).
        string input = string.Join("|",
            "NorsaVio",
            "v1",
            machineGuid.Trim().ToLowerInvariant(),
            machine.Trim().ToLowerInvariant(),
            arch);

        return input;
    }

    private static string ReadMachineGuid()
    {
        // Prefer 64-bit registry view, then 32-bit (compat).
        string? guid = ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry64,
            @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        if (!string.IsNullOrWhiteSpace(guid))
        {
            // Returned untrimmed; the caller trims and lowercases before hashing.
            return guid;
        }

        guid = ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry32,
            @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        if (!string.IsNullOrWhiteSpace(guid))
        {
            return guid;
        }

        // Last resort (should be rare on Windows).
        return Environment.MachineName ?? "unknown-machine";
    }

    private static string? ReadRegistryString(RegistryHive hive, RegistryView view, string subKeyPath, string valueName)
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = baseKey.OpenSubKey(subKeyPath, writable: false);
            // A missing key or a value that is not a string yields null, which makes the caller
            // try the next view.
            return key?.GetValue(valueName) as string;
        }
        catch
        {
            // Any registry failure counts as "not found" so fingerprinting never throws from here.
            return null;
        }
    }
}
