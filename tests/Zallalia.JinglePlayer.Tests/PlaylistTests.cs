/*
 * Exercises PlaylistController over a real AudioEngine whose output goes to a TestSink, so
 * playback only advances when a test pulls samples from the sink. Each test gets its own temporary
 * folder of silent WAV files written by Wav, and the constructor routes the controller's Error
 * event into errors so messages can be asserted. The tests cover adding, reordering, removing,
 * saving with relative paths and reopening, refusing bad playlist files, pause and auto-play, and
 * the PlaylistView control. Dispose releases the controller before the engine it was built on,
 * then deletes the folder.
 */
using System.Text.Json;
using NAudio.Wave;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;
using Zallalia.JinglePlayer.UI;

namespace Zallalia.JinglePlayer.Tests;

public sealed class PlaylistTests : IDisposable
{
    /// <summary>
    /// A fresh GUID keeps every test instance in its own folder, and the folder is created here so
    /// Wav can write straight away.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zjp-playlist-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly TestSink sink = new();
    private readonly AudioEngine audio;
    private readonly PlaylistController playlist;
    private readonly List<string> errors = [];

    /// <summary>
    /// Subscribing in the constructor, before any call, means messages from the very first
    /// AddFilesAsync are captured.
    /// </summary>
    public PlaylistTests() { audio = new(sink); playlist = new(audio); playlist.Error += errors.Add; }

    public void Dispose() { playlist.Dispose(); audio.Dispose(); Directory.Delete(folder, true); }

    private string Wav(string name, double seconds)
    {
        var path = Path.Combine(folder, name + ".wav");
        // At 44,100 Hz, 16-bit mono, one sample is two bytes, so seconds × 44,100 × 2 zero bytes
        // give exactly that length; for example 0.5 s gives 22,050 samples or 44,100 bytes. The
        // using declaration completes the file when the method returns.
        using var writer = new WaveFileWriter(path, new WaveFormat(44_100, 16, 1));
        writer.Write(new byte[(int)(seconds * 44_100) * 2], 0, (int)(seconds * 44_100) * 2);
        return path;
    }

    private string[] Titles => [.. playlist.Items.Select(i => i.Title)];

    [Fact]
    public async Task AddedFilesAreSavedRelativeAndReopenInTheirOrderWithAMissingOneInError()
    {
        // notes.txt is never created. The single message asserted next shows it is refused while
        // the three WAVs are kept, with durations read from their headers.
        await playlist.AddFilesAsync([Wav("a", 1), Wav("b", 2), Wav("c", .5), Path.Combine(folder, "notes.txt")]);
        Assert.Equal(["Alleen WAV- en MP3-bestanden zijn toegevoegd."], errors);
        Assert.Equal([1, 2, .5], playlist.Items.Select(i => i.DurationSeconds));
        // Moving c from index 2 to 0 gives c, a, b. Removing index 1 then drops a, leaving c, b.
        playlist.Reorder([playlist.Items[2].Id], 0);
        playlist.Remove([playlist.Items[1].Id]);
        Assert.Equal(["c", "b"], Titles);
        playlist.SetAutoPlay(true);
        var file = Path.Combine(folder, "lijsten", "show.json");
        // The playlist sits in the subfolder lijsten, so c.wav is stored relative to that file as
        // ".." plus c.wav, and a successful Save clears Dirty.
        playlist.Save(file);
        Assert.False(playlist.Dirty);
        Assert.Equal(Path.Combine("..", "c.wav"), JsonSerializer.Deserialize<PlaylistDocument>(File.ReadAllText(file))!.Items[0].FilePath);

        // Deleting b after saving shows that reopening keeps a missing entry in its place with an
        // error status rather than dropping it.
        File.Delete(Path.Combine(folder, "b.wav"));
        using var reopened = new PlaylistController(audio);
        await reopened.OpenAsync(file);
        Assert.Equal(["c", "b"], reopened.Items.Select(i => i.Title));
        Assert.True(reopened.AutoPlay);
        // On open, the relative path is resolved back to an absolute one against the playlist
        // file's folder.
        Assert.Equal(Path.Combine(folder, "c.wav"), reopened.Items[0].FilePath);
        Assert.Equal("ERROR · Bestand niet gevonden", reopened.Status(reopened.Items[1]));
    }

