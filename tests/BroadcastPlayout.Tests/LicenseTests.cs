using System.Text.Json;
using Xunit;

namespace BroadcastPlayout.Tests;

// No valid licence can be made here (the private key is not in the program), so only refusals.
public class LicenseTests
{
    private const string Machine = "CP-1A2B3C4D-5E6F7081-92A3B4C5-D6E7F809";

    private static string Licence(string product = "BelteLin", string machine = Machine,
        string? signature = null, DateTime? notAfter = null) =>
        JsonSerializer.Serialize(new BelteLinLicense
        {
            Product = product,
            LicenseId = "L-0001",
            MachineId = machine,
            IssuedTo = "Test Station",
            MaxTabs = 10,
            MaxClips = 500,
            NotBeforeUtc = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            NotAfterUtc = notAfter,
            Signature = signature ?? Convert.ToBase64String(Enumerable.Range(0, 256).Select(i => (byte)(i * 7)).ToArray())
        });

    public static IEnumerable<object?[]> Refusals() => new[]
    {
        new object?[] { null, "License file not found.", false },
        new object?[] { "{ \"Product\": \"BelteLin\", ", "License file unreadable.", false },
        new object?[] { "null", "License file invalid.", false },
        new object?[] { Licence(product: "OtherApp"), "License is not for BelteLin.", true },
        new object?[] { Licence(machine: "CP-00000000-00000000-00000000-00000000"), "License is not for this machine.", true },
        // Forged signatures: random bytes, not Base64, none, and one on an expired licence
        // (dates are only read once the signature holds). Product and machine match ignoring case.
        new object?[] { Licence(), "License signature invalid.", true },
        new object?[] { Licence(product: "belteLIN", machine: Machine.ToLowerInvariant(), signature: "not*base64"), "License signature invalid.", true },
        new object?[] { Licence(signature: " "), "License signature invalid.", true },
        new object?[] { Licence(notAfter: new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc)), "License signature invalid.", true },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Licence_files_that_do_not_verify_are_refused_with_their_reason(string? fileText, string reason, bool keepsLicence)
    {
        var dir = Directory.CreateTempSubdirectory("bp-lic-").FullName;
        try
        {
            var path = Path.Combine(dir, "beltelin.lic");
            if (fileText != null)
                File.WriteAllText(path, fileText);

            var result = LicenseVerifier.TryLoadAndVerify(path, Machine);

            Assert.False(result.Ok);
            Assert.Equal(reason, result.Reason);
            // The main window reads the licence back from refusals (expiry warning).
            Assert.Equal(keepsLicence, result.License != null);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
