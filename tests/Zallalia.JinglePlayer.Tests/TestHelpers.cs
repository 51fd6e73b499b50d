using NAudio.Wave;

namespace Zallalia.JinglePlayer.Tests;

/// <summary>The sound card for AudioEngine's test constructor: it plays once started, and the test pulls the mix from it.</summary>
internal sealed class TestSink : IWavePlayer
{
    private IWaveProvider? mix;
    public float Volume { get; set; }
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => mix!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
    public void Init(IWaveProvider provider) => mix = provider;
    public void Play() => PlaybackState = PlaybackState.Playing;
    public void Pause() { }
    public void Stop() => PlaybackState = PlaybackState.Stopped;
    public void Dispose() { }

    /// <summary>Reads the given number of 48 kHz stereo frames of the mix.</summary>
    public float[] Pull(int frames)
    {
        var bytes = new byte[frames * 8];
        var samples = new float[mix!.Read(bytes, 0, bytes.Length) / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }
}

internal static class ControlTree
{
    /// <summary>Every control under the given one, depth first.</summary>
    public static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
