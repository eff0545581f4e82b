/*
 * Immutable activation result: token, expiry, and active-device count beside the maximum.
 */
namespace MelnoDor.Contracts.Hub;

public sealed record HubActivationResponse(
    Guid ProductId,
    string Sku,
    string DeviceId,
    string LicenseToken,
    long ExpiresUtc,
    int ActiveDevices,
    int MaximumActivations
);
