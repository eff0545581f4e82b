using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Providers;
using SoundFlow.Structs;

namespace MelnoDor.Hub.Services;

/// <summary>
/// Plays one local preview file at a time through SoundFlow's MiniAudio engine. The engine is created on
/// the first Play, so a player that never plays touches no audio system. Each file gets its own playback
/// device, and Stop releases device and file together.
/// </summary>
public sealed class LocalAudioPlayer : IDisposable
{
    // The file is decoded straight into the device format, so MiniAudio converts its sample rate and
    // channels and Duration is in real seconds.
    private static readonly AudioFormat Format = AudioFormat.DvdHq;
    private MiniAudioEngine? engine;
    private AudioPlaybackDevice? device;
    private FileStream? file;
    private StreamDataProvider? provider;
    private SoundPlayer? player;

    public double Position => player?.Time ?? 0;
    public double Duration => player?.Duration ?? 0;
    public bool IsPlaying => player?.State == PlaybackState.Playing;
    public bool HasAudio => player is not null;

    /// <summary>Stops what played, then opens, decodes and starts this file. A file that cannot be decoded throws and leaves nothing loaded.</summary>
    public void Play(string path)
    {
        Stop();
        engine ??= new MiniAudioEngine();
        try
        {
            file = File.OpenRead(path); provider = new StreamDataProvider(engine, Format, file);
            device = engine.InitializePlaybackDevice(null, Format); player = new SoundPlayer(engine, Format, provider);
            device.MasterMixer.AddComponent(player); device.Start(); player.Play();
        }
        catch { Stop(); throw; }
    }

    public void Pause() => player?.Pause();

    /// <summary>A preview that played to its end is Stopped there; resuming it starts again from the beginning.</summary>
    public void Resume()
    {
        if (player is null) return;
        if (player.State == PlaybackState.Stopped) player.Seek(0f);
        player.Play();
    }

    /// <summary>SoundFlow clamps the time to the file, so seeking before 0 or past the end is allowed.</summary>
    public void Seek(double seconds) => player?.Seek((float)seconds);

    /// <summary>
    /// Unloads the file. The device is disposed first, so its audio thread no longer reads from the file
    /// when the file closes. Does nothing when nothing is loaded.
    /// </summary>
    public void Stop()
    {
        device?.Dispose(); player?.Dispose(); provider?.Dispose(); file?.Dispose();
        device = null; player = null; provider = null; file = null;
    }

    public void Dispose() { Stop(); engine?.Dispose(); engine = null; }
}
