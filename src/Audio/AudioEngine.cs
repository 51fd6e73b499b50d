/*
 * Decodes each cart's audio file in full into 48 kHz stereo float arrays kept in a per-cart cache.
 * A cart plays as a Voice added to a mixing provider, whose output goes through a hard-clipping
 * Limiter and a master volume stage to a WASAPI or injected output. A single lock, gate, guards
 * the cache, voice map, revision counters, playlist stream and output fields. Per-cart revisions
 * let Unload or a newer LoadAsync discard a decode that finishes late, and stopGeneration lets
 * StopAll cancel a playlist start whose file is still opening. The parameterless constructor
 * leaves no mixer, so SetOutput must succeed before TriggerTracked or PlayPlaylistAsync will play.
 */
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Audio;


/// <summary>
/// Progress is the played fraction of the voice (0 to 1), and DurationSeconds is the cached float
/// count divided by 96,000.
/// </summary>
public readonly record struct CartPlayback(bool Loaded, bool Playing, double Progress, double DurationSeconds);

public sealed class AudioEngine : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, float[]> cache = [];
    private readonly Dictionary<Guid, Voice> voices = [];
    /// <summary>
    /// Cached carts, voices and the playlist all mix at this 48 kHz, two-channel float format, so
    /// one second is 96,000 floats and one float is 4 bytes.
    /// </summary>
    private readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    private IWavePlayer? output;
    private MMDevice? device;
    private MixingSampleProvider mixer;
    private VolumeSampleProvider master;
    private float volume = .8f;
    private bool disposed;
    /// <summary>
    /// An empty string stands for the Windows default render endpoint, as SetOutput resolves it.
    /// </summary>
    public string CurrentOutputDeviceId { get; private set; } = "";
    public int RequestedLatencyMs { get; private set; } = 20;
    private PlaylistStream? playlistStream;
    /// <summary>
    /// Per-cart counter raised by LoadAsync and Unload; a load stores its decoded data only if its
    /// revision is still the latest one.
    /// </summary>
    private readonly Dictionary<Guid, long> revisions = [];
    /// <summary>
    /// Raised by every StopAll; PlayPlaylistAsync compares a value taken before opening the file
    /// with the value after.
    /// </summary>
    private long stopGeneration;
    /// <summary>
    /// 512 MiB, compared against 4 bytes per cached float across all carts.
    /// </summary>
    public const long MaximumCacheBytes = 536_870_912L;
    public long StopGeneration => Interlocked.Read(ref stopGeneration);
    /// <summary>
    /// True only while an output exists and reports Playing, so a device that stopped or failed
    /// reads as not ready.
    /// </summary>
    public bool OutputReady
    {
        get
        {
            var player = output;
            return player is not null && player.PlaybackState == PlaybackState.Playing;
        }
    }
    public event Action<string>? Error;
    internal Func<bool>? PlaybackPermission { get; set; }
    /// <summary>
    /// A null PlaybackPermission allows playback; only an explicit false throws.
    /// </summary>
    private void CheckPlayback()
    {
        if (PlaybackPermission?.Invoke() == false)
            throw new InvalidOperationException("De proefperiode is niet actief. Open Demo / Activeren.");
    }
    public AudioEngine() { }

    /// <summary>
    /// Takes a ready sink, builds the same mixer, limiter and master chain, and starts it; device
    /// stays null and CurrentOutputDeviceId stays empty.
    /// </summary>
    internal AudioEngine(IWavePlayer sink)
    {
        mixer = new MixingSampleProvider(format) { ReadFully = true };
        master = new VolumeSampleProvider(new Limiter(mixer)) { Volume = volume };
        output = sink;
        output.Init(master);
        output.Play();
    }
    
    /// <summary>
    /// The first entry has an empty ID for the default endpoint; each active render endpoint
    /// contributes its ID and name and is disposed at once, so only strings are kept.
    /// </summary>
    public static List<OutputDevice> GetOutputs()
    {
        using MMDeviceEnumerator enumerator = new();
        List<OutputDevice> outputs = [new("", "Windows standaard audio")];
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            outputs.Add(new(device.ID, device.FriendlyName));
            device.Dispose();
        }
        return outputs;
    }
    /// <summary>
    /// If the current output is playing on the same endpoint, only the stored ID changes. Otherwise
    /// a complete new chain is started before the old one is torn down, so a failure leaves the
    /// current output untouched.
    /// </summary>
    public void SetOutput(string id)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var enumerator = new MMDeviceEnumerator();
        var selected = string.IsNullOrEmpty(id)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia)
            : enumerator.GetDevice(id);
        if (OutputReady && device is not null && selected.ID == device.ID)
        { selected.Dispose(); CurrentOutputDeviceId = id; return; }
        var nextMixer = new MixingSampleProvider(format) { ReadFully = true };
        var nextMaster = new VolumeSampleProvider(new Limiter(nextMixer)) { Volume = volume };
        WasapiOut? nextOutput = null;
        try
        {
            // Shared, event-driven mode is tried at 20 ms, then 40 ms; a failed attempt disposes
            // its player, and only the failure at 40 ms is rethrown, after which the outer catch
            // disposes the selected device.
            foreach (var requestedLatency in new[] { 20, 40 })
            {
                try
                {
                    nextOutput = new(selected, AudioClientShareMode.Shared, true, requestedLatency);
                    nextOutput.Init(nextMaster);
                    nextOutput.Play();
                    RequestedLatencyMs = requestedLatency;
                    break;
                }
                catch
                {
                    nextOutput?.Dispose();
                    nextOutput = null;
                    if (requestedLatency == 40) throw;
                }
            }
        }
        catch { selected.Dispose(); throw; }
        var oldOutput = output;
        var oldDevice = device;
        // Voices and the playlist on the old mixer are stopped and removed here, so carts must be
        // retriggered after a switch; cached audio is kept.
        StopAll();
        lock (gate) { device = selected; mixer = nextMixer; master = nextMaster; output = nextOutput; CurrentOutputDeviceId = id; }
        // The output == nextOutput check keeps a stop event from an output that has since been
        // replaced from stopping the newer output; a stop without an exception raises nothing.
        nextOutput!.PlaybackStopped += (_, args) =>
        {
            if (!disposed && output == nextOutput && args.Exception is not null)
            {
                StopAll();
                Error?.Invoke("Audio-uitgang gestopt: " + args.Exception.Message);
            }
        };
        oldOutput?.Dispose(); oldDevice?.Dispose();
    }
    /// <summary>
    /// The clamped value is stored as well as applied, so chains built later by SetOutput start at
    /// it.
    /// </summary>
    public void SetMaster(float value) { volume = Math.Clamp(value, 0, 1); if (master is not null) master.Volume = volume; }
    /// <summary>
    /// The revision is raised before decoding, and the result is stored only if no later load or
    /// unload happened. Example: the load gets revision 1, Unload sets 2, the decode then finishes
    /// and 1 ≠ 2, so OperationCanceledException is thrown.
    /// </summary>
    public async Task LoadAsync(Cart cart)
    {
        long revision;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            revision = revisions.GetValueOrDefault(cart.Id) + 1;
            revisions[cart.Id] = revision;
        }
        string path = cart.FilePath;
        if (!File.Exists(path)) throw new FileNotFoundException("Bestand niet gevonden", path);
        float[] data = await Task.Run(() => Decode(path)).ConfigureAwait(false);
        lock (gate)
        {
            if (disposed || revisions.GetValueOrDefault(cart.Id) != revision)
            throw new OperationCanceledException("Laden geannuleerd.");
            // The cart's own current entry is excluded, so reloading a cart replaces its size
            // rather than adding to it.
            long used = cache.Where(pair => pair.Key != cart.Id)
                             .Sum(pair => pair.Value.Length * 4L);
            if (used + data.Length * 4L > MaximumCacheBytes)
            throw new InvalidOperationException(
                "Audiogeheugen vol (512 MB). Maak ongebruikte carts leeg of gebruik kortere jingles.");
            // A playing voice holds the old array, so it is cut and removed before the new data
            // replaces it.
            if (voices.Remove(cart.Id, out var oldVoice)) { oldVoice.Stop(0); mixer?.RemoveMixerInput(oldVoice); }
            cache[cart.Id] = data;
        }
    }
    /// <summary>
    /// Runs on the thread pool. Mono is duplicated to stereo, more than two channels is rejected,
    /// and other rates are resampled to 48 kHz.
    /// </summary>
    private float[] Decode(string path)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider source = reader;
        if (reader.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
        if (source.WaveFormat.Channels != 2) throw new InvalidDataException("Alleen mono- en stereobestanden worden ondersteund.");
        if (source.WaveFormat.SampleRate != 48000) source = new WdlResamplingSampleProvider(source, 48000);
        List<float> samples = [];
        float[] buffer = new float[16384];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked before the chunk is appended; 128 MiB is 33,554,432 floats, about 349.5 s at
            // 96,000 floats per second.
            if ((samples.Count + read) * 4L > 128L * 1024L * 1024L)
                throw new InvalidDataException("Bestand te lang: maximaal 128 MB gedecodeerde audio per cart (ongeveer 5 minuten). ");
            for (int i = 0; i < read; i++) samples.Add(buffer[i]);
        }
        if (samples.Count == 0) throw new InvalidDataException("Het audiobestand is leeg.");
        return [.. samples];
    }
    public bool IsLoaded(Guid id) { lock (gate) return cache.ContainsKey(id); }
    /// <summary>
    /// Reading the playback state also removes an ended voice from the map, so a later
    /// restart=false trigger starts the cart fresh.
    /// </summary>
    public CartPlayback GetPlayback(Guid id)
    {
        lock (gate)
        {
            bool loaded = cache.TryGetValue(id, out float[]? data);
            bool playing = voices.TryGetValue(id, out var voice) && !voice.Ended;
            if (!playing) voices.Remove(id);
            return new(loaded, playing, playing ? voice!.Progress : 0, loaded ? data!.Length / 96_000.0 : 0);
        }
    }
    public bool IsPlaying(Guid id) { lock (gate) return voices.TryGetValue(id, out var voice) && !voice.Ended; }
    /// <summary>
    /// Unlike IsPlaying, this still reports an ended voice that is in the map, which is 1.0 after a
    /// natural end or a cut.
    /// </summary>
    public double Progress(Guid id) { lock (gate) return voices.TryGetValue(id, out var voice) ? voice.Progress : 0; }
    public void Trigger(Cart cart, bool restart) => TriggerTracked(cart, restart);
    internal long CartRevision(Guid id) { lock (gate) return revisions.GetValueOrDefault(id); }
    /// <summary>
    /// If the cart is still sounding, restart=false fades it out over FadeOutMs and returns null,
    /// so a second trigger acts as a stop. restart=true cuts it and starts a new voice from
    /// position zero.
    /// </summary>
    internal Voice? TriggerTracked(Cart cart, bool restart)
    {
        CheckPlayback();
        lock (gate)
        {
            if (output is null || output.PlaybackState != PlaybackState.Playing || mixer is null)
                throw new InvalidOperationException("Geen actieve audio-uitgang. Kies een uitgang in Instellingen.");
            if (voices.TryGetValue(cart.Id, out var old) && !old.Ended)
            {
                if (!restart) { old.Stop(cart.FadeOutMs); return null; }
                old.Stop(0);
                mixer.RemoveMixerInput(old);
            }
            if (!cache.TryGetValue(cart.Id, out var data)) throw new InvalidOperationException("Audio is nog niet geladen.");
            Voice voice = new(data, format, cart.Volume);
            voices[cart.Id] = voice;
            mixer.AddMixerInput(voice);
            return voice;
        }
    }
    public void UpdateVolume(Cart cart)
    {
        lock (gate) if (voices.TryGetValue(cart.Id, out var voice)) voice.Volume = cart.Volume;
    }
    /// <summary>
    /// The file is opened outside the lock, because that can be slow. The stop generation taken
    /// first means a StopAll during the open cancels this start, and any failure after opening
    /// disposes the stream.
    /// </summary>
    public async Task PlayPlaylistAsync(string path, CancellationToken cancellationToken = default)
    {
        CheckPlayback();
        long generation = StopGeneration;
        PlaylistStream stream = await Task.Run(() => new PlaylistStream(path),
                                               cancellationToken)
                                          .ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CheckPlayback();
                if (disposed || generation != StopGeneration)
                throw new OperationCanceledException("Afspelen geannuleerd.");
                if (!OutputReady || mixer is null)
                throw new InvalidOperationException(
                    "Geen actieve audio-uitgang. Kies een uitgang in Instellingen.");
                // Only one playlist plays at a time; an existing one is removed and disposed
                // first.
                StopPlaylist();
                mixer.AddMixerInput(stream);
                playlistStream = stream;
            }
        }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// With no playlist, this reports Stopped with zero elapsed time and zero duration.
    /// </summary>
    public PlaylistPlayback GetPlaylistPlayback()
    {
        lock (gate) return playlistStream?.Snapshot()
                            ?? new(PlaylistAudioState.Stopped, 0, 0);
    }
    public void PausePlaylist(bool paused)
    {
        lock (gate)
        {
            // Pausing is always allowed; resuming needs playback permission and a live output.
            if (!paused) CheckPlayback();
            if (!paused && !OutputReady)
            throw new InvalidOperationException("Geen actieve audio-uitgang.");
            playlistStream?.Pause(paused);
        }
    }
    public void StopPlaylist()
    {
        lock (gate)
        {
            if (playlistStream is null) return;
            // The stream is taken out of the mixer before it is disposed, so the mixer does not
            // read a closed reader.
            mixer?.RemoveMixerInput(playlistStream);
            playlistStream.Dispose();
            playlistStream = null;
        }
    }
    public void StopAll()
    {
        lock (gate)
        {
            // C# lock is reentrant, so the nested StopPlaylist call takes gate again on the same
            // thread without blocking.
            Interlocked.Increment(ref stopGeneration);
            StopPlaylist();
            foreach (var voice in voices.Values) voice.Stop(0);
            mixer?.RemoveAllMixerInputs();
            voices.Clear();
        }
    }
    public void Unload(Guid id)
    {
        lock (gate)
        {
            // Raising the revision makes any LoadAsync still decoding this cart discard its
            // result.
            revisions[id] = revisions.GetValueOrDefault(id) + 1;
            if (voices.Remove(id, out var voice)) { voice.Stop(0); mixer?.RemoveMixerInput(voice); }
            cache.Remove(id);
        }
    }
    public void Dispose()
    {
        lock (gate)
        {
            // Setting disposed under the lock makes a pending LoadAsync or PlayPlaylistAsync
            // reject its result; the output and device are disposed outside the lock.
            disposed = true; StopAll(); cache.Clear();
        }
        output?.Dispose();
        device?.Dispose();
    }
    /// <summary>
    /// Clamps each mixed sample to [-1, 1]; for example, two voices summing to 1.4 produce 1.0.
    /// </summary>
    internal sealed class Limiter(ISampleProvider source) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            for (int i = offset; i < offset + read; i++)
                buffer[i] = Math.Clamp(buffer[i], -1f, 1f);
            return read;
        }
    }
    /// <summary>
    /// Plays one cart's cached array from an internal position. The UI thread calls Stop while the
    /// audio thread calls Read, so both go through sync.
    /// </summary>
    internal sealed class Voice : ISampleProvider
    {
        private readonly float[] data;
        private readonly WaveFormat format;
        private readonly object sync = new();
        private int position, fadeRemaining, fadeTotal;
        private bool stopped;
        /// <summary>
        /// Set to Environment.TickCount64 only on a natural end without Stop, and it stays -1
        /// otherwise.
        /// </summary>
        private long finishedAt = -1;
        /// <summary>
        /// Volatile, so an UpdateVolume from another thread takes effect within the buffer being
        /// read.
        /// </summary>
        public volatile float Volume;
        public Voice(float[] data, WaveFormat format, float volume)
        { 
            (this.data, this.format, Volume) = (data, format, volume);
            // -1 means no fade is running; zero or more counts the fade values left.
            fadeRemaining = -1;
        }
        /// <summary>
        /// Stopped becomes true after any Stop call, even one made after the voice already ended.
        /// </summary>
        internal (bool Stopped, long FinishedAt) Completion
        {
            get { lock (sync) return (stopped, finishedAt); }
        }
        public WaveFormat WaveFormat => format;
        /// <summary>
        /// True after a natural end, after a cut, and once a fade reaches zero.
        /// </summary>
        public bool Ended { get { lock (sync) return position >= data.Length; } }
        public double Progress { get { lock (sync) return position / (double)data.Length; } }
        /// <summary>
        /// Zero or less cuts at once. Otherwise a linear fade starts, and a second Stop during a
        /// fade does not restart it. Example: 500 ms × 96 = 48,000 values, which is 0.5 s of
        /// 48 kHz stereo.
        /// </summary>
        public void Stop(int milliseconds)
        {
            lock (sync)
            {
                // Set for fades too, so a faded voice never records finishedAt.
                stopped = true;
                if (milliseconds <= 0) position = data.Length;
                else if (fadeRemaining < 0) fadeRemaining = fadeTotal = milliseconds * 96;
            }
        }
        /// <summary>
        /// While fading, each value is scaled by fadeRemaining/fadeTotal, counting down linearly.
        /// With fadeTotal 48,000, the first value is ×1.0 and value 24,000 is ×0.5. At zero,
        /// position jumps to the end so the voice ends.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            lock (sync)
            {
                int read = Math.Min(count, data.Length - position);
                // A read never runs past the end of the fade.
                if (fadeRemaining >= 0) read = Math.Min(read, fadeRemaining);
                for (int i = 0; i < read; i++)
                {
                    float fade = fadeRemaining >= 0
                               ? (float)fadeRemaining-- / fadeTotal
                               : 1;
                    buffer[offset + i] = data[position++] * Volume * fade;
                }
                if (fadeRemaining == 0) position = data.Length;
                if (!stopped && position >= data.Length && finishedAt < 0)
                finishedAt = Environment.TickCount64;
                return read;
            }
        }
    }
}
