namespace MelnoDor.Hub.Services;

public sealed class DeviceLicenseService
{
    public string DeviceName => throw new NotImplementedException();
    public string DeviceFingerprint => throw new NotImplementedException();
    public string GetOrCreateDeviceId() => throw new NotImplementedException();
    public void SaveActivation(string sku, string licenseToken) => throw new NotImplementedException();
    public DateTimeOffset? ReadExpiry(string sku) => throw new NotImplementedException();
    public static string ExpiryNotice(DateTimeOffset? expiry, DateTimeOffset now) => throw new NotImplementedException();
}
