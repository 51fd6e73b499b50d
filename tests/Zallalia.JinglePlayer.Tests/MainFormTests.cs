/*
 * Drives a shown MainForm through its controls, found with ControlTree.All: bank moves and
 * deletes, hotkeys, grid layout, the cart menu, master volume, adding to the playlist, and
 * autosave with the start bank. The profile keeps two banks, does not confirm deletes and only
 * autosaves when a test turns that on; audio goes to a TestSink. Where the form works in the
 * background, tests pump Application.DoEvents in bounded loops.
 */
using NAudio.Wave;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;
using Zallalia.JinglePlayer.UI;

using static Zallalia.JinglePlayer.Tests.ControlTree;

namespace Zallalia.JinglePlayer.Tests;

public sealed class MainFormTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zjp-form-" + Guid.NewGuid().ToString("N"));
    private readonly Profile profile = new() { ConfirmDelete = false, AutoSave = false };
    private readonly AudioEngine audio = new(new TestSink());
    private readonly MainForm form;

    public MainFormTests()
    {
        // Removes the banks at indexes 2 to 5. The two left are, as the tests show, Station IDs
        // and then Sweepers.
        profile.Banks.RemoveRange(2, 4);
        form = new MainForm(profile, new ProfileStore(folder), null, audio);
        form.Show();
    }

    public void Dispose() { form.Dispose(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Clicks the first button whose caption matches exactly.
    /// </summary>
    private void Click(string caption) => All(form).OfType<Button>().First(b => b.Text == caption).PerformClick();
    private TabControl Tabs => All(form).OfType<TabControl>().Single();

    [Fact]
    public void BanksMoveAndTheLastOneStays()
    {
        var first = profile.Banks[0];
        // Moving right puts the selected first bank in second place and keeps it selected.
        Click("→");
        Assert.Same(first, profile.Banks[1]);
        Assert.Same(first, Tabs.SelectedTab!.Tag);
        // The second left click finds the bank already first, and it stays there.
        Click("←"); Click("←");
        Assert.Same(first, profile.Banks[0]);
        Click("Bank verwijderen");
        Assert.Equal(["Sweepers"], profile.Banks.Select(b => b.Name));
        // Deleting the last bank is refused with a message.
        Click("Bank verwijderen");
        Assert.Single(profile.Banks);
        Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Er moet minimaal één bank blijven.");
    }

    [Fact]
    public void HotkeyTriggersItsCartOnceAndCountsInTheTab()
    {
        var cart = profile.Banks[1].Carts[4];
        cart.FilePath = Path.Combine(folder, "tone.wav"); cart.Hotkey = (int)(Keys.Control | Keys.J);
        Directory.CreateDirectory(folder);
        // 88,200 zero bytes are 44,100 16-bit mono samples: one second of silence.
        using (var writer = new WaveFileWriter(cart.FilePath, new WaveFormat(44_100, 16, 1))) writer.Write(new byte[88_200], 0, 88_200);
        audio.LoadAsync(cart).GetAwaiter().GetResult();

        // A combination that no cart uses returns false.
        Assert.False(form.DispatchHotkey(Keys.Control | Keys.K, false));
        // With true the key is claimed but nothing starts; the cart starts on the call with false.
        Assert.True(form.DispatchHotkey(Keys.Control | Keys.J, true));
        Assert.False(audio.IsPlaying(cart.Id));
        Assert.True(form.DispatchHotkey(Keys.Control | Keys.J, false));
        Assert.True(audio.IsPlaying(cart.Id));
        // The Sweepers tab shows how many of its carts are playing.
        Assert.Equal("Sweepers (1)", Tabs.TabPages[1].Text);
        // 0x100 is WM_KEYDOWN; Escape through the message filter stops the cart.
        var escape = Message.Create(form.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
        Assert.True(form.PreFilterMessage(ref escape));
        Assert.False(audio.IsPlaying(cart.Id));
    }

    [Fact]
    public void GridTurnsToFourColumnsWhenNarrow()
    {
        var grid = All(form).OfType<TableLayoutPanel>().First(g => g.Controls.OfType<CartControl>().Any());
        Assert.Equal(6, grid.ColumnCount);
        // At 1,100 pixels wide the grid becomes 4 columns by 6 rows.
        form.Width = 1100;
        Application.DoEvents();
        Assert.Equal((4, 6), (grid.ColumnCount, grid.RowCount));
        // Cart 7 is cell index 6: column 6 mod 4 = 2, row 6 div 4 = 1.
        Assert.Equal(new TableLayoutPanelCellPosition(2, 1), grid.GetCellPosition(grid.Controls.OfType<CartControl>().Single(c => c.Number == 7)));
    }

    [Fact]
    public void CartMenuEmptiesTheCart()
    {
        var cart = profile.Banks[0].Carts[2];
        cart.Name = "Weg"; cart.FilePath = "/nergens.wav"; cart.Hotkey = (int)Keys.F3; cart.Volume = .5f;
        var view = All(form).OfType<CartControl>().Single(v => v.Cart == cart);
        view.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Cart leegmaken").PerformClick();
        // Name, file and hotkey are cleared, and volume returns to 1.
        Assert.Equal(("", "", 0, 1f), (cart.Name, cart.FilePath, cart.Hotkey, cart.Volume));
    }

    [Fact]
    public void MuteAndMasterSlider()
    {
        Click("Mute");
        Assert.True(profile.Muted);
        // While muted, the button's caption reads UNMUTE.
        Click("UNMUTE");
        Assert.False(profile.Muted);
        All(form).OfType<TrackBar>().Single().Value = 35;
        // 35 on the slider sets master to .35 and updates the label.
        Assert.Equal(.35f, profile.MasterVolume);
        Assert.Contains(All(form).OfType<Label>(), l => l.Text == "MASTER 35%");
    }

    [Fact]
    public void PlusOnALoadedCartAddsItToThePlaylist()
    {
        var cart = profile.Banks[0].Carts[0];
        cart.FilePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Jingles", "Zallalia punt NL.mp3");
        audio.LoadAsync(cart).GetAwaiter().GetResult();
        var plus = All(form).OfType<CartControl>().Single(v => v.Cart == cart).Controls.OfType<Button>().Single();
        // The + button appears once the background load finishes; waits up to 3 seconds.
        for (var i = 0; i < 300 && !plus.Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.Equal("+", plus.Text);
        plus.PerformClick();
        // After adding, the button shows a check mark, then turns back to + within 3 seconds.
        Assert.Equal("✓", plus.Text);
        Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Playlist (1)");
        for (var i = 0; i < 300 && plus.Text != "+"; i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.Equal("+", plus.Text);
    }

    [Fact]
    public void ChangesAutosaveAndTheStartBankOpensNextTime()
    {
        profile.AutoSave = true;
        // Station IDs becomes the start bank and is then moved to second place.
        profile.StartBankId = profile.Banks[0].Id;
        Click("→");
        var file = Path.Combine(folder, "profile.json");
        // Autosave writes in the background; waits up to 2 seconds for the file.
        for (var i = 0; i < 200 && !File.Exists(file); i++) { Application.DoEvents(); Thread.Sleep(10); }
        var saved = new ProfileStore(folder).Load(out _);
        Assert.Equal(["Sweepers", "Station IDs"], saved.Banks.Select(b => b.Name));
        using var next = new MainForm(saved, new ProfileStore(folder), null, new AudioEngine(new TestSink()));
        // A new form opens on the saved start bank, not on the first tab.
        Assert.Equal("Station IDs", All(next).OfType<TabControl>().Single().SelectedTab!.Text);
        // The settings dialog shows the saved start bank and keeps it.
        using var log = new IntegrationLog(folder);
        using var midi = new MidiService(log);
        using var external = new ExternalActionService(log);
        using var settings = new IntegrationSettingsDialog(saved, midi, new MidiMappingManager(), external);
        settings.Show();
        // The combo box shown by Name selects Station IDs, and the draft keeps its Id.
        Assert.Equal("Station IDs", ((Bank)All(settings).OfType<ComboBox>().Single(c => c.DisplayMember == "Name").SelectedItem!).Name);
        Assert.Equal(saved.StartBankId, settings.Draft.StartBankId);
    }
}
