// Stands in for NAudio 2.2.1's WasapiOut (NAudio.Wasapi.dll, Windows' audio endpoints over COM).
// Once playing, a background thread reads the mix in real time, one latency-sized block at a time as a sound card
// would, and writes it to the WAV file that ZALLALIA_AUDIO_CAPTURE names (else drops it). A failure while reading
// stops playback and raises PlaybackStopped with the exception.
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiOut : IWavePlayer
{
    private const string CaptureVariable = "ZALLALIA_AUDIO_CAPTURE";
    private readonly int latency;
    private readonly ManualResetEvent stopRequested = new(false);
    private IWaveProvider? source;
    private WaveFileWriter? capture;
    private Thread? thread;

    /// <summary>The stand-in endpoint takes any format in either share mode.</summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) => this.latency = latency;

    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => source!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    /// <summary>Not called by the player.</summary>
    public float Volume { get => 1; set => throw new NotSupportedException(); }

    public void Init(IWaveProvider waveProvider)
    {
        source = waveProvider;
        var path = Environment.GetEnvironmentVariable(CaptureVariable);
        if (!string.IsNullOrEmpty(path)) capture = new WaveFileWriter(path, waveProvider.WaveFormat);
    }

    public void Play()
    {
        if (PlaybackState == PlaybackState.Playing) return;
        if (source is null) throw new InvalidOperationException("Init must be called before Play.");
        stopRequested.Reset();
        PlaybackState = PlaybackState.Playing;
        thread = new Thread(Run) { IsBackground = true, Name = "WasapiOut stand-in" };
        thread.Start();
    }

    private void Run()
    {
        Exception? error = null;
        try
        {
            var block = new byte[source!.WaveFormat.ConvertLatencyToByteSize(latency)];
            var clock = Stopwatch.StartNew();
            for (long blocks = 1; ; blocks++)
            {
                int read = source.Read(block, 0, block.Length);
                if (read == 0) break;
                capture?.Write(block, 0, read);
                capture?.Flush();
                // The next block is due when this one has been "played".
                if (stopRequested.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, blocks * latency - clock.ElapsedMilliseconds)))) break;
            }
        }
        catch (Exception exception) { error = exception; }
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Stop()
    {
        stopRequested.Set();
        if (thread != Thread.CurrentThread) thread?.Join();
    }

    /// <summary>Not called by the player.</summary>
    public void Pause() => throw new NotSupportedException();

    public void Dispose()
    {
        Stop();
        capture?.Dispose();
        capture = null;
    }
}
