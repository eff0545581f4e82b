/*
 * Immutable record pairing a product id with device identity strings.
 */
namespace MelnoDor.Contracts.Hub;

public sealed record HubActivationRequest(
    Guid ProductId,
    string DeviceId,
    string DeviceName,
    string DeviceFingerprint
);
