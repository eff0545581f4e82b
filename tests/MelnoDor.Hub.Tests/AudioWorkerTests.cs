/*
 * Drives the worker through AudioWorkerExecutor with real audio: each test makes files with ffmpeg
 * under its own temporary root, runs discover over the music folder, then uses the ids from list
 * for searching, favorites, exclusion, tempo analysis, tag writing, previews and locate. The
 * worker keeps its catalog, backups and previews under the data folder, so state carries from call
 * to call within a test, and Dispose deletes the root so no test sees another's files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using MelnoDor.AudioAgent;

namespace MelnoDor.Hub.Tests;

/// <summary>
/// Runs the real tools/audio_lab.py (copied into the test output by the build) through AudioWorkerExecutor, with
/// /usr/bin/python3 and a temp data folder, on audio that ffmpeg makes in a temp music folder. Requests are shaped
/// as MainWindow (type), EmployeeAudioConnection (operation) and AudioCompanionService (action) send them.
/// </summary>
public sealed class AudioWorkerTests : IDisposable
{
    /// <summary>
    /// A 1 kHz burst of 20 ms at the start of every half second for 20 s, that is 120 beats per
    /// minute; the analyze test expects a tempo of 118 to 122, with about 60 and 240 as
    /// alternatives.
    /// </summary>
    private const string Click = "aevalsrc='if(lt(mod(t,0.5),0.02),sin(2*PI*1000*t),0)':s=44100:d=20";
    private readonly string root = Directory.CreateTempSubdirectory("audio-lab-").FullName;
    private readonly AudioWorkerExecutor worker;
    private string Music => Path.Combine(root, "music");
    private string Data => Path.Combine(root, "data");

    /// <summary>
    /// Music must exist before Make writes into it; Data is left for the worker to create.
    /// </summary>
    public AudioWorkerTests() { Directory.CreateDirectory(Music); worker = new(AppContext.BaseDirectory, "/usr/bin/python3", Data); }

    public void Dispose() => Directory.Delete(root, true);

    private Task<JsonElement> Run(object request, CancellationToken token = default) => worker.ExecuteAsync(request, token);

    private string Make(string name, string source = "sine=f=440:d=5", params string[] extra) => TestAudio.Make(Path.Combine(Music, name), source, extra);

    private static List<JsonElement> Files(JsonElement result) => result.GetProperty("files").EnumerateArray().ToList();

    /// <summary>
    /// The defaults ask for the first page of non-excluded files; pages are zero-based and hold
    /// 100, so page 2 of 231 files has 31.
    /// </summary>
    private Task<JsonElement> List(string query = "", int page = 0, bool excluded = false, bool favorites = false) =>
        Run(new { type = "list", query, page, excluded, favorites });

    /// <summary>Scans the music folder as MainWindow does and returns each file's id by its path.</summary>
    private async Task<Dictionary<string, string>> Scan()
    {
        await Run(new { type = "discover", roots = new[] { Music } });
        return Files(await List()).ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("id").GetString()!);
    }

    [Fact]
    public async Task Health_answers_under_action_type_or_operation_and_other_actions_are_refused()
    {
        // The last request names health under action and list under type and still gets a health
        // answer, so action is read before type.
        foreach (var request in new object[] { new { action = "health" }, new { type = "health" }, new { operation = "health" }, new { action = "health", type = "list" } })
        {
            var health = await Run(request);
            Assert.StartsWith("ffmpeg version", health.GetProperty("ffmpeg").GetString());
            Assert.False(string.IsNullOrEmpty(health.GetProperty("numpy").GetString()) || string.IsNullOrEmpty(health.GetProperty("mutagen").GetString()));
        }
        // The executor itself refuses an action it does not allow, whichever key names it.
        foreach (var request in new object[] { new { type = "delete" }, new { operation = "delete" } })
            Assert.Contains("deletion is never supported", (await Assert.ThrowsAsync<InvalidOperationException>(() => Run(request))).Message);
    }

    [Fact]
    public async Task Discover_runs_while_snapshots_read_its_progress_then_list_pages_and_searches()
    {
        var plain = Make("a/plain.wav");
        Make("b/tagged.mp3", extra: ["-metadata", "title=Midnight Drive", "-metadata", "artist=Nova"]);
        // plain.wav, tagged.mp3 and 229 copies make 231 audio files; readme.txt must not be
        // counted.
        for (var i = 0; i < 229; i++) File.Copy(plain, Path.Combine(Music, "a", $"copy{i:000}.wav"));
        File.WriteAllText(Path.Combine(Music, "a", "readme.txt"), "not audio");
        // Not awaited, so snapshots can be taken while discover runs.
        var discover = Run(new { operation = "discover", folders = new[] { Music } });
        var ids = new List<string>(); var found = new List<int>(); long cursor = 0; JsonElement snapshot;
        // Each snapshot returns files past the cursor it is given, plus a new cursor; the loop
        // stops only once discover has finished and a snapshot comes back empty, so files added
        // late are still collected.
        do
        {
            snapshot = await Run(new { operation = "scanSnapshot", cursor });
            Assert.True(Files(snapshot).Count <= 100);
            ids.AddRange(Files(snapshot).Select(f => f.GetProperty("id").GetString()!));
            cursor = snapshot.GetProperty("cursor").GetInt64();
            found.Add(snapshot.GetProperty("state").GetProperty("found").GetInt32());
        } while (!discover.IsCompleted || Files(snapshot).Count > 0);
        Assert.Equal("done", (await discover).GetProperty("state").GetProperty("state").GetString());
        Assert.Equal(found.Order(), found);
        Assert.Equal(231, found[^1]);
        Assert.Equal(231, ids.Distinct().Count(id => Guid.TryParse(id, out _)));

        var again = (await Run(new { type = "discover", roots = new[] { Music } })).GetProperty("state");
        Assert.Equal((231, 231, 0), (again.GetProperty("found").GetInt32(), again.GetProperty("skipped").GetInt32(), again.GetProperty("errors").GetInt32()));
        var pages = new[] { await List(), await List(page: 1), await Run(new { operation = "list", page = 2 }) };
        Assert.Equal(new[] { 100, 100, 31 }, pages.Select(p => Files(p).Count));
        Assert.Equal(ids.Order(), pages.SelectMany(Files).Select(f => f.GetProperty("id").GetString()!).Order());
        Assert.Equal((231, 231, 0), (pages[0].GetProperty("total").GetInt32(), pages[0].GetProperty("matching").GetInt32(), pages[0].GetProperty("excludedCount").GetInt32()));
        var untagged = Files(pages[0])[0];
        // The first listed file has no title tag, and its title falls back to its file name.
        Assert.Equal(Path.GetFileName(untagged.GetProperty("path").GetString()), untagged.GetProperty("metadata").GetProperty("title").GetString());

        // 'nova' matches only tagged.mp3, through its artist tag Nova, ignoring case.
        var nova = await List("nova");
        Assert.Equal(1, nova.GetProperty("matching").GetInt32());
        Assert.Equal("Midnight Drive", Files(nova)[0].GetProperty("metadata").GetProperty("title").GetString());
        // 'COPY01' matches copy010 through copy019, ten files, so search ignores case and matches
        // inside names.
        Assert.Equal(10, (await List("COPY01")).GetProperty("matching").GetInt32());
        // copy100 contains 100, yet '100%' matches nothing, so % is taken literally and not as a
        // wildcard.
        Assert.Equal(0, (await List("100%")).GetProperty("matching").GetInt32());
    }

    [Fact]
    public async Task Favorites_and_excluded_views_filter_the_list()
    {
        var (one, two) = (Make("one.wav"), Make("two.wav")); Make("three.wav");
        var ids = await Scan();
        await Run(new { type = "setFavorite", id = ids[one], favorite = true });
        await Run(new { type = "setExcluded", id = ids[two], excluded = true });
        var favorites = Files(await List(favorites: true));
        // favorite is compared as text because it comes back as 1 rather than as a boolean.
        Assert.Equal("1", Assert.Single(favorites).GetProperty("favorite").ToString());
        Assert.Equal(one, favorites[0].GetProperty("path").GetString());
        var shown = await List();
        // Excluding two.wav drops it from matching, 2 of 3, but total still counts it and
        // excludedCount is 1.
        Assert.Equal((2, 3, 1), (shown.GetProperty("matching").GetInt32(), shown.GetProperty("total").GetInt32(), shown.GetProperty("excludedCount").GetInt32()));
        Assert.DoesNotContain(Files(shown), f => f.GetProperty("path").GetString() == two);
        Assert.Equal(two, Assert.Single(Files(await List(excluded: true))).GetProperty("path").GetString());

        await Run(new { type = "setExcluded", id = ids[two], excluded = false });
        await Run(new { type = "setFavorite", id = ids[one], favorite = false });
        // Clearing both flags restores all 3 files and empties both filtered views.
        Assert.Equal(3, (await List()).GetProperty("matching").GetInt32());
        Assert.Empty(Files(await List(favorites: true)));
        Assert.Empty(Files(await List(excluded: true)));
    }

    [Fact]
    public async Task Analyze_finds_the_click_track_tempo_skips_analyzed_files_and_marks_undecodable_ones()
    {
        var click = Make("click.wav", Click);
        var broken = Path.Combine(Music, "broken.mp3");
        // 5000 zero bytes named .mp3 cannot be decoded; discover still lists the file and counts
        // one error.
        File.WriteAllBytes(broken, new byte[5000]);
        var scan = await Run(new { type = "discover", roots = new[] { Music } });
        Assert.Equal(1, scan.GetProperty("state").GetProperty("errors").GetInt32());
        var ids = Files(await List()).ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("id").GetString()!);
        Assert.Equal("Pending", Files(await List()).First().GetProperty("status").GetString());

        // Both pending files count as analyzed, the broken one included; the next call finds
        // click.wav already done and analyzes nothing.
        Assert.Equal(2, (await Run(new { type = "analyze", query = "", limit = 50 })).GetProperty("analyzed").GetInt32());
        Assert.Equal(0, (await Run(new { type = "analyze", query = click, limit = 1 })).GetProperty("analyzed").GetInt32());
        // recalculate reanalyzes a file that is already done; the query is the full path, so only
        // click.wav is returned.
        var one = await Run(new { type = "analyze", query = click, limit = 1, recalculate = true });
        Assert.Equal(click, Assert.Single(Files(one)).GetProperty("path").GetString());

        // This request shape names files by id, limits them to approvedRoots and forces
        // reanalysis; results come back in request order.
        var result = await Run(new { operation = "analyze", files = new[] { ids[click], ids[broken] }, approvedRoots = new[] { Music }, workers = 1, force = true });
        var (tempo, failed) = (Files(result)[0], Files(result)[1]);
        Assert.Equal("Analyzed", tempo.GetProperty("status").GetString());
        Assert.InRange(tempo.GetProperty("bpm").GetDouble(), 118, 122);
        Assert.InRange(tempo.GetProperty("strength").GetDouble(), 0.5, 1);
        // sha256 is the lowercase hex digest of the file's bytes, and size is its length in bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(click))), tempo.GetProperty("sha256").GetString());
        Assert.Equal(new FileInfo(click).Length, tempo.GetProperty("size").GetInt64());
        var alternatives = tempo.GetProperty("metadata").GetProperty("tempoAlternatives").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // The alternatives are half and double the 120 BPM found, in that order.
        Assert.InRange(alternatives[0], 59, 61); Assert.InRange(alternatives[1], 236, 244);
        Assert.NotEmpty(tempo.GetProperty("metadata").GetProperty("tempoReview").GetString()!);
        Assert.Equal("Error", failed.GetProperty("status").GetString());
        Assert.NotEmpty(failed.GetProperty("error").GetString()!);
        // A root that does not contain the file makes the whole request fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new { operation = "analyze", files = new[] { ids[click] }, approvedRoots = new[] { Path.Combine(root, "other") }, workers = 1, force = true }));
    }

    [Fact]
    public async Task WriteTags_backs_up_and_verifies_the_original_first_and_runs_to_completion_once_started()
    {
        var (wav, mp3) = (Make("song.wav"), Make("song.mp3", extra: ["-metadata", "title=Old"]));
        var ids = await Scan();
        var original = File.ReadAllBytes(wav);
        // The token fires after 100 ms, yet the call returns a result and the file is changed, so
        // a write that has begun is not abandoned.
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var fields = new Dictionary<string, string> { ["title"] = "Night Walk", ["artist"] = "Ada", ["album"] = "", ["genre"] = "House", ["bpm"] = "124" };
        var written = await Run(new { type = "writeTags", id = ids[wav], fields }, stop.Token);
        // The backup sits somewhere beneath data/backups/<id> under the original file name; Single
        // requires exactly one.
        var backup = Directory.GetFiles(Path.Combine(Data, "backups", ids[wav]), "song.wav", SearchOption.AllDirectories).Single();
        Assert.Contains(backup, written.GetProperty("message").GetString());
        Assert.Equal(original, File.ReadAllBytes(backup));
        Assert.NotEqual(original, File.ReadAllBytes(wav));
        var tags = Files(await List("night walk")).Single().GetProperty("metadata");
        // An empty album is stored as empty, and bpm is read back as tagBpm.
        Assert.Equal(("Ada", "", "House", "124"), (tags.GetProperty("artist").GetString(), tags.GetProperty("album").GetString(), tags.GetProperty("genre").GetString(), tags.GetProperty("tagBpm").GetString()));

        var before = File.ReadAllBytes(mp3);
        // This shape uses action, localFileId and metadata; a bpm of 'fast' is refused before any
        // change, so the mp3 is untouched and no backup folder exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new { action = "writeTags", localFileId = Guid.Parse(ids[mp3]), metadata = new { bpm = "fast" } }));
        Assert.Equal(before, File.ReadAllBytes(mp3));
        Assert.False(Directory.Exists(Path.Combine(Data, "backups", ids[mp3])));
    }

    [Fact]
    public async Task Preview_writes_an_mp3_of_at_most_ten_minutes_where_each_caller_expects_it()
    {
        // 630 s of silent 8 kHz mono is longer than the ten-minute cap; brief.wav lasts 5 s.
        var (source, brief) = (Make("long.wav", "anullsrc=r=8000:cl=mono:d=630"), Make("brief.wav"));
        var ids = await Scan();
        var id = ids[source];
        var local = (await Run(new { type = "preview", id, qualify = false })).GetProperty("path").GetString()!;
        Assert.Equal(Path.Combine(Data, "previews", id + ".mp3"), local);
        Assert.InRange(new FileInfo(local).Length, 1, 12_500_000);
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=format_name,duration", "-of", "csv=p=0", local]) { RedirectStandardOutput = true })!;
        var format = probe.StandardOutput.ReadToEnd().Trim().Split(',');
        Assert.Equal("mp3", format[0]);
        // About 600 s, the cap, rather than the 630 s of the source; invariant culture parses the
        // dot decimal.
        Assert.InRange(double.Parse(format[1], System.Globalization.CultureInfo.InvariantCulture), 599, 601);

        var device = Path.Combine(root, "Audio", "device", "previews");
        // This caller passes a Guid id, an approvedRoot and its own previewDirectory, and gets
        // <id>.mp3 in that directory.
        var shared = await Run(new { operation = "preview", id = Guid.Parse(ids[brief]), approvedRoot = Music, previewDirectory = device });
        Assert.Equal(Path.Combine(device, ids[brief] + ".mp3"), shared.GetProperty("path").GetString());
        // root/mus is a text prefix of root/music but not its parent, so the preview is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new { operation = "preview", id = Guid.Parse(ids[brief]), approvedRoot = Path.Combine(root, "mus"), previewDirectory = device }));
    }

    [Fact]
    public async Task Locate_reports_the_path_whether_it_still_exists_and_refuses_unapproved_or_unknown_files()
    {
        var wav = Make("gone.wav");
        var id = (await Scan())[wav];
        var located = await Run(new { operation = "locate", id = Guid.Parse(id), approvedRoots = new[] { Music } });
        Assert.Equal((wav, true), (located.GetProperty("path").GetString(), located.GetProperty("exists").GetBoolean()));
        // The data folder does not contain the file, so locate is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new { operation = "locate", id = Guid.Parse(id), approvedRoots = new[] { Path.Combine(root, "data") } }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new { type = "locate", id = Guid.NewGuid().ToString() }));
        File.Delete(wav);
        // With no approvedRoots, a known id is still located after its file is deleted, and exists
        // is false.
        Assert.False((await Run(new { type = "locate", id })).GetProperty("exists").GetBoolean());
    }
}

/// <summary>Test audio for every worker-backed test.</summary>
public static class TestAudio
{
    /// <summary>Writes path from an ffmpeg lavfi source, creating its folder; extra arguments go before the output (tags).</summary>
    public static string Make(string path, string source, params string[] extra)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // -y overwrites and -nostdin keeps ffmpeg off standard input; extra sits before the output
        // so -metadata applies to that file.
        using var ffmpeg = Process.Start("ffmpeg", ["-nostdin", "-v", "error", "-y", "-f", "lavfi", "-i", source, .. extra, path])!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
