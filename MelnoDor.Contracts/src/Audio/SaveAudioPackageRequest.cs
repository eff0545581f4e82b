namespace MelnoDor.Contracts.Audio;

/// <summary>Command payload for creating or updating an audio package draft.</summary>
/// <param name="Id">Package identity.</param>
/// <param name="ExpectedRevision">Optional; defaults to null.</param>
public sealed record SaveAudioPackageRequest(
    Guid Id,
    string Title,
    string Description,
    string ProductType,
    decimal Price,
    IReadOnlyList<PackageSoundSelection> Sounds,
    Guid OperationId,
    long? ExpectedRevision = null);
