/*
 * Streams one playlist file from disk as a mixer input, converted to 48 kHz stereo float. One lock
 * guards the read count and the pause, end, dispose and error flags, so Snapshot on another thread
 * sees a consistent state while the audio thread reads. A read failure is stored as an Error state
 * instead of being thrown into the mixer.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Zallalia.JinglePlayer.Audio;

public readonly record struct PlaylistPlayback(
    PlaylistAudioState State,
    double ElapsedSeconds,
    double DurationSeconds,
    string? Error = null);

public enum PlaylistAudioState { Stopped, Playing, Paused, Completed, Error }

internal sealed class PlaylistStream : ISampleProvider, IDisposable
{
    private readonly AudioFileReader reader;
    private readonly ISampleProvider source;
    private readonly object sync = new();
    private long samplesRead;
    private bool paused, ended, disposed;
    private string? error;

    public WaveFormat WaveFormat => source.WaveFormat;
    public double DurationSeconds { get; }

    /// <summary>
    /// A non-finite or non-positive duration and more than two channels are rejected, and the
    /// reader is disposed on any constructor failure.
    /// </summary>
    public PlaylistStream(string path)
    {
        reader = new(path);
        try
        {
            DurationSeconds = reader.TotalTime.TotalSeconds;
            if (!double.IsFinite(DurationSeconds) || DurationSeconds <= 0)
                throw new InvalidDataException("Audiobestand is leeg of heeft geen geldige speelduur.");
            ISampleProvider current = reader;
            if (current.WaveFormat.Channels == 1)
                current = new MonoToStereoSampleProvider(current);
            if (current.WaveFormat.Channels != 2)
                throw new InvalidDataException("Alleen mono en stereo worden ondersteund.");
            if (current.WaveFormat.SampleRate != 48_000)
                current = new WdlResamplingSampleProvider(current, 48_000);
            source = current;
        }
        catch { reader.Dispose(); throw; }
    }

    public PlaylistPlayback Snapshot()
    {
        lock (sync)
        {
            // An error outranks disposal, which outranks completion, which outranks pause.
            PlaylistAudioState state = error is not null ? PlaylistAudioState.Error :
                                       disposed ? PlaylistAudioState.Stopped :
                                       ended ? PlaylistAudioState.Completed :
                                       paused ? PlaylistAudioState.Paused :
                                       PlaylistAudioState.Playing;
            // Elapsed time is floats read divided by 96,000, capped at the duration; for example,
            // 960,000 floats is 10 s.
            return new(state, Math.Min(samplesRead / 96_000.0, DurationSeconds), DurationSeconds, error);
        }
    }

    public void Pause(bool value) { lock (sync) paused = value; }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (sync)
        {
            if (disposed || ended) return 0;
            if (paused)
            {
                // Silence keeps the stream in the mixer while paused.
                Array.Clear(buffer, offset, count);
                return count;
            }
            try
            {
                int read = source.Read(buffer, offset, count);
                samplesRead += read;
                // A short read marks the end, so every later Read returns 0.
                if (read < count) ended = true;
                return read;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                ended = true;
                return 0;
            }
        }
    }

    /// <summary>
    /// Safe to call twice; the flag makes the second call return without disposing the reader
    /// again.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            reader.Dispose();
        }
    }
}
