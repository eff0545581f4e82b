/*
 * Declares immutable record types for pairing audio devices, describing their roots, commanding
 * scans, reporting scan progress and sending indexed items in batches.
 */
using System;
using System.Collections.Generic;

namespace MelnoDor.Contracts.Audio;

public sealed record AudioPairingTicket(Guid DeviceId, string Code, string Secret, DateTimeOffset ExpiresUtc);
public sealed record AudioRoot(Guid Id, string Label);
/// <summary>
/// Scan and Activity default to null, so callers may leave them out when a device has nothing to
/// report.
/// </summary>
public sealed record PairedAudioDevice(Guid Id, string Name, string AccountLabel, DateTimeOffset ExpiresUtc, DateTimeOffset? LastSeenUtc, IReadOnlyList<AudioRoot> Roots, AudioScanProgress? Scan = null, AudioDeviceActionStatus? Activity = null);
public sealed record AudioScanProgress(Guid CommandId, string State, int Found, int Synchronized, int Skipped, int Errors);
public sealed record AudioScanCommand(Guid Id, Guid DeviceId, Guid RootId, DateTimeOffset ExpiresUtc);
public sealed record AudioIndexBatch(Guid CommandId, IReadOnlyList<SavedAudioDraft> Items, bool Complete);
