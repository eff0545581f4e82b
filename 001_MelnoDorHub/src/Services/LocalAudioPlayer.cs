namespace MelnoDor.Hub.Services;

public sealed class LocalAudioPlayer : IDisposable
{
    public double Position => throw new NotImplementedException();
    public double Duration => throw new NotImplementedException();
    public bool IsPlaying => throw new NotImplementedException();
    public bool HasAudio => throw new NotImplementedException();
    public void Play(string path) => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Resume() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Seek(double seconds) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
