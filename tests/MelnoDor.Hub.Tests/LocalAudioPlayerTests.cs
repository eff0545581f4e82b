/*
 * Generates a six-second 440 Hz tone, has the audio worker discover and list it and return a
 * preview path. It then drives LocalAudioPlayer through play, pause, seek and stop, checking
 * position, duration and state after each step.
 */
using MelnoDor.AudioAgent;
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

/// <summary>Plays the worker's preview through the running sound server (on a machine without a sound card, PulseAudio with a null sink).</summary>
public sealed class LocalAudioPlayerTests
{
    [Fact]
    public async Task A_preview_plays_pauses_seeks_and_stops()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        TestAudio.Make(Path.Combine(folder, "tone.wav"), "sine=frequency=440:duration=6");
        var worker = new AudioWorkerExecutor(AppContext.BaseDirectory, "/usr/bin/python3", Path.Combine(folder, "data"));
        await worker.ExecuteAsync(new { type = "discover", roots = new[] { folder } });
        var id = (await worker.ExecuteAsync(new { type = "list" })).GetProperty("files")[0].GetProperty("id").GetString();
        var preview = (await worker.ExecuteAsync(new { type = "preview", id })).GetProperty("path").GetString()!;
        using var player = new LocalAudioPlayer();
        // Stop on a player with nothing loaded must be harmless.
        player.Stop();
        player.Play(preview);
        Assert.True(player.HasAudio && player.IsPlaying);
        Assert.InRange(player.Duration, 5.9, 6.1);
        // Waits up to 5 s for playback to pass 0.3 s, so the position check does not depend on
        // start-up delay.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); player.Position < .3 && DateTime.UtcNow < deadline;) await Task.Delay(50);
        Assert.InRange(player.Position, .3, 3);
        player.Pause(); var held = player.Position; await Task.Delay(300);
        // After Pause the position must not move during 300 ms.
        Assert.Equal(held, player.Position);
        Assert.False(player.IsPlaying);
        player.Seek(4.5);
        Assert.Equal(4.5, player.Position, .01);
        player.Stop();
        Assert.False(player.HasAudio);
        Assert.Equal(0, player.Position);
    }
}
