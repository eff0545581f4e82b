namespace MelnoDor.Contracts.Audio;

/// <summary>An immutable sound frozen into a package snapshot.</summary>
public sealed record PackageSoundSnapshot(Guid SoundId, long Revision, SavedAudioDraft Metadata);
