/*
 * Product kinds parsed case-insensitively from ProductType; unknown types read as Library.
 */
namespace MelnoDor.Hub.Models;

public enum HubProductKind
{
    Plugin,
    Stems,
    Loops,
    Library,
    Voicebank,
    Preset,
}
