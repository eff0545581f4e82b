/*
 * Drives AudioCompanionService against a temporary folder and the Python worker: a relative folder
 * is refused, an absolute one is scanned, and the id of its one file feeds tag writing and preview
 * preparation.
 */
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

public sealed class AudioCompanionServiceTests
{
    [Fact]
    public async Task Scans_an_approved_folder_reads_the_catalog_writes_tags_and_prepares_a_preview_through_the_worker()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var music = Directory.CreateDirectory(Path.Combine(root, "music")).FullName;
        TestAudio.Make(Path.Combine(music, "song.mp3"), "sine=f=440:d=5");
        var companion = new AudioCompanionService(AppContext.BaseDirectory, Path.Combine(root, "data"), "/usr/bin/python3");
        await Assert.ThrowsAsync<ArgumentException>(() => companion.ScanApprovedFolderAsync("music"));
        await companion.ScanApprovedFolderAsync(music);
        // song.mp3 is the only file, so files[0] is its catalog entry.
        var id = (await companion.ReadCatalogAsync()).GetProperty("files")[0].GetProperty("id").GetGuid();
        Assert.Contains("Verified backup", (await companion.WriteTagsAsync(id, new { title = "Nouveau", bpm = "98" })).GetProperty("message").GetString());
        var tags = (await companion.ReadCatalogAsync()).GetProperty("files")[0].GetProperty("metadata");
        // The bpm that was written comes back under tagBpm in the catalog metadata.
        Assert.Equal(("Nouveau", "98"), (tags.GetProperty("title").GetString(), tags.GetProperty("tagBpm").GetString()));
        Assert.True(File.Exists((await companion.PreparePreviewAsync(id)).GetProperty("path").GetString()));
    }
}
