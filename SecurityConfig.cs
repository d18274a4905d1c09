/*
 * Keeps the program's settings as a JSON file under the common application data folder, guarded by
 * a PIN hash and an integrity hash. Load reads the file and resets the protected and license
 * fields when the stored integrity hash doesn't match. It also converts a reversibly stored PIN
 * into a PBKDF2 hash. Every write goes through WriteConfig, which first recomputes the integrity
 * hash over every other property plus a machine fingerprint. PIN methods change only the object,
 * so callers must Save afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;

namespace NorsaVio
{
    [SupportedOSPlatform("windows")]
    public sealed class SecurityConfig
    {
        public int ConfigVersion { get; set; } = 2;
        public bool IsProtected { get; set; }
        public string? EncryptedPin { get; set; }
        public bool StartWithWindows { get; set; } = true;
        public string? GuardianName { get; set; }
        public string? GuardianPhone { get; set; }
        public string SupportPhone { get; set; } = "555-010-0100";
        public bool PortableLockdown { get; set; } = true;
        public string? LicenseKey { get; set; }
        public DateTime? LicenseActivatedUtc { get; set; }
        public string? IntegrityHash { get; set; }
        internal static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorsaVio");

        private static string ConfigPath =>
            Path.Combine(ConfigDir, "config.json");

        public static SecurityConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return CreateDefault();

                var json = File.ReadAllText(ConfigPath);
                // A literal JSON null yields the default. A parse error falls to the outer catch,
                // which also returns the default and leaves the file untouched.
                var cfg = JsonSerializer.Deserialize<SecurityConfig>(json) ?? CreateDefault();

                if (string.IsNullOrWhiteSpace(cfg.SupportPhone))
                {
                    cfg.SupportPhone = "555-010-0100";
                }

                // A mismatch clears only the protected and license fields; the PIN and guardian
                // details are kept. The reset state is written back with a fresh hash, so the next
                // Load passes.
                if (!cfg.ValidateIntegrity())
                {
                    try { EventLogger.Write("SecurityConfig tamper detected. Resetting protected/license state."); } catch { }

                    cfg.IsProtected = false;
                    cfg.LicenseKey = null;
                    cfg.LicenseActivatedUtc = null;
                    cfg.IntegrityHash = null;

                    if (string.IsNullOrWhiteSpace(cfg.SupportPhone))
                    {
                        cfg.SupportPhone = "555-010-0100";
                    }

                    cfg.WriteConfig();
                }

                // A PIN stored the old, reversible way is hashed and written back.
                if (cfg.HasPin() && !cfg.EncryptedPin!.StartsWith(PinHashPrefix))
                {
                    try
                    {
                        // If unprotecting fails, the catch keeps the old value, and VerifyPin
                        // still reads it the old way.
                        cfg.EncryptedPin = HashPin(UnprotectFromBase64(cfg.EncryptedPin));
                        cfg.WriteConfig();
                    }
                    catch { }
                }

                return cfg;
            }
            catch
            {
                return CreateDefault();
            }
        }

        /// <summary>
        /// Blank in-memory PIN, license key or activation time are filled from the file on disk
        /// before writing. As a result, Save cannot clear any of these three once they are stored.
        /// An unreadable file is ignored.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(ConfigDir);

            if (File.Exists(ConfigPath))
            {
                try
                {
                    var diskJson = File.ReadAllText(ConfigPath);
                    var disk = JsonSerializer.Deserialize<SecurityConfig>(diskJson);

                    if (disk != null)
                    {

                        if (string.IsNullOrWhiteSpace(EncryptedPin) && !string.IsNullOrWhiteSpace(disk.EncryptedPin))
                            EncryptedPin = disk.EncryptedPin;

                        if (string.IsNullOrWhiteSpace(LicenseKey) && !string.IsNullOrWhiteSpace(disk.LicenseKey))
                            LicenseKey = disk.LicenseKey;

                        if (!LicenseActivatedUtc.HasValue && disk.LicenseActivatedUtc.HasValue)
                            LicenseActivatedUtc = disk.LicenseActivatedUtc;
                    }
                }
                catch
                {
                }
            }

            WriteConfig();
        }

        private void WriteConfig()
        {
            // Recomputed just before serialising so the written hash matches the written values.
            // Because the hash includes EncryptedPin, a PIN change must be saved through here to
            // stay valid.
            IntegrityHash = ComputeIntegrityHash();

            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Unlike Save, this doesn't create ConfigDir. When called from Load, the folder
            // already exists because the file was just read.
            File.WriteAllText(ConfigPath, json);
        }

        public bool HasPin() => !string.IsNullOrWhiteSpace(EncryptedPin);

        public bool HasLicense() => !string.IsNullOrWhiteSpace(LicenseKey);

        public void SetPinPlaintext(string pin)
        {
            // A first PIN is set here without the 4 to 8 length check that TryChangePin applies.
            // It lives only in memory until Save.
            if (HasPin()) throw new InvalidOperationException("PIN already set. Use TryChangePin().");
            EncryptedPin = HashPin(pin);
        }

        public bool VerifyPin(string pin)
        {
            if (string.IsNullOrWhiteSpace(EncryptedPin)) return false;
            if (pin is null) return false;

            try
            {
                // The stored form is pbkdf2:salt:hash. The salt (second part) is reused, so the
                // same PIN reproduces the same whole string, which is then compared.
                if (EncryptedPin.StartsWith(PinHashPrefix))
                    return SecureEquals(HashPin(pin, Convert.FromBase64String(EncryptedPin.Split(':')[1])), EncryptedPin);

                // A PIN stored before PINs were hashed is still read the old way.
                var stored = UnprotectFromBase64(EncryptedPin);
                return SecureEquals(stored, pin);
            }
            catch
            {
                return false;
            }
        }

        public bool TryChangePin(string currentPin, string newPin, out string error)
        {
            error = "";

            if (!HasPin())
            {
                error = "No PIN is currently set.";
                return false;
            }

            if (!VerifyPin(currentPin))
            {
                error = "Incorrect current PIN.";
                return false;
            }

            // Length counts characters, not digits, so letters are accepted too.
            if (string.IsNullOrWhiteSpace(newPin) || newPin.Length < 4 || newPin.Length > 8)
            {
                error = "New PIN must be 4 to 8 characters.";
                return false;
            }

            // Only the object changes; the caller must Save to persist the new PIN.
            EncryptedPin = HashPin(newPin);
            return true;
        }

        public bool ValidateIntegrity()
        {
            // With no hash, the file is valid only if it claims nothing to protect: not protected,
            // no license key and no activation time. A fresh default passes this check; a
            // hand-added license without a hash doesn't.
            if (string.IsNullOrWhiteSpace(IntegrityHash))
                return !IsProtected && string.IsNullOrWhiteSpace(LicenseKey) && !LicenseActivatedUtc.HasValue;

            try
            {
                string expected = ComputeIntegrityHash();
                return SecureEquals(expected, IntegrityHash);
            }
            catch
            {
                return false;
            }
        }

        private string ComputeIntegrityHash()
        {
            string fingerprint;
            // An unreadable fingerprint becomes an empty string, so the hash still computes. It
            // then differs from a hash made while the fingerprint was readable.
            try { fingerprint = MachineFingerprint.GetMachineHash() ?? ""; }
            catch { fingerprint = ""; }

            // Fields are joined with "|" in a fixed order, and the date uses the round-trip "O"
            // format. Reordering or adding a field changes every hash, so existing files would
            // fail ValidateIntegrity.
            var raw = string.Join("|",
                ConfigVersion.ToString(),
                IsProtected ? "1" : "0",
                EncryptedPin ?? "",
                StartWithWindows ? "1" : "0",
                GuardianName ?? "",
                GuardianPhone ?? "",
                SupportPhone ?? "",
                PortableLockdown ? "1" : "0",
                LicenseKey ?? "",
                LicenseActivatedUtc?.ToString("O") ?? "",
                fingerprint
            );

            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(raw);
            var hash = sha.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }

        private static SecurityConfig CreateDefault()
        {
            return new SecurityConfig
            {
                ConfigVersion = 2,
                IsProtected = false,
                EncryptedPin = null,
                StartWithWindows = true,
                GuardianName = null,
                GuardianPhone = null,
                SupportPhone = "555-010-0100",
                PortableLockdown = true,
                LicenseKey = null,
                LicenseActivatedUtc = null,
                IntegrityHash = null
            };
        }

        private const string PinHashPrefix = "pbkdf2:";

        /// <summary>
        /// Stores a salted PBKDF2 hash, so no account that reads the config file can turn it back
        /// into the PIN. A new salt is drawn unless a stored one is given to check a PIN against.
        /// </summary>
        private static string HashPin(string plaintext, byte[]? salt = null)
        {
            // 16 fresh random bytes per new PIN, so equal PINs are stored as different strings.
            salt ??= RandomNumberGenerator.GetBytes(16);
            // 100,000 SHA-256 iterations produce 32 bytes. Changing any of these parameters stops
            // existing hashes from verifying.
            var hash = Rfc2898DeriveBytes.Pbkdf2(plaintext, salt, 100_000, HashAlgorithmName.SHA256, 32);
            return PinHashPrefix + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        private static string UnprotectFromBase64(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            // LocalMachine scope, as the PIN was once stored: any account on this machine can
            // unprotect the value, which is why Load replaces it with a hash.
            var unprotected = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(unprotected);
        }

        private static bool SecureEquals(string a, string b)
        {
            if (a is null || b is null) return false;

            var ba = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);

            // Only the length check exits early. After it, every byte is compared, so the time
            // taken doesn't depend on where the first difference lies.
            if (ba.Length != bb.Length) return false;

            int diff = 0;
            for (int i = 0; i < ba.Length; i++)
                diff |= ba[i] ^ bb[i];

            return diff == 0;
        }
    }
}
