using System;

namespace MelnoDor.Contracts.Audio;

/// <summary>Editable saved-audio fields without server revision or id.</summary>
public sealed record SavedAudioDraft(
    Guid DeviceId,
    Guid LocalFileId,
    string FileName,
    string Title,
    string Artist = "",
    string Album = "",
    string Genre = "",
    string Collection = "",
    string Notes = "",
    double? EstimatedBpm = null,
    string EmbeddedBpm = "",
    string Sha256 = null,
    bool Excluded = false,
    string SourceFingerprint = "");
