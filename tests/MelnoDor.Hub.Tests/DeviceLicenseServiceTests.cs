/*
 * Tests DeviceLicenseService in temporary folders: a saved activation token gives its payload's
 * exp claim as the expiry for its SKU, a malformed token gives none, the device id lasts per
 * folder, and ExpiryNotice words each state against a given now.
 */
using System.Text;
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

public sealed class DeviceLicenseServiceTests
{
    /// <summary>
    /// Encodes JSON as an unpadded base64url segment, the way JWT parts are written.
    /// </summary>
    private static string Segment(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void A_saved_token_gives_its_expiry_for_its_sku_and_the_device_id_is_kept()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var licenses = new DeviceLicenseService(folder);
        var expiry = DateTimeOffset.FromUnixTimeSeconds(1_900_000_000);
        licenses.SaveActivation("DRAROVIO-GD-001", Segment("{\"alg\":\"ES256\"}") + "." + Segment("{\"sub\":\"device\",\"exp\":1900000000}") + ".c2ln");
        // The SKU matches regardless of case; an unknown SKU has no expiry.
        Assert.Equal(expiry, licenses.ReadExpiry("drarovio-gd-001"));
        Assert.Null(licenses.ReadExpiry("DRAROVIO-OTHER"));
        licenses.SaveActivation("DRAROVIO-BAD", "not-a-token");
        Assert.Null(licenses.ReadExpiry("DRAROVIO-BAD"));
        var id = licenses.GetOrCreateDeviceId();
        // Another service on the same folder reads back the same id; a new folder gets a new one.
        Assert.Equal(id, new DeviceLicenseService(folder).GetOrCreateDeviceId());
        Assert.NotEqual(id, new DeviceLicenseService(Directory.CreateTempSubdirectory().FullName).GetOrCreateDeviceId());
    }

    [Fact]
    public void The_notice_names_each_license_state()
    {
        var now = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
        Assert.StartsWith("No license is saved", DeviceLicenseService.ExpiryNotice(null, now));
        Assert.Equal("License expired on 2029-12-31. Refresh the license.", DeviceLicenseService.ExpiryNotice(now.AddDays(-1), now));
        // Seven days ahead still gets the refresh warning, while eight days reads as valid.
        Assert.Equal("License ends within 7 days, on 2030-01-08. Refresh the license.", DeviceLicenseService.ExpiryNotice(now.AddDays(7), now));
        Assert.Equal("License valid until 2030-01-09.", DeviceLicenseService.ExpiryNotice(now.AddDays(8), now));
    }
}
