/*
 * Checks DemoLicense's time estimate, and that nothing plays without a receipt signed by the key
 * embedded in the assembly. Fresh builds a license in a new temp folder for a fixed device ID,
 * with fixed values from both clock callbacks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class DemoLicenseTests
{
    /// <summary>
    /// Copies the public key embedded under the resource name Zallalia.DemoPublicKey.
    /// </summary>
    private static byte[] ShippedKey()
    {
        using var stream = typeof(DemoLicense).Assembly.GetManifestResourceStream("Zallalia.DemoPublicKey")!;
        using var copy = new MemoryStream(); stream.CopyTo(copy); return copy.ToArray();
    }

    private static DemoLicense Fresh(out string folder)
    {
        folder = Path.Combine(Path.GetTempPath(), "zjp-license-" + Guid.NewGuid().ToString("N"));
        return new DemoLicense(folder, new string('a', 64), ShippedKey(), () => 1_700_000_000_000, () => 5_000);
    }

    [Fact]
    public void EstimateTrustsTheTickCountUnlessTheClocksDisagree()
    {
        // The first case adds 59,100 - 100 = 59,000 to 1,000,000, and the second adds 500,010 - 10
        // instead. The fourth case and the all-zero fifth give -1.
        Assert.Equal(1_059_000, DemoLicense.Estimate(1_000_000, 10, 100, 60_010, 59_100));
        Assert.Equal(1_500_000, DemoLicense.Estimate(1_000_000, 10, 100_000, 500_010, 50));
        Assert.Equal(1_000_000, DemoLicense.Estimate(1_000_000, 100_000, 100_000, 0, 50));
        Assert.Equal(-1, DemoLicense.Estimate(1_000_000, 200_000, 100_000, 0, 50));
        Assert.Equal(-1, DemoLicense.Estimate(0, 0, 0, 1, 1));
    }

    [Fact]
    public void WithoutAReceiptNothingPlays()
    {
        var license = Fresh(out _);
        Assert.False(license.CanPlay);
        Assert.False(license.Full);
        Assert.Equal("Start je proefperiode van 3 dagen", license.Status);
        Assert.Equal("AAAAAAAAAAAA", license.Reference);
    }

    [Fact]
    public void ReceiptWithAForeignSignatureIsRefusedAndNotStored()
    {
        var license = Fresh(out var folder);
        // A well-formed full-license payload for this device, signed with a freshly generated RSA
        // key rather than the shipped one.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { app = DemoLicense.AppId, device = new string('a', 64), kind = "full", start = 1L, expires = 0L, issued = 2L, nonce = "n" });
        using var forger = RSA.Create(2048);
        var envelope = JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(forger.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });

        var error = Assert.Throws<InvalidDataException>(() => license.Accept(envelope, "n"));
        Assert.Equal("Activatiehandtekening klopt niet.", error.Message);
        Assert.False(license.CanPlay);
        // The refused envelope is not written to license.dat.
        Assert.False(File.Exists(Path.Combine(folder, "license.dat")));
        Directory.CreateDirectory(folder);
        // Even written there by hand, it does not make a new instance playable.
        File.WriteAllBytes(Path.Combine(folder, "license.dat"), Encoding.UTF8.GetBytes(envelope));
        Assert.False(new DemoLicense(folder, new string('a', 64), ShippedKey(), () => 1, () => 1).CanPlay);
        Directory.Delete(folder, true);
    }
}
