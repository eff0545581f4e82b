/*
 * Runs the paired-device audio flow end to end: EmployeeAudioConnection talks over HTTP to the
 * site held in _site, whose test/hub-audio routes let the test act as the website and read back
 * what the device sent. The test pairs the device, approves a music folder, then requests a scan,
 * a preview, an analysis and an open-folder action; Status messages are gathered so a failed
 * assertion shows them. Revoking the device must end the connection and report it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using MelnoDor.Contracts.Audio;
using MelnoDor.Hub.Services;
using MelnoDor.WebsiteStandIn;

namespace MelnoDor.Hub.Tests;

/// <summary>
/// The Studio audio workspace end to end: EmployeeAudioConnection against the website stand-in's
/// hub-audio routes and the real Python worker (Debian's python3), with ffmpeg-made audio in a temporary folder.
/// </summary>
public sealed class EmployeeAudioConnectionTests : IDisposable
{
    private readonly WebsiteStandIn _site = new();
    public void Dispose() => _site.Dispose();

    /// <summary>
    /// Posts with no body and reads back the command the route created; a non-success status
    /// throws.
    /// </summary>
    private async Task<T> Post<T>(string route) { using var response = await _site.Http.PostAsync(route, null); return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>())!; }

    /// <summary>Reads back what the device sent until it satisfies done, for at most 90 s.</summary>
    private async Task<HubAudioReport> Until(Guid device, Func<HubAudioReport, bool> done)
    {
        // Polls every 250 ms; done is checked before the deadline, so a satisfying report is
        // returned even after 90 s.
        for (var watch = Stopwatch.StartNew(); ; await Task.Delay(250))
        {
            var report = (await _site.Http.GetFromJsonAsync<HubAudioReport>($"test/hub-audio/{device}"))!;
            if (done(report)) return report;
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(90), "The device did not deliver in time.");
        }
    }

    [Fact]
    public async Task Paired_device_shares_its_folder_scans_previews_analyzes_opens_and_stops_when_revoked()
    {
        Environment.SetEnvironmentVariable("DRAROVIO_AUDIO_PYTHON_EXECUTABLE", "/usr/bin/python3");
        var data = Directory.CreateTempSubdirectory().FullName;
        var music = Directory.CreateDirectory(Path.Combine(data, "Music")).FullName;
        // The commas are escaped because this expression is unquoted; a 30 ms click every half
        // second gives about 120 BPM, checked below.
        TestAudio.Make(Path.Combine(music, "click.wav"), "aevalsrc=if(lt(mod(t\\,0.5)\\,0.03)\\,sin(2*PI*1000*t)\\,0):s=22050:d=12");
        TestAudio.Make(Path.Combine(music, "tone.mp3"), "sine=frequency=440:duration=3", "-metadata", "title=Tone");
        var opened = new ConcurrentQueue<(string Path, bool IsFile)>();
        var statuses = new ConcurrentQueue<string>();
        // The open callback only records the path and whether it is a file, so nothing is actually
        // opened.
        await using var connection = new EmployeeAudioConnection(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _site.BaseAddress },
            Path.Combine(data, "Hub"), (path, isFile) => { opened.Enqueue((path, isFile)); return Task.CompletedTask; });
        connection.Status += statuses.Enqueue;

        // Pairing runs in order: BeginAsync gives a code, the site approves it with a label,
        // WaitForApprovalAsync returns the device and ConfirmAccount connects.
        var ticket = await connection.BeginAsync(default);
        (await _site.Http.PostAsync($"test/hub-audio/approve?code={ticket.Code}&accountLabel=Ada%20Studio", null)).EnsureSuccessStatusCode();
        var device = await connection.WaitForApprovalAsync(default);
        connection.ConfirmAccount(device);
        Assert.Equal((ticket.DeviceId, "Ada Studio", true), (device.Id, connection.AccountLabel, connection.Connected));
        await connection.ApproveFolderAsync(music);
        // The approved folder becomes the only root, labeled with its folder name.
        var root = Assert.Single((await Until(device.Id, _ => true)).Roots);
        Assert.Equal("Music", root.Label);

        await Post<AudioScanCommand>($"test/hub-audio/{device.Id}/scans?rootId={root.Id}");
        // A failed scan also ends the wait, so the failure is shown with the statuses rather than
        // timing out.
        var scanned = await Until(device.Id, r => r.Batches.Any(b => b.Complete) || r.FailedScans.Count > 0);
        Assert.True(scanned.FailedScans.Count == 0, string.Join("\n", statuses));
        // The last batch is empty and marks the scan complete.
        Assert.True(scanned.Batches[^1] is { Complete: true, Items.Count: 0 });
        var items = scanned.Batches.SelectMany(b => b.Items).DistinctBy(i => i.LocalFileId).ToDictionary(i => i.FileName);
        Assert.Equal(["click.wav", "tone.mp3"], items.Keys.Order());
        Assert.Equal((device.Id, "Tone"), (items["tone.mp3"].DeviceId, items["tone.mp3"].Title));
        Assert.Equal(2, scanned.Progress[^1].Synchronized);

        var preview = await Post<AudioPreviewCommand>($"test/hub-audio/{device.Id}/previews?localFileId={items["tone.mp3"].LocalFileId}");
        var analyze = await Post<AudioDeviceAction>($"test/hub-audio/{device.Id}/actions?kind=analyze&fileId={items["click.wav"].LocalFileId}");
        var open = await Post<AudioDeviceAction>($"test/hub-audio/{device.Id}/actions?kind=openFolder&fileId={items["tone.mp3"].LocalFileId}");
        var done = await Until(device.Id, r => (r.Previews.ContainsKey(preview.Id) || r.FailedPreviews.Count > 0) && r.Actions.Count(a => a.Complete || a.Failed) == 2);
        Assert.True(done.FailedPreviews.Count == 0 && !done.Actions.Any(a => a.Failed), string.Join("\n", statuses));
        // An MP3 starts with an ID3 tag or with a frame sync byte 0xFF followed by a byte of at
        // least 0xE0.
        Assert.True(done.Previews[preview.Id] is [(byte)'I', (byte)'D', (byte)'3', ..] or [0xFF, >= 0xE0, ..], "The preview is not an MP3.");
        var analyzed = done.Actions.Where(a => a.Id == analyze.Id).ToArray();
        // The analyze action is reported twice: first with its results and not complete, then as
        // complete.
        Assert.Equal([false, true], analyzed.Select(a => a.Complete));
        var tempo = Assert.Single(analyzed[0].Results);
        Assert.Equal((items["click.wav"].LocalFileId, "Analyzed"), (tempo.LocalFileId, tempo.Status));
        Assert.InRange(tempo.Bpm!.Value, 118, 122);
        // The open-folder action passed the file's full path, with isFile true, exactly once.
        Assert.Equal([(Path.Combine(music, "tone.mp3"), true)], opened);
        Assert.True(done.Actions.Single(a => a.Id == open.Id) is { Complete: true, Results.Count: 0 });

        (await _site.Http.PostAsync($"test/hub-audio/{device.Id}/revoke", null)).EnsureSuccessStatusCode();
        // Waits up to 20 s for the connection to notice the revocation.
        for (var watch = Stopwatch.StartNew(); connection.Connected && watch.Elapsed < TimeSpan.FromSeconds(20);) await Task.Delay(250);
        Assert.False(connection.Connected);
        Assert.Contains("Device access revoked or expired; scanning stopped.", statuses);
    }
}
