using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelnoDor.Hub.Services;

/// <summary>
/// This computer's device identity and the license tokens saved for it. Everything lives in the DRAROVIO
/// folder under the user's local application data: the device id in "device-id" and each SKU's token in
/// "Licenses/{SKU}.license", where the plug-in reads it. The Hub only reads a token's expiry; the plug-in
/// verifies its signature.
/// </summary>
public sealed class DeviceLicenseService(string? dataFolder = null)
{
    private readonly string folder = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO");
    private string? deviceId;

    public string DeviceName => Environment.MachineName;

    /// <summary>SHA-256 hex of machine name, user name and OS architecture, so no name is sent in clear.</summary>
    public string DeviceFingerprint => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserName}|{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}")));

    /// <summary>Reads the saved id, or makes a new GUID and saves it on the first call on this computer.</summary>
    public string GetOrCreateDeviceId()
    {
        if (deviceId is not null) return deviceId;
        var file = Path.Combine(folder, "device-id");
        if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } saved) return deviceId = saved;
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, deviceId = Guid.NewGuid().ToString("N"));
        return deviceId;
    }

    /// <summary>Replaces any token saved for the SKU.</summary>
    public void SaveActivation(string sku, string licenseToken)
    {
        Directory.CreateDirectory(Path.Combine(folder, "Licenses"));
        File.WriteAllText(LicenseFile(sku), licenseToken);
    }

    /// <summary>The payload's "exp" in Unix seconds; null when no token is saved or it is not a readable JWT with an integer exp.</summary>
    public DateTimeOffset? ReadExpiry(string sku)
    {
        var file = LicenseFile(sku);
        if (!File.Exists(file)) return null;
        try
        {
            var parts = File.ReadAllText(file).Trim().Split('.');
            if (parts.Length != 3) return null;
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            return payload.RootElement.ValueKind == JsonValueKind.Object && payload.RootElement.TryGetProperty("exp", out var exp)
                && exp.ValueKind == JsonValueKind.Number && exp.TryGetInt64(out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or JsonException or ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>The card's license line. "Ends within 7 days" uses the same bound as MainWindow's amber colour; dates are UTC.</summary>
    public static string ExpiryNotice(DateTimeOffset? expiry, DateTimeOffset now)
    {
        if (expiry is not { } end) return "No license is saved on this computer. Activate this computer to use the plug-in.";
        var date = end.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (end <= now) return $"License expired on {date}. Refresh the license.";
        return end <= now.AddDays(7) ? $"License ends within 7 days, on {date}. Refresh the license." : $"License valid until {date}.";
    }

    // MainWindow compares SKUs ignoring case, so the file name is upper-cased and both spellings meet.
    private string LicenseFile(string sku) => Path.Combine(folder, "Licenses", sku.ToUpperInvariant() + ".license");
}
