/*
 * Immutable records for device audio requests: a one-file preview and a multi-file action, each
 * with its own status record.
 */
namespace MelnoDor.Contracts.Audio;

public sealed record AudioPreviewCommand(
    Guid Id,
    Guid DeviceId,
    Guid LocalFileId,
    DateTimeOffset ExpiresUtc);

public sealed record AudioPreviewStatus(AudioPreviewCommand Command, string State);

public sealed record AudioDeviceAction(
    Guid Id,
    Guid DeviceId,
    string Kind,
    IReadOnlyList<Guid> FileIds,
    bool Reanalyze,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// Progress is reported as Completed out of Total.
/// </summary>
public sealed record AudioDeviceActionStatus(Guid Id, string Kind, string State, int Completed, int Total);
