using System;

namespace MelnoDor.Contracts.Audio;

/// <summary>Server command for one agent file action.</summary>
public sealed record AudioAgentCommand(
    Guid CommandId,
    Guid DeviceId,
    Guid LocalFileId,
    AudioAgentAction Action,
    string ExpectedFingerprint = null);
