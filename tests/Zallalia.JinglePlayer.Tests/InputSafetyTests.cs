/*
 * Checks that PlaylistController opens a playlist of ordinary local paths without asking, while an
 * entry reached through a symbolic link needs the consent callback to return true. Playlists are
 * saved with PlaylistStore into a temp folder for each test.
 */
using System.Runtime.InteropServices;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class InputSafetyTests : IDisposable
{
    /// <summary>
    /// Calls the C library's symlink, so this test needs a Unix-like system; 0 means the link was
    /// made.
    /// </summary>
    [DllImport("libc")] private static extern int symlink(string target, string linkPath);
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zjp-safety-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(folder, true);

    private string Playlist(string name, string entry)
    {
        string path = Path.Combine(folder, name);
        PlaylistStore.Save(path, new PlaylistDocument { Items = [new PlaylistEntry { FilePath = Path.Combine(folder, entry), Title = name }] });
        return path;
    }

    [Fact]
    public async Task LocalPlaylistOpensWithoutAsking()
    {
        string list = Playlist("local.json", "a.mp3");
        using var controller = new PlaylistController(new AudioEngine());
        // The callback throws, so any consent request fails the test.
        await controller.OpenAsync(list, _ => throw new Xunit.Sdk.XunitException("consent asked for a local path"));
        Assert.Equal(list, controller.FilePath);
    }

    [Fact]
    public async Task EntryBehindSymbolicLinkOpensOnlyWithConsent()
    {
        Assert.Equal(0, symlink(Directory.CreateDirectory(Path.Combine(folder, "real")).FullName, Path.Combine(folder, "link")));
        string local = Playlist("local.json", "a.mp3"), linked = Playlist("linked.json", Path.Combine("link", "b.mp3"));
        using var controller = new PlaylistController(new AudioEngine());
        await controller.OpenAsync(local);
        IReadOnlyList<string>? asked = null;
        // Refusing consent throws cancellation with the message below, and the callback receives
        // the linked entry's full path.
        var refused = await Assert.ThrowsAsync<OperationCanceledException>(() => controller.OpenAsync(linked, paths => { asked = paths; return false; }));
        Assert.Equal("Netwerk-/gekoppeld pad niet toegestaan; huidige playlist behouden.", refused.Message);
        Assert.Equal([Path.Combine(folder, "link", "b.mp3")], asked);
        // The refused open keeps the earlier playlist.
        Assert.Equal(local, controller.FilePath);
        await controller.OpenAsync(linked, _ => true);
        Assert.Equal(linked, controller.FilePath);
    }
}
