/*
 * Immutable product listing record: IsOwned and MaximumActivations sit beside catalogue fields,
 * and supported platforms arrive as one string.
 */
namespace MelnoDor.Contracts.Hub;

public sealed record HubProductResponse(
    Guid Id,
    string Name,
    string Sku,
    string Slug,
    string ProductType,
    string Version,
    string SupportedPlatforms,
    string Description,
    string DownloadSize,
    decimal Price,
    bool IsOwned,
    int MaximumActivations,
    string PublicationStatus
);
