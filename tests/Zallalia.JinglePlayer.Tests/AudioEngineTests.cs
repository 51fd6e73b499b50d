/*
 * Exercises AudioEngine against a TestSink, pulling mixed samples to check volumes, fades,
 * stopping, loading and the decode memory limit. Each instance writes its WAV files into a fresh
 * temp folder and deletes it on Dispose. The constructor sets master to 1, so levels pass through
 * unchanged unless a test lowers it. The assertions show that Pull takes a frame count and returns
 * interleaved stereo samples.
 */
using NAudio.Wave;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;

namespace Zallalia.JinglePlayer.Tests;

public sealed class AudioEngineTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zjp-audio-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly TestSink sink = new();
    private readonly AudioEngine audio;

    public AudioEngineTests() { audio = new(sink); audio.SetMaster(1); }

    public void Dispose() { audio.Dispose(); Directory.Delete(folder, true); }

    /// <summary>
    /// Writes whole seconds of one constant sample value, then a partial last second: 0.1 s at the
    /// default 48 kHz stereo is 9,600 samples.
    /// </summary>
    private Cart Wav(double seconds, float value = .5f, WaveFormat? format = null)
    {
        format ??= WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        var cart = new Cart { FilePath = Path.Combine(folder, Guid.NewGuid() + ".wav") };
        using var writer = new WaveFileWriter(cart.FilePath, format);
        var second = Enumerable.Repeat(value, format.SampleRate * format.Channels).ToArray();
        for (var left = seconds; left > 0; left--) writer.WriteSamples(second, 0, (int)(second.Length * Math.Min(1, left)));
        return cart;
    }

    private async Task<Cart> Loaded(double seconds, float value = .5f)
    {
        var cart = Wav(seconds, value);
        await audio.LoadAsync(cart);
        return cart;
    }

    [Fact]
    public async Task WavAndBundledMp3LoadWithTheirLengthAndAnUnreadableFileKeepsTheOldAudio()
    {
        // A 16-bit mono file checks that non-float formats also load with the right length.
        var wav = Wav(1, format: new WaveFormat(44_100, 16, 1));
        // The bundled jingle lasts about 1.5 s.
        var mp3 = new Cart { FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Jingles", "Zallalia punt NL.mp3") };
        await audio.LoadAsync(wav);
        await audio.LoadAsync(mp3);
        Assert.InRange(audio.GetPlayback(wav.Id).DurationSeconds, .99, 1.01);
        Assert.InRange(audio.GetPlayback(mp3.Id).DurationSeconds, 1.45, 1.55);

        var textFile = Path.Combine(folder, "text.wav");
        File.WriteAllText(textFile, "geen audio");
        // Reuses the WAV cart's Id, so the failed load must leave the earlier audio in place.
        await Assert.ThrowsAnyAsync<Exception>(() => audio.LoadAsync(new Cart { Id = wav.Id, FilePath = textFile }));
        Assert.InRange(audio.GetPlayback(wav.Id).DurationSeconds, .99, 1.01);
    }

    [Fact]
    public async Task TriggeredCartPlaysAtCartAndMasterVolumeAndEndsByItself()
    {
        var cart = await Loaded(.1);
        cart.Volume = .5f;
        audio.SetMaster(.5f);
        // A .5 signal times cart .5 times master .5 gives the .125 checked below.
        audio.Trigger(cart, true);

        // 2,400 of the 4,800 frames in 0.1 s is half the cart.
        Assert.All(sink.Pull(2400), s => Assert.Equal(.125f, s, 4));
        Assert.Equal(.5, audio.GetPlayback(cart.Id).Progress, 3);
        var rest = sink.Pull(4800);
        Assert.All(rest.Take(4800), s => Assert.Equal(.125f, s, 4));
        // Past the cart's end the sink gets silence and the cart reports stopped.
        Assert.All(rest.Skip(4800), s => Assert.Equal(0f, s));
        Assert.False(audio.GetPlayback(cart.Id).Playing);
    }

    [Fact]
    public async Task SecondTriggerRestartsOrFadesOut()
    {
        var cart = await Loaded(.1);
        cart.FadeOutMs = 10;
        audio.Trigger(cart, true);
        sink.Pull(2400);
        // With true, the repeat restarts from zero at the unfaded level.
        audio.Trigger(cart, true);
        Assert.Equal(0, audio.Progress(cart.Id));
        Assert.All(sink.Pull(100), s => Assert.Equal(.5f, s, 4));

        // With false, the repeat starts a fade and returns null; the cart keeps playing while it
        // fades.
        Assert.Null(audio.TriggerTracked(cart, false));
        Assert.True(audio.IsPlaying(cart.Id));
        // 10 ms at 48 kHz is 480 frames. The level falls from .5 to .25 at frame 240 (value 480)
        // and is near zero at the last value, 959; the extra 10 frames are silent.
        var fade = sink.Pull(480 + 10);
        Assert.Equal(.5f, fade[0], 2);
        Assert.Equal(.25f, fade[480], 2);
        Assert.InRange(fade[959], 0f, .001f);
        Assert.All(fade.Skip(960), s => Assert.Equal(0f, s));
        Assert.False(audio.IsPlaying(cart.Id));
    }

    [Fact]
    public async Task StopAllSilencesCartsAndThePlaylist()
    {
        var first = await Loaded(1, .3f);
        var second = await Loaded(1, .3f);
        audio.Trigger(first, true);
        audio.Trigger(second, true);
        await audio.PlayPlaylistAsync(Wav(1, .2f).FilePath);
        // .3 + .3 + .2 = .8 shows both carts and the playlist mixed together.
        Assert.All(sink.Pull(100), s => Assert.Equal(.8f, s, 4));
        Assert.Equal(PlaylistAudioState.Playing, audio.GetPlaylistPlayback().State);

        audio.StopAll();
        Assert.False(audio.IsPlaying(first.Id) || audio.IsPlaying(second.Id));
        Assert.Equal(PlaylistAudioState.Stopped, audio.GetPlaylistPlayback().State);
        Assert.All(sink.Pull(100), s => Assert.Equal(0f, s));
    }

    [Fact]
    public async Task LimiterClipsTheMixBeforeMasterVolume()
    {
        var first = await Loaded(1, .8f);
        var second = await Loaded(1, .8f);
        audio.SetMaster(.5f);
        audio.Trigger(first, true);
        audio.Trigger(second, true);
        // Two .8 signals sum to 1.6, are clipped to 1 and then halved by master to .5. Halving
        // first would give .8.
        Assert.All(sink.Pull(100), s => Assert.Equal(.5f, s, 4));
    }

    [Fact]
    public async Task LoadIsCancelledByANewerLoadOrAnUnload()
    {
        // Long enough that its decode is still running when the newer load or the unload comes.
        var older = Wav(30, format: new WaveFormat(48_000, 16, 2));
        // Shares older's Id, so loading it supersedes the older load.
        var newer = Wav(.1);
        newer.Id = older.Id;
        var first = audio.LoadAsync(older);
        await audio.LoadAsync(newer);
        // The superseded load throws cancellation, and the newer 0.1 s audio stays loaded.
        await Assert.ThrowsAsync<OperationCanceledException>(() => first);
        Assert.Equal(.1, audio.GetPlayback(older.Id).DurationSeconds, 3);

        var load = audio.LoadAsync(older);
        // Unloading while the decode runs cancels it and leaves nothing loaded.
        audio.Unload(older.Id);
        await Assert.ThrowsAsync<OperationCanceledException>(() => load);
        Assert.False(audio.IsLoaded(older.Id));
    }

    [Fact]
    public async Task DecodedCacheStopsAt512MegabytesNotCountingTheCartsOwnOldAudio()
    {
        // 300 s of 48 kHz stereo decodes to 115.2 MB, so four fit and a fifth does not.
        var file = Wav(300, 0, new WaveFormat(48_000, 16, 2)).FilePath;
        var carts = Enumerable.Range(0, 5).Select(_ => new Cart { FilePath = file }).ToArray();
        foreach (var cart in carts.Take(4)) await audio.LoadAsync(cart);
        // A fifth 115.2 MB would bring the total to 576 MB, over 512.
        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => audio.LoadAsync(carts[4]));
        Assert.StartsWith("Audiogeheugen vol", full.Message);
        Assert.False(audio.IsLoaded(carts[4].Id));
        // Reloading carts[3] counts only the other three: 345.6 + 115.2 MB fits.
        await audio.LoadAsync(carts[3]);
    }
}
