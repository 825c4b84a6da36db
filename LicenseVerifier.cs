/*
 * Loads a license JSON file and accepts it only after checks in a fixed order. The order is: the
 * file exists, it parses, the product string matches, the machine id matches, the RSA signature
 * verifies, and the current time is inside the validity window. The first failing check returns
 * its reason. Once parsing succeeds, the license object is attached even to failures, so callers
 * can show its details.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BroadcastPlayout
{
    public static class LicenseVerifier
    {
        // RSA public key (SPKI, Base64) used to verify license signatures
        private const string PublicKeyBase64 =
   "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAt70+nBn7WeUD2KWFwkXFFQYvFXU9UM9" +
   "G7XyO7vyg+6M4ROERPc6Ekcjx6G7TSMviTegMRVvOXrCyHNQn3T2TGK5PZPCXFp2BKq2QcmRvehF" +
   "OdLomXRZg6JtYYn2imKQkppwMH+ojLxGbD6kpUjNeNtqzD5FHZ2scda7HVU2QizfmYK3k68nLREhe" +
   "t95OFTsSImLUB/YOFXQaBbhh3NQmF4fUKt9+J6RahAEyn353KRwXudIGrs7xaBMr5383B6GKQ1Dja" +
   "hs+kTdUxjEMPY+aG8nS5H7QIFbw44z7uN3x51orvn+P0p9OvxsSFNTiVjC+Wc4Icvj4dYfaL4+rkU" +
   "5u+QIDAQAB";

        /// <summary>
        /// License stays null only when the file was missing, unreadable or parsed to null.
        /// </summary>
        public sealed class VerifyResult
        {
            public bool Ok { get; init; }
            public string Reason { get; init; } = "";
            public BelteLinLicense? License { get; init; }
        }

        public static VerifyResult TryLoadAndVerify(string licensePath, string currentMachineId)
        {
            if (!File.Exists(licensePath))
                return new VerifyResult { Ok = false, Reason = "License file not found." };

            BelteLinLicense? lic;
            try
            {
                var json = File.ReadAllText(licensePath);
                // Property names match ignoring case. Any read or parse exception is reported as
                // "unreadable".
                lic = JsonSerializer.Deserialize<BelteLinLicense>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return new VerifyResult { Ok = false, Reason = "License file unreadable." };
            }

            // The JSON literal null deserializes to null rather than throwing, hence this separate
            // check.
            if (lic is null)
                return new VerifyResult { Ok = false, Reason = "License file invalid." };

            if (!string.Equals(lic.Product, "BelteLin", System.StringComparison.OrdinalIgnoreCase))
                return new VerifyResult { Ok = false, Reason = "License is not for BelteLin.", License = lic };

            // Comparison ignores case, so an id typed in lower-case hex still matches.
            if (!string.Equals(lic.MachineId, currentMachineId, System.StringComparison.OrdinalIgnoreCase))
                return new VerifyResult { Ok = false, Reason = "License is not for this machine.", License = lic };

            if (PublicKeyBase64.StartsWith("TODO", System.StringComparison.OrdinalIgnoreCase))
                return new VerifyResult { Ok = false, Reason = "Public key not configured.", License = lic };

            var sigOk = VerifySignature(lic);
            if (!sigOk)
                return new VerifyResult { Ok = false, Reason = "License signature invalid.", License = lic };

            // Both bounds are converted with ToUniversalTime, which treats a value of Unspecified
            // kind as local time. A null NotAfterUtc means no expiry.
            var now = DateTime.UtcNow;
            if (now < lic.NotBeforeUtc.ToUniversalTime())
                return new VerifyResult { Ok = false, Reason = "License not active yet.", License = lic };

            if (lic.NotAfterUtc is not null && now > lic.NotAfterUtc.Value.ToUniversalTime())
                return new VerifyResult { Ok = false, Reason = "License expired.", License = lic };

            return new VerifyResult { Ok = true, Reason = "OK", License = lic };
        }

        /// <summary>
        /// Requires a Base64 RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of
        /// CanonicalPayload. An empty or non-Base64 signature returns false without throwing.
        /// </summary>
        private static bool VerifySignature(BelteLinLicense lic)
        {
            if (string.IsNullOrWhiteSpace(lic.Signature))
                return false;

            byte[] sig;
            try { sig = Convert.FromBase64String(lic.Signature); }
            catch { return false; }

            var data = Encoding.UTF8.GetBytes(CanonicalPayload(lic));

            var rsa = RSA.Create();
            try
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            finally { rsa.Dispose(); }
        }
        /// <summary>
        /// Joins nine fields with "|": five trimmed strings with null read as empty, both limits,
        /// and both dates in UTC round-trip "O" format. A license without NotAfterUtc ends in a
        /// trailing "|". EntitlementType and Signature are left out.
        /// </summary>
        public static string CanonicalPayload(BelteLinLicense lic)
        {
            // MUST match your license generator exactly.
            return string.Join("|",
                (lic.Product ?? "").Trim(),
                (lic.LicenseId ?? "").Trim(),
                (lic.MachineId ?? "").Trim(),
                (lic.IssuedTo ?? "").Trim(),

                (lic.Edition ?? "").Trim(),
                lic.MaxTabs.ToString(),
                lic.MaxClips.ToString(),
                lic.NotBeforeUtc.ToUniversalTime().ToString("O"),
                lic.NotAfterUtc?.ToUniversalTime().ToString("O") ?? ""
            );
        }
    }
}
