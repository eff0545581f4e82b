/*
 * Immutable record of a download's file name, version, hash, path.
 */
namespace MelnoDor.Contracts.Hub;

public sealed record HubDownloadResponse(
    Guid ProductId,
    string FileName,
    string Version,
    string Sha256,
    string DownloadPath
);
