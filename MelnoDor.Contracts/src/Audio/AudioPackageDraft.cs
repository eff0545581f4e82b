namespace MelnoDor.Contracts.Audio;

/// <summary>Package contract assembled from versioned sound snapshots.</summary>
public sealed record AudioPackageDraft(
    Guid Id,
    string Title,
    string Description,
    string ProductType,
    decimal Price,
    IReadOnlyList<PackageSoundSnapshot> Sounds,
    long Revision,
    DateTimeOffset UpdatedUtc);
