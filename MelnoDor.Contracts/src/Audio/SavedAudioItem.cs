using System;

namespace MelnoDor.Contracts.Audio;

/// <summary>Saved-audio item with server-controlled revision metadata.</summary>
public sealed record SavedAudioItem(
    Guid Id,
    SavedAudioDraft Item,
    long Revision,
    Guid LastOperationId,
    DateTimeOffset UpdatedUtc);
