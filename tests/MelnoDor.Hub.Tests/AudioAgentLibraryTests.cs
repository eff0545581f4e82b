/*
 * Checks the path rules of the audio agent: AudioScope.Contains accepts only an absolute path
 * strictly below an absolute root, and LocalFolderLauncher builds an open command that reveals a
 * file with -R or opens a folder.
 */
using MelnoDor.AudioAgent;

namespace MelnoDor.Hub.Tests;

public sealed class AudioAgentLibraryTests
{
    [Fact]
    public void AudioScope_keeps_files_inside_an_approved_root()
    {
        Assert.True(AudioScope.Contains("/music", "/music/drums/kick.wav"));
        // /musicX shares the text prefix /music, so whole path segments must be compared.
        Assert.False(AudioScope.Contains("/music", "/musicX/kick.wav"));
        Assert.False(AudioScope.Contains("/music", "/music"));
        Assert.False(AudioScope.Contains("/music", "/music/../etc/passwd"));
        Assert.False(AudioScope.Contains("music", "/music/kick.wav"));
    }

    [Fact]
    public async Task LocalFolderLauncher_reveals_a_file_in_Finder_and_refuses_a_relative_path()
    {
        var reveal = LocalFolderLauncher.FinderRequest("/music/kick.wav", true);
        Assert.Equal("/usr/bin/open", reveal.FileName);
        Assert.Equal(["-R", "/music/kick.wav"], reveal.ArgumentList);
        Assert.Equal(["/music"], LocalFolderLauncher.FinderRequest("/music", false).ArgumentList);
        Assert.Throws<ArgumentException>(() => LocalFolderLauncher.FinderRequest("music", false));
        // The launch itself is tried only on Linux, and there it is refused.
        if (OperatingSystem.IsLinux()) await Assert.ThrowsAsync<PlatformNotSupportedException>(() => LocalFolderLauncher.OpenAsync("/music", false));
    }
}
