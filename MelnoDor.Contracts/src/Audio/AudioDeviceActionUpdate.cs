using System;
using System.Collections.Generic;

namespace MelnoDor.Contracts.Audio;

/// <summary>Device file-action update with tempo results and completion state.</summary>
public sealed record AudioDeviceActionUpdate(
    Guid Id,
    IReadOnlyList<AudioTempoResult> Results,
    bool Complete = false,
    bool Failed = false);
