/*
 * Lists audio agent actions, each pinned to an explicit number from zero to six.
 */
namespace MelnoDor.Contracts.Audio;

public enum AudioAgentAction
{
    Discover = 0,
    Analyze = 1,
    ReadMetadata = 2,
    PlayPreview = 3,
    OpenFolder = 4,
    WriteTags = 5,
    RestoreBackup = 6,
}
