using System;

namespace MelnoDor.Contracts.Audio;

/// <summary>Request to save one saved-audio item with optional revision checking.</summary>
public sealed record SaveAudioRequest(SavedAudioDraft Item, Guid OperationId, long? ExpectedRevision = null);
