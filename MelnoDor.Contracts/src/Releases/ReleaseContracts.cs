/*
 * Describes a release draft with its tracks and checkpoint statuses, and wraps a saved draft with
 * a revision number and update time.
 */
using System;
using System.Collections.Generic;

namespace MelnoDor.Contracts.Releases;

public sealed record ReleaseTrack(string Title, string Version = "", string Isrc = "", string Credits = "");

/// <summary>
/// A checkpoint defaults to Pending status with empty notes and evidence.
/// </summary>
public sealed record ReleaseCheckpoint(string Key, string Status = "Pending", string Notes = "", string EvidenceUrl = "");

/// <summary>
/// Tracks and Checkpoints may be null rather than empty lists.
/// </summary>
public sealed record ReleaseDraft(
    Guid Id,
    string Title,
    string Artist,
    string Format = "Single",
    string Label = "",
    DateOnly? TargetDate = null,
    string Distributor = "",
    string Upc = "",
    string Copyright = "",
    string PhonographicCopyright = "",
    IReadOnlyList<ReleaseTrack>? Tracks = null,
    IReadOnlyList<ReleaseCheckpoint>? Checkpoints = null);

public sealed record SavedRelease(ReleaseDraft Draft, long Revision, DateTimeOffset UpdatedUtc);
