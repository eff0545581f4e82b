namespace MelnoDor.Contracts.Audio;

/// <summary>An immutable sound selection submitted as part of a package snapshot.</summary>
public sealed record PackageSoundSelection(Guid SoundId, long Revision);
