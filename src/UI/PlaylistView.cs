using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.UI;

/// <summary>
/// The playlist panel beside the carts. It only shows and drives PlaylistController; every rule
/// lives there.
/// </summary>
internal sealed class PlaylistView : UserControl
{
    private const string PlaylistFilter = "Playlist (*.json)|*.json|Alle bestanden|*.*";
    private readonly PlaylistController playlist;
    private readonly Action<Action> runDialog;
    private readonly Func<string, bool> confirm;
    private readonly Action<string> report;
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, AllowDrop = true, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text };
    private readonly Label time = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Text = "0:00 / 0:00" };
    private readonly CheckBox autoPlay = new() { Text = "AutoPlay", Dock = DockStyle.Right, AutoSize = true };
    /// <summary>
    /// Set while the view itself changes the list or checkbox, so those changes are not sent back to
    /// the controller.
    /// </summary>
    private bool quiet;

    public PlaylistView(PlaylistController playlist, Action<Action> runDialog, Func<string, bool> confirm, Action<string> report)
    {
        this.playlist = playlist; this.runDialog = runDialog; this.confirm = confirm; this.report = report;
        Dock = DockStyle.Fill; BackColor = Theme.Background; ForeColor = Theme.Text;
        list.Columns.Add("Titel", 170); list.Columns.Add("Duur", 60); list.Columns.Add("Status", 110);
        list.Resize += (_, _) => list.Columns[2].Width = Math.Max(110, list.ClientSize.Width - 230);
        // Drawn by the view, as Mono's selection colours are unreadable on the dark rows.
        list.OwnerDraw = true;
        // Mono loses the column header when rows change while the panel is hidden; rebuilding once it shows restores it.
        list.VisibleChanged += (_, _) => { if (list.Visible) Rebuild(); };
        list.DrawColumnHeader += (_, e) => { using var back = new SolidBrush(Theme.Background); e.Graphics.FillRectangle(back, e.Bounds); TextRenderer.DrawText(e.Graphics, e.Header.Text, list.Font, e.Bounds, Theme.Muted, TextFormatFlags.VerticalCenter); };
        list.DrawSubItem += (_, e) => { using var back = new SolidBrush(e.Item.Selected ? Theme.Accent : Theme.Panel); e.Graphics.FillRectangle(back, e.Bounds); TextRenderer.DrawText(e.Graphics, e.SubItem.Text, list.Font, e.Bounds, Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis); };
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        top.Controls.AddRange([
            Theme.Button("+ Bestanden", () => { if (Ask(new OpenFileDialog { Filter = "Audio (WAV, MP3)|*.wav;*.mp3", Multiselect = true }) is { } files) Do(() => playlist.AddFilesAsync(files)); }),
            // The consent question lists the network or linked paths OpenAsync found, the first ten of them.
            Theme.Button("Openen", () => { if (Ask(new OpenFileDialog { Filter = PlaylistFilter }) is [var path]) Do(() => playlist.OpenAsync(path, paths => confirm($"Deze playlist gebruikt {paths.Count} netwerk- of gekoppelde paden:\n{string.Join("\n", paths.Take(10))}\n\nToch openen?"))); }),
            Theme.Button("Opslaan", () => { if (Ask(new SaveFileDialog { Filter = PlaylistFilter, DefaultExt = "json" }) is [var path]) Do(() => playlist.Save(path)); }),
            Theme.Button("Vorige", () => Do(() => playlist.MoveAsync(-1))), Theme.Button("Afspelen", () => Do(() => playlist.PlayAsync()), true),
            Theme.Button("Pauze", () => Do(playlist.Pause)), Theme.Button("Stop", () => Do(playlist.Stop)), Theme.Button("Volgende", () => Do(() => playlist.MoveAsync(1)))]);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        bottom.Controls.AddRange([Theme.Button("↑", () => Shift(-1)), Theme.Button("↓", () => Shift(1)), Theme.Button("Verwijderen", () => Do(() => playlist.Remove(SelectedIds()))),
            Theme.Button("Wissen", () => { if (confirm("De hele playlist wissen?")) Do(playlist.Clear); })]);
        var clock = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        clock.Controls.Add(time); clock.Controls.Add(autoPlay);
        Controls.Add(list); Controls.Add(top); Controls.Add(clock); Controls.Add(bottom);
        autoPlay.CheckedChanged += (_, _) => { if (!quiet) Do(() => playlist.SetAutoPlay(autoPlay.Checked)); };
        // Choosing rows selects the focused one in the controller, or else the first chosen.
        list.SelectedIndexChanged += (_, _) => { if (quiet || list.SelectedItems.Count == 0) return; playlist.Select(Id(list.FocusedItem is { Selected: true } focused ? focused : list.SelectedItems[0])); UpdateStatus(); };
        list.MouseDoubleClick += (_, e) => { if (list.GetItemAt(e.X, e.Y) is { } row) Do(() => playlist.PlayAsync(Id(row))); };
        list.MouseDown += (_, _) => list.Focus();
        list.KeyDown += (_, e) =>
        {
            if (!e.Control || e.KeyCode != Keys.A) return;
            quiet = true; foreach (ListViewItem row in list.Items) row.Selected = true; quiet = false;
            e.SuppressKeyPress = true;
        };
        list.DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        list.DragDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Do(() => playlist.AddFilesAsync(files)); };
        playlist.Changed += Rebuild;
        playlist.Error += report;
        Rebuild();
    }

    /// <summary>
    /// Poll is called only from here, on the 33 ms clock, so an ended entry is marked played and
    /// AutoPlay starts the next one.
    /// </summary>
    public void RefreshPlayback(bool poll)
    {
        if (poll) playlist.Poll();
        var playback = playlist.Playback;
        var text = Format(playback.ElapsedSeconds) + " / " + Format(playback.DurationSeconds);
        if (time.Text != text) time.Text = text;
    }

    public bool CanClose() => !playlist.Dirty || playlist.Items.Count == 0 || confirm("De playlist heeft niet-opgeslagen wijzigingen. Sluiten zonder opslaan?");

    /// <summary>
    /// The rows chosen before keep their selection if the controller's SelectedId is among them;
    /// otherwise only the SelectedId row is selected.
    /// </summary>
    private void Rebuild()
    {
        quiet = true;
        HashSet<Guid> kept = [.. SelectedIds()];
        if (playlist.SelectedId is not { } selected || !kept.Contains(selected)) { kept.Clear(); if (playlist.SelectedId is { } id) kept.Add(id); }
        list.BeginUpdate();
        list.Items.Clear();
        list.Items.AddRange([.. playlist.Items.Select(entry => new ListViewItem([entry.Title, Format(entry.DurationSeconds), playlist.Status(entry)]) { Tag = entry, Selected = kept.Contains(entry.Id) })]);
        list.EndUpdate();
        if (list.Items.Cast<ListViewItem>().FirstOrDefault(row => Id(row) == playlist.SelectedId) is { } current) { current.Focused = true; current.EnsureVisible(); }
        autoPlay.Checked = playlist.AutoPlay;
        quiet = false;
    }

    /// <summary>
    /// Select raises no Changed, yet READY follows the selection, so the status texts are redone here.
    /// </summary>
    private void UpdateStatus()
    {
        foreach (ListViewItem row in list.Items)
        {
            var status = playlist.Status((PlaylistEntry)row.Tag);
            if (row.SubItems[2].Text != status) row.SubItems[2].Text = status;
        }
    }

    /// <summary>
    /// Moves the chosen rows as one block, one place up or down; nothing happens at either end.
    /// </summary>
    private void Shift(int direction)
    {
        var rows = list.SelectedIndices.Cast<int>().ToList();
        if (rows.Count == 0) return;
        var before = direction < 0 ? rows.Min() - 1 : rows.Max() + 2;
        if (before >= 0 && before <= list.Items.Count) Do(() => playlist.Reorder(SelectedIds(), before));
    }

    /// <summary>
    /// Runs a file dialog inside runDialog, so hotkeys stay off while it is open.
    /// </summary>
    private string[]? Ask(FileDialog dialog)
    {
        string[]? chosen = null;
        runDialog(() => { using (dialog) if (dialog.ShowDialog(this) == DialogResult.OK) chosen = dialog.FileNames; });
        return chosen;
    }

    private void Do(Action action)
    {
        try { action(); }
        catch (Exception ex) { report(ex.Message); }
    }

    private async void Do(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { report(ex.Message); }
    }

    private List<Guid> SelectedIds() => [.. list.SelectedItems.Cast<ListViewItem>().Select(Id)];
    private static Guid Id(ListViewItem row) => ((PlaylistEntry)row.Tag).Id;
    private static string Format(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";
}
