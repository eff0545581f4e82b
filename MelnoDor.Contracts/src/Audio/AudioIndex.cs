/*
 * Pairs saved audio metadata with an optional tempo analysis.
 */
namespace MelnoDor.Contracts.Audio;

public sealed record AudioIndexedSound(
    SavedAudioDraft Metadata,
    AudioTempoResult? Analysis = null);

/// <summary>
/// Bpm and Strength are nullable, unlike the string fields.
/// </summary>
public sealed record AudioTempoResult(
    Guid LocalFileId,
    double? Bpm,
    double? Strength,
    IReadOnlyList<double> Alternatives,
    string Review,
    string Status,
    string Sha256,
    string SourceFingerprint = "");