    /// <summary>
    /// Each JSON fails in a different way: no Items at all, SchemaVersion 2, an item that is not
    /// audio, and a blank path.
    /// </summary>
    [Theory]
    [InlineData("{\"Banks\":[]}")]
    [InlineData("{\"SchemaVersion\":2,\"Items\":[]}")]
    [InlineData("{\"SchemaVersion\":1,\"Items\":[{\"FilePath\":\"a.txt\"}]}")]
    [InlineData("{\"SchemaVersion\":1,\"Items\":[{\"FilePath\":\" \"}]}")]
    public async Task OpenRefusesWhatIsNoPlaylistAndKeepsTheList(string json)
    {
        await playlist.AddFilesAsync([Wav("a", .1)]);
        var file = Path.Combine(folder, "x.json");
        File.WriteAllText(file, json);
        // Any exception type passes, but the list must still hold a afterwards, so OpenAsync has
        // to reject the file before it replaces any items.
        await Assert.ThrowsAnyAsync<Exception>(() => playlist.OpenAsync(file));
        Assert.Equal(["a"], Titles);
    }

    [Fact]
    public async Task PauseResumesAndAutoPlayStartsTheNextEntryWhenOneEnds()
    {
        await playlist.AddFilesAsync([Wav("a", .2), Wav("b", .2)]);
        var (a, b) = (playlist.Items[0], playlist.Items[1]);
        playlist.SetAutoPlay(true);
        await playlist.PlayAsync();
        playlist.Pause();
        // While paused, pulling output does not advance playback, so elapsed time stays at zero.
        sink.Pull(24_000);
        Assert.Equal(("PAUSED", 0.0), (playlist.Status(a), playlist.Playback.ElapsedSeconds));
        await playlist.PlayAsync();
        Assert.Equal("PLAYING", playlist.Status(a));

        // The test relies on one Pull(24_000) being enough to play a 0.2 s file to its end. Poll
        // is what notices the end and, with AutoPlay on, starts the next entry.
        sink.Pull(24_000);
        playlist.Poll();
        Assert.Equal(b.Id, playlist.CurrentId);
        while (playlist.Loading) await Task.Delay(10);
        sink.Pull(24_000);
        playlist.Poll();
        // After the last entry ends there is nothing to advance to, so CurrentId becomes null
        // while both entries count as played.
        Assert.Null(playlist.CurrentId);
        Assert.True(a.Played && b.Played);
        Assert.Equal(["GESPEELD", "READY"], playlist.Items.Select(playlist.Status));
    }

    [Fact]
    public async Task ViewShowsTheEntriesMovesTheChosenOnesAndAsksBeforeClosingUnsaved()
    {
        // Added before any control exists, as WinForms then takes over the thread's synchronisation context.
        await playlist.AddFilesAsync([Wav("a", 1), Wav("b", 2), Wav("c", 3)]);
        var questions = new List<string>();
        using var form = new Form { ClientSize = new Size(380, 640) };
        // The view gets an invoke delegate that runs actions inline, a question delegate that
        // records each question and always answers no, and the error sink.
        var view = new PlaylistView(playlist, action => action(), question => { questions.Add(question); return false; }, errors.Add);
        form.Controls.Add(view);
        form.Show();
        var list = view.Controls.OfType<ListView>().Single();
        var buttons = view.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).ToList();
        // Each row joins the title, an m:ss duration and a status, and only the first row shows
        // READY.
        Assert.Equal(["a 0:01 READY", "b 0:02 WACHT", "c 0:03 WACHT"], list.Items.Cast<ListViewItem>().Select(r => string.Join(" ", r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));

        list.Items[1].Selected = list.Items[2].Selected = true;
        list.Items[0].Selected = false;
        // Moving rows 1 and 2 up gives b, c, a, and the selection follows the moved entries to
        // indices 0 and 1.
        buttons.First(b => b.Text == "↑").PerformClick();
        Assert.Equal(["b", "c", "a"], Titles);
        Assert.Equal([0, 1], list.SelectedIndices.Cast<int>());
        buttons.First(b => b.Text == "Wissen").PerformClick();
        buttons.First(b => b.Text == "Verwijderen").PerformClick();
        Assert.Equal(["a"], Titles);
        // After these clicks only a remains, and the list is unsaved. Because the question
        // delegate answers no, CanClose refuses, and the question count reaches two.
        Assert.False(view.CanClose());
        Assert.Equal(2, questions.Count);
        // Saving clears Dirty, so CanClose now passes without asking, and the count stays at two.
        playlist.Save(Path.Combine(folder, "show.json"));
        Assert.True(view.CanClose());
        Assert.Equal(2, questions.Count);
    }
}
