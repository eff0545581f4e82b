namespace MelnoDor.Contracts.Hub;

/// <summary>Hub's response to a device activation attempt.</summary>
public sealed record HubDeviceActivationResponse(
    Guid ProductId,
    string Sku,
    string DeviceId,
    string DeviceName,
    DateTimeOffset ActivatedUtc,
    DateTimeOffset LastRefreshedUtc);
