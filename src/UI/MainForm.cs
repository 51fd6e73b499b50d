/*
 * Runs the main window of a jingle cart player. It builds one tab of cart buttons per bank, sends
 * clicks, keys, MIDI messages and remote commands to audio playback, and saves the edited profile.
 * Every cart start, from any input, goes through Trigger: an unloaded cart gets a load started,
 * and a loaded one plays and arms a follow-up action. The shared `loading` set, the one-slot
 * `loadQueue` and the `failures` map keep file loads in sequence and record each cart's error
 * text. Three UI timers drive the window: 15 ms for MIDI and integration ticks, 33 ms for the
 * display and remote snapshot, and 600 ms for debounced auto-save.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.UI;

/// <summary>
/// Implements IMessageFilter so PreFilterMessage sees keyboard messages for the whole application
/// before any control does. The filter is added at the end of the constructor and removed while the
/// form closes.
/// </summary>
internal sealed class MainForm : Form, IMessageFilter
{
    private readonly Profile profile;
    private readonly IntegrationLog integrationLog;
    private readonly MidiService midi;
    /// <summary>
    /// Holds MIDI learn state and the partial state of incoming mappings. It is reset whenever the
    /// MIDI connection epoch changes, and after the settings dialog closes.
    /// </summary>
    private readonly MidiMappingManager midiMappings = new();
    private readonly ExternalActionService external;
    private readonly CartFollowUp followUp;
    private readonly PlayerActionDispatcher actions;
    /// <summary>
    /// Fires about every 15 ms on the UI thread. Each tick drains queued MIDI input and ticks the
    /// external-action and follow-up services.
    /// </summary>
    private readonly System.Windows.Forms.Timer integrationTimer = new() { Interval = 15 };
    private readonly ProfileStore store;
    private readonly AudioEngine audio;
    private readonly PlaylistController playlist;
    private readonly PlaylistView playlistView;
    private readonly SplitContainer workspace = new() { Dock = DockStyle.Fill };
    private readonly Button playlistToggle;
    private readonly FeatureConfiguration features = new(null, false, false, false, false);
    private readonly TabControl tabs = new DarkTabControl { Dock = DockStyle.Fill, ItemSize = new Size(145, 32), SizeMode = TabSizeMode.Fixed, DrawMode = TabDrawMode.OwnerDrawFixed };
    /// <summary>
    /// One view per cart id, across all banks. RebuildBanks fills it, and RefreshCarts and the
    /// hotkey, remote and playlist paths read it.
    /// </summary>
    private readonly Dictionary<Guid, CartControl> views = [];
    /// <summary>
    /// Playback snapshot per cart, taken once per RefreshCarts so the tab captions and the views
    /// read the same state.
    /// </summary>
    private readonly Dictionary<Guid, CartPlayback> playbackStates = [];
    /// <summary>
    /// Ids of carts whose file is being loaded. While an id is here, triggers, drops, clearing and
    /// deleting that cart's bank are refused.
    /// </summary>
    private readonly HashSet<Guid> loading = [];
    /// <summary>
    /// Error text shown on a cart after a failed startup load. A successful assign, a new load
    /// attempt or clearing the cart removes it.
    /// </summary>
    private readonly Dictionary<Guid, string> failures = [];
    /// <summary>
    /// One slot, so Assign and LoadCart load only one audio file at a time; further loads wait in
    /// turn.
    /// </summary>
    private readonly SemaphoreSlim loadQueue = new(1, 1);
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 33 };
    private readonly System.Windows.Forms.Timer saveTimer = new() { Interval = 600 };
    private readonly Label status = new() { AutoSize = false, AutoEllipsis = true, Width = 260, Height = 32, ForeColor = Theme.Muted, Margin = new Padding(12, 12, 0, 0) };
    private readonly Label masterLabel = new() { AutoSize = true, Margin = new Padding(12, 12, 0, 0) };
    private readonly TrackBar master = new() { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Width = 150, Height = 36 };
    private readonly Button mute;
    /// <summary>
    /// Set by Changed and cleared by a successful Save. FormClosing and the status text read it.
    /// </summary>
    private bool dirty;
    private bool closing;
    /// <summary>
    /// A counter, not a flag, so nested dialogs keep hotkeys, MIDI actions and remote cart triggers
    /// blocked until the outermost one returns.
    /// </summary>
    private int modalDepth;
    /// <summary>
    /// Last key seen going down without its key-up. PreFilterMessage compares against it to spot
    /// auto-repeat.
    /// </summary>
    private Keys heldKey;
    /// <summary>
    /// Last MIDI connection epoch seen. A different value means the device reconnected, so mapping
    /// state must be reset.
    /// </summary>
    private int midiEpoch;
    /// <summary>
    /// Kept so the output problem can be shown again after the startup loads, whose messages would
    /// otherwise replace it in the status label.
    /// </summary>
    private string? outputStartupWarning;
    private AndroidRemoteServer? androidRemote;
    private readonly System.Windows.Forms.Timer licenseTimer = new() { Interval = 1000 };
    /// <summary>
    /// TickCount64 of the last remote snapshot. Setting it to zero forces the next
    /// PublishRemoteState to send at once.
    /// </summary>
    private long remoteSnapshotAt;
    private Button? updateButton;
    private UpdateRelease? availableUpdate;
    private Form? updateWindow;
    /// <summary>
    /// When both installStage and installPlan are non-null, FormClosed launches the installer with
    /// them after the window is gone.
    /// </summary>
    private string? installStage;
    private string? installPlan;

    /// <summary>
    /// Creates and wires the services in dependency order, builds the whole layout, and hooks the
    /// timers and the form events. When a license is given, audio playback and external actions
    /// both ask license.CanPlay before playing. When it is null, no permission check is installed.
    /// </summary>
    public MainForm(Profile profile, ProfileStore store, string? warning, AudioEngine? engine = null, DemoLicense? license = null)
    {
        this.profile = profile;
        this.store = store;
        this.audio = engine ?? new AudioEngine();
        // The resource icon is cloned, so the form keeps its own copy after the stream and the
        // temporary icon are disposed.
        using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("Zallalia.AppIcon"))
            if (iconStream is not null) using (var icon = new Icon(iconStream)) Icon = (Icon)icon.Clone();
        audio.PlaybackPermission = license is null ? null : () => license.CanPlay;
        playlist = new PlaylistController(audio);
        integrationLog = new IntegrationLog(store.DirectoryPath);
        midi = new MidiService(integrationLog);
        external = new ExternalActionService(integrationLog);
        external.PlaybackPermission = license is null ? null : () => license.CanPlay;
        // The follow-up runs a cart's external action through external.Execute once that cart's
        // tracked voice is done.
        followUp = new CartFollowUp(audio, external.Execute);
        // The dispatcher callbacks are, in order: trigger cart, stop cart, stop all, step bank
        // tab, playlist next, play and stop. Stopping a cart cancels its pending follow-up and
        // only re-triggers a playing cart. The tab step is clamped; with three tabs at index 2, +1
        // stays at 2.
        actions = new PlayerActionDispatcher(id => { var cart = FindCart(id); if (cart != null) Trigger(cart); }, id => { followUp.Cancel(id); var cart = FindCart(id); if (cart != null && audio.IsPlaying(id)) audio.Trigger(cart, false); }, StopAll, direction => { if (tabs.TabCount > 0) tabs.SelectedIndex = Math.Clamp(tabs.SelectedIndex + direction, 0, tabs.TabCount - 1); },
            () => _ = playlist.MoveAsync(1), () => _ = playlist.PlayAsync(), playlist.Stop);
        midi.Configure(profile.Midi.Enabled, profile.Midi.DeviceKey);
        external.Configure(profile.ProppFrexx);
        integrationTimer.Tick += (_, _) =>
        {
            // Checked before reading, so messages from a new connection never meet mapping state
            // left over from the old one.
            if (midiEpoch != midi.ConnectionEpoch) { midiMappings.Reset(); midiEpoch = midi.ConnectionEpoch; }
            // Reads at most 64 MIDI messages per tick, which bounds the UI-thread work of one
            // tick.
            for (var i = 0; i < 64 && midi.TryRead(out int raw); i++)
            {
                // Checked again per message because the connection can change between two reads of
                // the same tick.
                if (midiEpoch != midi.ConnectionEpoch) { midiMappings.Reset(); midiEpoch = midi.ConnectionEpoch; }
                HandleMidi(raw);
            }
            external.Tick(); followUp.Tick();
        };
        integrationTimer.Start();
        playlistView = new PlaylistView(playlist, RunDialog, Confirm, Report);
        // ToString(3) gives major.minor.build, for example "2.1.0". With a license present, the
        // license timer replaces this title every second.
        Text = "Zallalia Jingle Player " + typeof(MainForm).Assembly.GetName().Version!.ToString(3);
        Size = new Size(1440, 900);
        MinimumSize = new Size(1100, 740);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10f);
        // Four rows: banner 62 px, toolbar 44 px, the workspace taking all remaining height, and
        // the master row 48 px.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(12, 6, 12, 6) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var banner = new Panel { Dock = DockStyle.Fill };
        var logo = new Label { Text = "ZALLALIA.NL", Location = new Point(8, 18), AutoSize = true, Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = Theme.Accent };
        banner.Controls.Add(logo);
        banner.Controls.Add(new Label { Text = "JINGLE PLAYER", Location = new Point(274, 3), AutoSize = true, Font = new Font("Segoe UI Semibold", 18f) });
        banner.Controls.Add(new Label { Text = "Jouw station. Jouw sound.", Location = new Point(276, 34), AutoSize = true, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f) });
        var brand = new PictureBox { Location = new Point(4, 4), Size = new Size(248, 48), SizeMode = PictureBoxSizeMode.Zoom };
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        if (File.Exists(logoPath))
        {
            // The picture is copied into a new Bitmap and the loaded image is disposed at once, so
            // the image file is not held open. On success the text logo is hidden; on failure the
            // status label says so.
            try { using var img = Image.FromFile(logoPath); brand.Image = new Bitmap(img); logo.Visible = false; }
            catch { status.Text = "Logo kon niet worden geladen."; }
        }
        brand.Visible = brand.Image != null;
        banner.Controls.Add(brand);
        brand.Cursor = Cursors.Hand;
        brand.TabStop = true;
        brand.AccessibleRole = AccessibleRole.Link;
        brand.AccessibleName = "Zallalia.nl openen";
        brand.Click += (_, _) => OpenWebsite();
        brand.KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) { OpenWebsite(); e.SuppressKeyPress = true; } };
        logo.Cursor = Cursors.Hand;
        logo.Click += (_, _) => OpenWebsite();
        var stopButton = Theme.Button("STOP ALL  ·  ESC", StopAll, true);
        stopButton.AutoSize = false;
        stopButton.Width = 166;
        stopButton.Height = 42;
        stopButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        banner.Controls.Add(stopButton);
        // Keeps the stop button pinned 3 px from the banner's right edge at every resize.
        banner.Resize += (_, _) => stopButton.Location = new Point(banner.ClientSize.Width - stopButton.Width - 3, 6);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // The captions of rename, ←, → and delete are matched by text in the tab
        // SelectedIndexChanged handler. Renaming them here stops those buttons from being enabled
        // and disabled.
        toolbar.Controls.AddRange([Theme.Button("+ Bank", AddBank), Theme.Button("Hernoemen", RenameBank), Theme.Button("←", () => MoveBank(-1)), Theme.Button("→", () => MoveBank(1)), Theme.Button("Bank verwijderen", DeleteBank), Theme.Button("Opslaan", () => Save()), Theme.Button("Instellingen", () => RunDialog(Settings))]);
        playlistToggle = Theme.Button("Playlist", TogglePlaylist, true);
        toolbar.Controls.Add(playlistToggle);
        toolbar.Controls.Add(Theme.Button("Android", () => RunDialog(ShowAndroidRemote)));
        var licenseButton = Theme.Button("Demo / Activeren", () => RunDialog(() => { if (license != null) { using var dialog = new DemoLicenseDialog(license); dialog.ShowDialog(this); } }), true);
        toolbar.Controls.Add(licenseButton);
        // Captured by the license timer handler. wasAllowed starts true when there is no license,
        // so the first tick cannot count as losing permission.
        var checkpointTicks = 0; var wasAllowed = license?.CanPlay ?? true;
        licenseTimer.Tick += (_, _) => {
            if (license == null) return;
            var allowed = license.CanPlay;
            // Stops everything only on the change from allowed to not allowed, so it happens once
            // when permission is lost, not every second.
            if (!allowed && wasAllowed) StopAll();
            wasAllowed = allowed;
            Text = "Zallalia Jingle Player · " + license.Status;
            licenseButton.Text = license.Full ? "Licentie" : "Demo / Activeren";
            // Checkpoints every 30 ticks of 1000 ms, so about every 30 seconds. A failed
            // checkpoint is reported and the timer keeps running.
            if (++checkpointTicks >= 30) { checkpointTicks = 0; try { license.Checkpoint(); } catch { Report("Activatietijd kon niet worden opgeslagen. Controleer opslagruimte."); } }
        };
        licenseTimer.Start();
        updateButton = Theme.Button("Updates", () => RunDialog(ShowUpdates));
        updateButton.AutoSize = false;
        updateButton.Width = 170;
        updateButton.Height = 38;
        updateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        banner.Controls.Add(updateButton);
        // Places the update button left of the stop button. With banner width 1400: 1400 − 166 −
        // 170 − 14 = 1050.
        banner.Resize += (_, _) => updateButton.Location = new Point(banner.ClientSize.Width - stopButton.Width - updateButton.Width - 14, 8);

        // Sized first so the minimum sizes 620 and 360 and the splitter distance 990 all fit
        // inside 1380. FixedPanel.Panel2 keeps the playlist side at its width when the window
        // resizes.
        workspace.Size = new Size(1380, 650);
        workspace.SplitterWidth = 6;
        workspace.Panel1MinSize = 620;
        workspace.Panel2MinSize = 360;
        workspace.SplitterDistance = 990;
        workspace.FixedPanel = FixedPanel.Panel2;
        workspace.Panel1.Controls.Add(tabs);
        var sidePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        sidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        sidePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var sideHeader = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
        var sideTitle = new Label { Text = "Playlist", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
        var sideClose = Theme.Button("×", TogglePlaylist);
        sideClose.Dock = DockStyle.Right; sideClose.AutoSize = false; sideClose.MinimumSize = Size.Empty; sideClose.Width = 38; sideClose.Padding = Padding.Empty; sideClose.AccessibleName = "Playlist verbergen";
        sideHeader.Controls.Add(sideTitle); sideHeader.Controls.Add(sideClose);
        // Keeps the side title in step with the playlist, for example "Playlist (7)".
        playlist.Changed += () => sideTitle.Text = "Playlist (" + playlist.Items.Count + ")";
        sidePanel.Controls.Add(sideHeader, 0, 0);
        sidePanel.Controls.Add(playlistView, 0, 1);
        workspace.Panel2.Controls.Add(sidePanel);
        // Tab width is (client width − 12) / tab count, clamped to 75–145. At 1000 px with 8 tabs:
        // 988/8 = 123. With 20 tabs: 49 is raised to 75.
        tabs.Resize += (_, _) => { var width = Math.Clamp((tabs.ClientSize.Width - 12) / Math.Max(1, tabs.TabPages.Count), 75, 145); var size = new Size(width, 32); if (tabs.ItemSize != size) tabs.ItemSize = size; };
        // The bank-only buttons are enabled only when the selected tab carries a Bank. They are
        // found by caption.
        tabs.SelectedIndexChanged += (_, _) => { foreach (var button in toolbar.Controls.OfType<Button>().Where(d => d.Text is "Hernoemen" or "←" or "→" or "Bank verwijderen")) button.Enabled = tabs.SelectedTab?.Tag is Bank; };

        var masterRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 2, 0, 0) };
        masterRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        masterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        masterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 440));
        var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Volume 0–1 maps to trackbar 0–100, so 0.75 becomes 75. Value is set before the
        // ValueChanged handler is attached, so this does not mark the profile dirty.
        master.Value = (int)(profile.MasterVolume * 100);
        // Mute only flips the flag and keeps the stored volume. ApplyMaster then sends 0 to the
        // engine while muted.
        mute = Theme.Button("Mute", () => { profile.Muted = !profile.Muted; ApplyMaster(); Changed(); });
        master.ValueChanged += (_, _) => { profile.MasterVolume = master.Value / 100f; ApplyMaster(); Changed(); };
        controls.Controls.AddRange([masterLabel, master, mute]);
        var brandPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var brandLink = new LinkLabel { Text = "Nieuwe jingles nodig? Bestel ze snel op Zallalia.nl", AutoSize = true, Location = new Point(8, 3), Font = new Font("Segoe UI", 9f), ForeColor = Theme.Muted, LinkColor = Theme.Text, ActiveLinkColor = Theme.Accent, VisitedLinkColor = Theme.Text, LinkBehavior = LinkBehavior.HoverUnderline, AccessibleName = "Nieuwe jingles nodig? Bestel ze snel op Zallalia.nl" };
        // Only the site name at the end of the sentence is clickable. The link starts at that
        // substring's index and spans its length.
        brandLink.Links.Clear(); brandLink.Links.Add("Nieuwe jingles nodig? Bestel ze snel op Zallalia.nl".IndexOf("Zallalia.nl", StringComparison.Ordinal), "Zallalia.nl".Length);
        brandLink.LinkClicked += (_, _) => OpenWebsite();
        brandPanel.Controls.Add(brandLink);
        brandPanel.Controls.Add(new Label { Text = "Powered by Zallalia.nl", AutoSize = true, Location = new Point(8, 23), Font = new Font("Segoe UI", 8f), ForeColor = Theme.Muted });
        status.Dock = DockStyle.Fill;
        masterRow.Controls.Add(controls, 0, 0); masterRow.Controls.Add(status, 1, 0); masterRow.Controls.Add(brandPanel, 2, 0);
        layout.Controls.Add(banner, 0, 0); layout.Controls.Add(toolbar, 0, 1); layout.Controls.Add(workspace, 0, 2); layout.Controls.Add(masterRow, 0, 3);
        Controls.Add(layout);

        // Owner-drawn tabs: the selected tab gets the accent background, and long bank names are
        // cut with an ellipsis.
        tabs.DrawItem += (_, e) => { using var background = new SolidBrush(e.Index == tabs.SelectedIndex ? Theme.Accent : Theme.Panel); e.Graphics.FillRectangle(background, e.Bounds); TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis); };
        // Selects the configured start bank. If no bank has that id, the tab control keeps its
        // default selection.
        RebuildBanks(profile.StartBankId);
        ApplyMaster();
        // Engine errors go to the UI thread through BeginInvoke. They are dropped while closing or
        // before the handle exists, because BeginInvoke needs a window handle.
        audio.Error += message => { if (!closing && IsHandleCreated) BeginInvoke(() => Report(message)); };
        // About 30 refreshes per second. PublishRemoteState throttles itself, so the remote gets
        // far fewer snapshots.
        clock.Tick += (_, _) => { RefreshCarts(); playlistView.RefreshPlayback(true); PublishRemoteState(); }; clock.Start();
        // One-shot debounce: the tick stops the timer before saving. Changed restarts it, so the
        // save happens 600 ms after the last edit.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); Save(); };
        Application.AddMessageFilter(this);
        Shown += async (_, _) =>
        {
            // Startup order: the license dialog if playback is not allowed, then the stored
            // warning, then opening the output, then loading carts.
            if (license is not null && !license.CanPlay) RunDialog(() => { using var dialog = new DemoLicenseDialog(license); dialog.ShowDialog(this); });
            if (warning is not null) Report(warning);
            if (!audio.OutputReady) OpenOutput();
            // ToArray takes a snapshot of the carts first, so bank edits made during the awaits
            // below do not break the enumeration.
            foreach (var cart in profile.Banks.SelectMany(i => i.Carts).Where(c => c.FilePath.Length > 0).ToArray())
            {
                if (closing) break;
                // Loads one cart at a time and stops early once closing begins. Carts a click
                // already loaded are skipped.
                if (!audio.IsLoaded(cart.Id)) await LoadCart(cart);
            }
            // The output warning is repeated last, because load errors reported meanwhile replace
            // the status text.
            if (!closing && outputStartupWarning is not null) Report(outputStartupWarning);
        };
        // The closing handler checks its vetoes first and only then tears things down. The
        // playlist view can refuse to close, and a failed save of unsaved edits asks for
        // confirmation.
        FormClosing += (_, e) => {
            if (!playlistView.CanClose()) { e.Cancel = true; return; }
            // With nothing unsaved, or a successful save, the window closes without asking. Only a
            // failed save of pending edits prompts.
            if (dirty && !Save() && MessageBox.Show(this, "Opslaan is mislukt. Toch afsluiten en wijzigingen verliezen?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { e.Cancel = true; return; }
            try { license?.Checkpoint(); } catch { }
            licenseTimer.Stop();
            // Set only after both vetoes have passed, so a cancelled close does not leave pending
            // loads and callbacks believing the form is gone.
            closing = true;
            androidRemote?.Dispose(); androidRemote = null;
            integrationTimer.Stop(); midi.Dispose(); external.Dispose(); integrationLog.Dispose();
            Application.RemoveMessageFilter(this);
            clock.Stop();
            saveTimer.Stop();
            playlist.Dispose();
            audio.Dispose();
            brand.Image?.Dispose();
        };
        FormClosed += (_, _) => {
            licenseTimer.Dispose(); integrationTimer.Dispose(); clock.Dispose(); saveTimer.Dispose();
            // Launches the installer only after all timers are disposed and the window is closed.
            // A failure is shown in a plain message box because the form is gone.
            if (installStage != null && installPlan != null)
                try { AppUpdates.LaunchInstaller(installStage, installPlan); }
                catch (Exception exception) { MessageBox.Show("Update kon niet starten. Open Jingle Player opnieuw en probeer het nogmaals.\n\n" + exception.Message); }
        };
    }

    private Bank CurrentBank => (Bank)tabs.SelectedTab!.Tag!;
    private void TogglePlaylist()
    {
        // Hides or shows the playlist side. The toggle button uses the accent colour while the
        // playlist is visible.
        workspace.Panel2Collapsed = !workspace.Panel2Collapsed;
        playlistToggle.BackColor = workspace.Panel2Collapsed ? Theme.Panel : Theme.Accent;
    }
    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute opens the address with the system's default handler instead of
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://zallalia.nl") { UseShellExecute = true });
        }
        catch (Exception exception) { Report("Website kon niet worden geopend: " + exception.Message); }
    }
    private void OpenOutput()
    {
        // Tries the saved output device first.
        try { audio.SetOutput(profile.OutputDeviceId); }
        catch (Exception exception)
        {
            outputStartupWarning = "Audio-uitgang niet beschikbaar: " + exception.Message;
            Report(outputStartupWarning);
            // Falls back to the default device ("") only when a specific device was saved.
            // profile.OutputDeviceId is left as it is, so the choice is tried again at the next
            // start.
            if (profile.OutputDeviceId.Length > 0)
            {
                // If the fallback fails as well, the first warning stays as the startup warning.
                try { audio.SetOutput(""); outputStartupWarning = "Opgeslagen uitgang niet beschikbaar. Tijdelijk Windows standaard audio; je keuze blijft bewaard."; Report(outputStartupWarning); }
                catch { }
            }
        }
    }
    /// <summary>
    /// Throws away every tab page and cart view and rebuilds them from profile.Banks, then selects
    /// the tab of `selected`. Audio playback is keyed by cart id in the engine, so it continues
    /// across a rebuild.
    /// </summary>
    private void RebuildBanks(Guid selected)
    {
        tabs.SuspendLayout();
        // The pages are copied with ToArray before removal. Disposing each page also disposes its
        // views, whose Disposed handler frees their context menus.
        foreach (TabPage page in tabs.TabPages.Cast<TabPage>().ToArray()) { tabs.TabPages.Remove(page); page.Dispose(); }
        views.Clear(); playbackStates.Clear();
        foreach (var bank in profile.Banks)
        {
            var page = new TabPage(bank.Name) { Tag = bank, BackColor = Theme.Background };
            page.AutoScroll = true;
            // Starts as 6 columns × 4 rows, 24 cells. The Resize handler below can switch the grid
            // to 4 columns.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 6, RowCount = 4, Padding = new Padding(3) };
            for (var c = 0; c < 6; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666f));
            for (var r = 0; r < 4; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            for (var i = 0; i < bank.Carts.Count; i++)
            {
                var cart = bank.Carts[i];
                // The second argument is the 1-based position. The grid uses it to re-place views
                // when the column count changes.
                var view = new CartControl(cart, i + 1);
                views.Add(cart.Id, view);
                view.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Trigger(cart); };
                view.AddToPlaylist += () => AddCartToPlaylist(cart);
                // Per-cart flag that ignores keyboard auto-repeat, so holding Space on a focused
                // cart triggers it only once until the key is released.
                bool spaceHeld = false;
                view.KeyDown += (_, e) => { if (e.KeyCode == Keys.Space) { if (!spaceHeld) Trigger(cart); spaceHeld = true; e.Handled = e.SuppressKeyPress = true; } };
                view.KeyUp += (_, e) => { if (e.KeyCode == Keys.Space) spaceHeld = false; };
                view.LostFocus += (_, _) => spaceHeld = false;
                // Shows the copy cursor only for a single existing .wav or .mp3 file while the
                // cart is not loading.
                view.DragEnter += (_, e) => e.Effect = !loading.Contains(cart.Id) && e.Data?.GetData(DataFormats.FileDrop) is string[] p && p.Length == 1 && IsAudio(p[0]) && File.Exists(p[0]) ? DragDropEffects.Copy : DragDropEffects.None;
                view.DragDrop += async (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] p && p.Length == 1) await Assign(cart, p[0]); };
                view.ContextMenuStrip = CartMenu(cart); view.Disposed += (_, _) => view.ContextMenuStrip?.Dispose();
                // Row-major placement: the eighth cart (i = 7) goes to column 1, row 1.
                grid.Controls.Add(view, i % 6, i / 6);
            }
            grid.Resize += (_, _) =>
            {
                // Uses 4 columns when the grid is narrower than 900 logical pixels at the current
                // DPI. At 144 DPI the limit is 1350 physical pixels.
                var columns = grid.ClientSize.Width < 900 * Compat.Dpi(this) / 96 ? 4 : 6;
                if (grid.ColumnCount == columns) return;
                // Keeps 24 cells: 4 columns give 6 rows, 6 columns give 4 rows.
                grid.SuspendLayout(); grid.ColumnCount = columns; grid.RowCount = 24 / columns;
                grid.ColumnStyles.Clear(); grid.RowStyles.Clear();
                for (var c = 0; c < columns; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
                for (var r = 0; r < grid.RowCount; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / grid.RowCount));
                // Re-places the views by Number. Cart 7 with 4 columns goes to column (6 % 4) = 2,
                // row (6 / 4) = 1.
                foreach (CartControl view in grid.Controls.Cast<CartControl>().OrderBy(c => c.Number).ToArray()) grid.SetCellPosition(view, new TableLayoutPanelCellPosition((view.Number - 1) % columns, (view.Number - 1) / columns));
                // Height is the larger of the page height and 124 logical px per row. Six rows at
                // 96 DPI need 744 px, and the AutoScroll page scrolls when they do not fit.
                grid.Height = Math.Max(page.ClientSize.Height, grid.RowCount * 124 * Compat.Dpi(this) / 96); grid.ResumeLayout();
            };
            page.Resize += (_, _) => grid.Height = Math.Max(page.ClientSize.Height, grid.RowCount * 124 * Compat.Dpi(this) / 96);
            page.Controls.Add(grid); tabs.TabPages.Add(page);
            if (bank.Id == selected) tabs.SelectedTab = page;
        }
        // Fills playbackStates for the new views before anything reads them.
        tabs.ResumeLayout(); RefreshCarts();
    }
    /// <summary>
    /// Builds the cart's context menu. The dialog items run through RunDialog, so hotkeys and MIDI
    /// actions are held off while they are open.
    /// </summary>
    private ContextMenuStrip CartMenu(Cart c)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("MIDI Learn", null, (_, _) => RunDialog(() => SettingsFor(c.Id)));
        menu.Items.Add("ProppFrexx-actie", null, (_, _) => RunDialog(() => SetExternalAction(c)));
        var addToPlaylist = menu.Items.Add("Toevoegen aan playlist", null, (_, _) => AddCartToPlaylist(c));
        // "Add to playlist" is enabled only when the cart's audio is loaded, checked again each
        // time the menu opens.
        menu.Opening += (_, _) => addToPlaylist.Enabled = audio.GetPlayback(c.Id).Loaded;
        menu.Items.Add("Audiobestand kiezen", null, (_, _) => RunDialog(() => {
            // Assign is not awaited; it reports its own errors and runs the load in the
            // background.
            using var dialog = new OpenFileDialog { Filter = "Audio (WAV, MP3)|*.wav;*.mp3", CheckFileExists = true }; if (dialog.ShowDialog(this) == DialogResult.OK) _ = Assign(c, dialog.FileName);
        }));
        menu.Items.Add("Naam wijzigen", null, (_, _) => RunDialog(() => { var n = EditorDialog.Ask(this, "Cartnaam", c.Name); if (n != null) { c.Name = n; Changed(); } }));
        menu.Items.Add("Kleur wijzigen", null, (_, _) => RunDialog(() => { using var d = new ColorDialog { FullOpen = true }; if (d.ShowDialog(this) == DialogResult.OK) { c.Color = System.Drawing.ColorTranslator.ToHtml(d.Color); Changed(); } }));
        menu.Items.Add("Hotkey instellen", null, (_, _) => RunDialog(() => SetHotkey(c)));
        // The stored volume is 0–1 and the editor shows 0–100, so 80 becomes 0.8. The engine gets
        // the new volume right away.
        menu.Items.Add("Volume van cart instellen", null, (_, _) => RunDialog(() => { using var d = new EditorDialog("Cartvolume"); var v = d.Add("Volume (%)", new NumericUpDown { Minimum = 0, Maximum = 100, Value = (decimal)(c.Volume * 100) }); if (d.ShowDialog(this) == DialogResult.OK) { c.Volume = (float)v.Value / 100; audio.UpdateVolume(c); Changed(); } }));
        // The fade-out is stored in milliseconds, from 0 (stop at once) to 10000.
        menu.Items.Add("Fade-out instellen", null, (_, _) => RunDialog(() => { using var d = new EditorDialog("Fade-out bij tweede klik (stopmodus)"); var f = d.Add("Fade-out (ms, 0 = direct)", new NumericUpDown { Minimum = 0, Maximum = 10000, Increment = 100, Value = c.FadeOutMs }); if (d.ShowDialog(this) == DialogResult.OK) { c.FadeOutMs = (int)f.Value; Changed(); } }));
        menu.Items.Add(new ToolStripSeparator());
        // Refused while the cart loads. Otherwise it unloads the audio and resets every field
        // except Id to its empty default, including the default colour.
        menu.Items.Add("Cart leegmaken", null, (_, _) => { if (loading.Contains(c.Id)) { Report("Wacht tot laden klaar is."); return; } if (!Confirm("Deze cart leegmaken?")) return; audio.Unload(c.Id); failures.Remove(c.Id); c.Name = ""; c.FilePath = ""; c.ExternalActionId = ""; c.Hotkey = 0; c.Volume = 1; c.FadeOutMs = 0; c.Color = "#b21f57"; Changed(); });
        return menu;
    }
    private void AddCartToPlaylist(Cart cart)
    {
        var playback = audio.GetPlayback(cart.Id);
        // The view confirms only when the cart is loaded and the playlist accepted it. A rejected
        // add shows no confirmation.
        if (playback.Loaded && playlist.AddCart(cart, playback.DurationSeconds) && views.TryGetValue(cart.Id, out var view)) view.ConfirmPlaylistAdded();
    }
    private static readonly string[] audioExtensions = [".wav", ".mp3"];
    /// <summary>
    /// Compares extensions without regard to case, so "INTRO.MP3" counts as audio.
    /// </summary>
    private static bool IsAudio(string path) => audioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loads the new file into the engine through a candidate cart with the same Id. The real
    /// cart's fields change only after the load succeeds, so a failed load leaves the old
    /// assignment in place.
    /// </summary>
    private async Task Assign(Cart cart, string path)
    {
        if (loading.Contains(cart.Id)) return;
        if (!IsAudio(path)) { Report("Kies een WAV- of MP3-bestand."); return; }
        // Marked as loading before waiting for the queue, so the view shows "Laden…" and further
        // drops on this cart are refused while it waits.
        loading.Add(cart.Id); RefreshCarts();
        await loadQueue.WaitAsync();
        try
        {
            // After the wait the cart may have gone, for example with its bank deleted, or the
            // form may be closing. Then nothing is loaded.
            if (closing || !profile.Banks.Any(b => b.Carts.Contains(cart))) return;
            var candidate = new Cart { Id = cart.Id, FilePath = Path.GetFullPath(path) };
            await audio.LoadAsync(candidate);
            if (closing) return;
            cart.FilePath = candidate.FilePath; cart.Name = Path.GetFileNameWithoutExtension(path); failures.Remove(cart.Id); Changed();
        }
        catch (Exception exception) { if (!closing) Report("Bestand niet gekoppeld; bestaande cart behouden. " + exception.Message); }
        finally { loadQueue.Release(); loading.Remove(cart.Id); if (!closing) RefreshCarts(); }
    }
    private async Task LoadCart(Cart cart)
    {
        // HashSet.Add returns false for an id already loading, so a second call for the same cart
        // does nothing.
        if (!loading.Add(cart.Id)) return;
        failures.Remove(cart.Id);
        RefreshCarts();
        await loadQueue.WaitAsync();
        // The same check as in Assign: a cart removed while waiting in the queue is not loaded.
        try { if (!closing && profile.Banks.Any(b => b.Carts.Contains(cart))) await audio.LoadAsync(cart); }
        catch (Exception exception) { failures[cart.Id] = File.Exists(cart.FilePath) ? "Audio niet leesbaar" : "Bestand niet gevonden"; if (!closing) Report(cart.Name + ": " + exception.Message); }
        finally { loadQueue.Release(); loading.Remove(cart.Id); if (!closing) RefreshCarts(); }
    }
    private void Trigger(Cart c)
    {
        // Empty carts and carts still loading ignore triggers.
        if (c.FilePath.Length == 0 || loading.Contains(c.Id)) return;
        // An unloaded cart only starts its load; a later trigger plays it once it is ready.
        if (!audio.IsLoaded(c.Id)) { _ = LoadCart(c); return; }
        // Cancels the pending follow-up of the previous play before the new trigger, so a restart
        // does not fire the old play's external action.
        followUp.Cancel(c.Id);
        try
        {
            // RestartOnClick picks what a click on a playing cart does. The returned voice lets
            // the follow-up wait for this specific play.
            var voice = audio.TriggerTracked(c, profile.RestartOnClick);
            followUp.Arm(c.Id, voice, c.ExternalActionId);
        }
        catch (Exception exception) { Report(exception.Message); }
        RefreshCarts();
    }
    private void RefreshCarts()
    {
        // Takes one playback snapshot per cart so the tab counts and the views agree within a
        // refresh.
        foreach (var id in views.Keys) playbackStates[id] = audio.GetPlayback(id);
        foreach (TabPage page in tabs.TabPages)
        {
            if (page.Tag is Bank bank)
            {
                var playing = bank.Carts.Count(c => playbackStates[c.Id].Playing);
                // A bank named "Intro" with two carts playing shows "Intro (2)". Without playing
                // carts it shows the bare name.
                var newText = bank.Name + (playing > 0 ? " (" + playing + ")" : "");
                // Sets the caption only when it changed, which avoids redrawing the tab strip 30
                // times a second.
                if (page.Text != newText) page.Text = newText;
            }
        }
        foreach (var view in views.Values)
        {
            var playback = playbackStates[view.Cart.Id];
            // Status text priority: loading, then the recorded failure, then READY when loaded,
            // EMPTY when no file is set, and otherwise "Laden…" for a file not yet loaded.
            view.SetPlayback(playback, loading.Contains(view.Cart.Id) ? "Laden…" : failures.GetValueOrDefault(view.Cart.Id) ?? (playback.Loaded ? "READY" : view.Cart.FilePath.Length == 0 ? "EMPTY" : "Laden…"));
        }
    }
    private void StopAll()
    {
        // Stops the playlist as well as all carts. The Esc key, the stop button, the dispatcher,
        // the remote and loss of license permission all use this.
        playlist.Stop();
        audio.StopAll(); RefreshCarts(); playlistView.RefreshPlayback(true);
    }
    /// <summary>
    /// While muted the engine gets 0, but the label still shows the stored volume.
    /// </summary>
    private void ApplyMaster() { audio.SetMaster(profile.Muted ? 0 : profile.MasterVolume); masterLabel.Text = "MASTER " + (int)(profile.MasterVolume * 100) + "%"; mute.Text = profile.Muted ? "UNMUTE" : "Mute"; mute.BackColor = profile.Muted ? Theme.Accent : Theme.Panel; }
    /// <summary>
    /// Marks the profile dirty and repaints the views. With AutoSave on, it restarts the 600 ms
    /// debounce.
    /// </summary>
    private void Changed() { dirty = true; RefreshCarts(); foreach (var view in views.Values) view.Invalidate(); if (profile.AutoSave) { saveTimer.Stop(); saveTimer.Start(); } }
    private bool Save()
    {
        // Writes "Opgeslagen" only when no reported message is waiting in status.Tag, so a save
        // does not hide an unread error.
        try { store.Save(profile); dirty = false; if (status.Tag == null) status.Text = "Opgeslagen"; return true; }
        catch (Exception exception) { Report("Opslaan mislukt: " + exception.Message); return false; }
    }
    /// <summary>
    /// status.Tag holds the message until the user clicks it. The handler is detached before it is
    /// attached, so repeated reports attach it only once.
    /// </summary>
    private void Report(string message) { status.Text = message; status.AccessibleDescription = message; status.Cursor = Cursors.Hand; status.Tag = message; status.Click -= ShowStatus; status.Click += ShowStatus; }
    /// <summary>
    /// Shows the full message, then clears Tag and sets the status text from the dirty flag. The
    /// handler detaches itself, so further clicks do nothing until the next report.
    /// </summary>
    private void ShowStatus(object? sender, EventArgs e) => RunDialog(() => { MessageBox.Show(this, status.Tag as string ?? status.Text, "Zallalia"); status.Tag = null; status.Text = dirty ? "Niet opgeslagen" : "Opgeslagen"; status.Cursor = Cursors.Default; status.Click -= ShowStatus; });
    private void RunDialog(Action action)
    {
        // The finally block lowers the counter even when the action throws.
        modalDepth++;
        try { action(); }
        finally { modalDepth--; }
    }
    private bool Confirm(string message)
    {
        // With ConfirmDelete off, every confirmation counts as yes without showing anything.
        if (!profile.ConfirmDelete) return true;
        var yes = false;
        RunDialog(() => yes = MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        return yes;
    }
    private void AddBank()
    {
        RunDialog(() => {
            // Enforces the bank limit only when the features configuration sets a maximum.
            if (features.MaximumBanks is { } maximum && profile.Banks.Count >= maximum) { Report("Maximumaantal banken bereikt."); return; }
            var name = EditorDialog.Ask(this, "Bank toevoegen", "Nieuwe bank");
            if (name == null) return;
            // After the rebuild the new bank's tab is selected.
            var bank = new Bank { Name = name }; profile.Banks.Add(bank); RebuildBanks(bank.Id); Changed();
        });
    }
    private void RenameBank()
    {
        RunDialog(() => { if (tabs.SelectedTab?.Tag is not Bank bank) return; var n = EditorDialog.Ask(this, "Bank hernoemen", bank.Name); if (n != null) { bank.Name = n; RebuildBanks(bank.Id); Changed(); } });
    }
    private void MoveBank(int direction)
    {
        if (tabs.SelectedTab?.Tag is not Bank bank) return;
        // Ignores a move past either end, such as moving the first bank left.
        var index = profile.Banks.IndexOf(bank); var target = index + direction; if (target < 0 || target >= profile.Banks.Count) return;
        profile.Banks.RemoveAt(index); profile.Banks.Insert(target, bank); RebuildBanks(bank.Id); Changed();
    }
    private void DeleteBank()
    {
        if (tabs.SelectedTab?.Tag is not Bank bank) return;
        // The last remaining bank cannot be deleted.
        if (profile.Banks.Count == 1) { Report("Er moet minimaal één bank blijven."); return; }
        // Refused while any cart of the bank is loading, so no load finishes into a deleted cart.
        if (bank.Carts.Any(c => loading.Contains(c.Id))) { Report("Wacht tot de bank geladen is."); return; }
        if (!Confirm("Bank ‘" + bank.Name + "’ met alle carts verwijderen?")) return;
        foreach (var cart in bank.Carts) { audio.Unload(cart.Id); failures.Remove(cart.Id); }
        profile.Banks.Remove(bank);
        // If the start bank was deleted, the start moves to the first remaining bank.
        if (profile.StartBankId == bank.Id) profile.StartBankId = profile.Banks[0].Id;
        RebuildBanks(profile.Banks[0].Id); Changed();
    }
    private void SetHotkey(Cart cart)
    {
        // Changes go to the local `selected` and reach the cart only after OK and a check that no
        // other cart uses the same combination.
        using var dialog = new EditorDialog("Hotkey instellen · uniek in alle banken"); var selected = cart.Hotkey;
        var box = dialog.Add("Druk de gewenste combinatie", new TextBox { ReadOnly = true, Text = Theme.KeyName(selected) });
        box.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        // Presses of only a modifier key or Escape are ignored. Delete and Backspace clear the
        // hotkey to 0. KeyData keeps the modifiers, so Ctrl+J is stored as Control|J.
        box.KeyDown += (_, e) => { e.SuppressKeyPress = true; var key = e.KeyCode; if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.Escape) return; if (e.KeyCode is Keys.Delete or Keys.Back) { selected = 0; box.Text = "—"; return; } if (!HotkeyRules.IsSupported((int)e.KeyData)) { box.Text = "Gebruik F1–F12, cijfers of Ctrl/Alt + letter"; return; } selected = (int)e.KeyData; box.Text = Theme.KeyName(selected); };
        dialog.Add("Wissen", new Label { Text = "Druk Delete of Backspace", AutoSize = true });
        dialog.Shown += (_, _) => box.Focus();
        // Reopens the dialog for as long as the chosen combination belongs to another cart. Cancel
        // leaves the cart's hotkey unchanged.
        while (dialog.ShowDialog(this) == DialogResult.OK) { var duplicate = HotkeyRules.FindDuplicate(profile, cart.Id, selected); if (duplicate == null) { cart.Hotkey = selected; Changed(); return; } MessageBox.Show(dialog, "Hotkey is al in gebruik bij: " + duplicate.Name); }
    }
    private Cart? FindCart(Guid id) => profile.Banks.SelectMany(b => b.Carts).FirstOrDefault(c => c.Id == id);
    internal void HandleMidi(int raw)
    {
        try
        {
            var learning = midiMappings.Learn is not null;
            // Receive runs even while learning, in a dialog or with MIDI disabled, so mapping
            // state follows every message. The resulting actions are dropped in those cases.
            IReadOnlyList<MidiMapping> activated = midiMappings.Receive(raw, profile.Midi.Mappings);
            if (learning || modalDepth > 0 || !profile.Midi.Enabled) return;
            // Each activated mapping runs its action against its cart id through the dispatcher.
            foreach (var mapping in activated) actions.Execute(mapping.Action, mapping.CartId);
        }
        catch (Exception exception) { integrationLog.Write("MIDI", exception.GetType().Name); Report("MIDI-actie kon niet worden uitgevoerd."); }
    }
    private void Settings() => SettingsFor(null);
    /// <summary>
    /// Passing a cart id opens the settings for MIDI learn on that cart. After OK the draft values
    /// are copied into the profile and saved at once. Whether or not OK was pressed, learn mode is
    /// cleared and MIDI and the external service are reconfigured from the profile.
    /// </summary>
    private void SettingsFor(Guid? cart)
    {
        try
        {
            using var dialog = new IntegrationSettingsDialog(profile, midi, midiMappings, external, cart);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The output is applied first. A failed switch still stores the chosen device id.
            var changeOutput = ApplyOutputSelection(dialog.Draft.OutputDeviceId);
            profile.MasterVolume = dialog.Draft.MasterVolume;
            profile.RestartOnClick = dialog.Draft.RestartOnClick;
            profile.ConfirmDelete = dialog.Draft.ConfirmDelete;
            profile.AutoSave = dialog.Draft.AutoSave;
            profile.StartBankId = dialog.Draft.StartBankId;
            profile.Midi = dialog.Draft.Midi;
            profile.ProppFrexx = dialog.Draft.ProppFrexx;
            // Stops the pending debounce because an immediate Save follows.
            saveTimer.Stop();
            // Moving the trackbar raises ValueChanged only if the value differs, and that handler
            // writes the same volume back.
            master.Value = (int)(dialog.Draft.MasterVolume * 100);
            ApplyMaster();
            Changed();
            var saved = Save();
            // This note replaces the failure already reported by ApplyOutputSelection once the
            // save has stored the new device for the next start.
            if (!changeOutput && saved) Report("Audio-uitgang opgeslagen voor de volgende start; tijdelijk blijft de vorige/standaard uitgang actief.");
        }
        finally { midiMappings.Learn = null; midiMappings.Reset(); midi.Configure(profile.Midi.Enabled, profile.Midi.DeviceKey); external.Configure(profile.ProppFrexx); }
    }
    private void SetExternalAction(Cart cart)
    {
        using var dialog = new EditorDialog("Optionele ProppFrexx-actie");
        // The first option has an empty id and stands for no external action. Choosing it clears
        // the cart's action.
        var options = new ExternalCommand[] { new("", "Geen externe actie", "", "", "") }.Concat(ProppFrexxCommandProvider.SelectableCommands).ToList();
        var pick = dialog.Add("ProppFrexx-actie", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 750, DataSource = options });
        pick.SelectedItem = options.FirstOrDefault(o => o.Id == cart.ExternalActionId) ?? options[0];
        dialog.Add("Werking", new Label { Text = "Start: na afloop van de jingle. Play/Pause: direct bij de klik. Stoppen, fade-out of ESC annuleert een nog wachtende Start-actie.", AutoSize = true, MaximumSize = new Size(280, 0) });
        var condition = dialog.Add("Voorwaarde in ProppFrexx", new Label { AutoSize = true, MaximumSize = new Size(280, 0) });
        void Refresh() => condition.Text = (pick.SelectedItem as ExternalCommand)?.Condition ?? "";
        pick.SelectedIndexChanged += (_, _) => Refresh(); Refresh();
        // The selection is set again once the dialog is shown, and an unknown stored id falls back
        // to the first option.
        dialog.Shown += (_, _) => { pick.SelectedItem = options.FirstOrDefault(o => o.Id == cart.ExternalActionId) ?? options[0]; Refresh(); };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        cart.ExternalActionId = ((ExternalCommand)pick.SelectedItem!).Id;
        Changed();
    }
    internal bool ApplyOutputSelection(string id)
    {
        // Stored before trying, so the choice persists even when the device cannot be opened now.
        profile.OutputDeviceId = id;
        try
        {
            // Reopens the output only when the id differs from the active one or the output is not
            // ready.
            if (id != audio.CurrentOutputDeviceId || !audio.OutputReady) audio.SetOutput(id);
            return true;
        }
        catch (Exception exception)
        {
            Report("Gekozen uitgang tijdelijk niet beschikbaar; vorige audio-uitgang blijft actief. " + exception.Message);
            return false;
        }
    }
    public bool PreFilterMessage(ref Message m)
    {
        // Only WM_KEYDOWN (0x100) and WM_SYSKEYDOWN (0x104) are handled. The system variant is
        // included so Alt+letter hotkeys arrive here too. Key-ups only end a held key. Every other
        // message passes through untouched.
        if (m.Msg is 0x101 or 0x105 && (Keys)m.WParam == heldKey) heldKey = Keys.None;
        // Only key-down messages go further; every other message passes through.
        if (m.Msg != 0x100 && m.Msg != 0x104) return false;
        var keys = (Keys)m.WParam;
        // Escape stops everything even while a dialog or another window is active, and the key is
        // swallowed.
        if (keys == Keys.Escape) { StopAll(); return true; }
        // Hotkeys fire only when this form is active and no dialog is open; otherwise the key is
        // passed on.
        if (modalDepth > 0 || ActiveForm != this) return false;
        // Ctrl+A reaches the playlist view when it has focus, instead of being checked against
        // cart hotkeys.
        if (playlistView.ContainsFocus && keys == Keys.A && ModifierKeys == Keys.Control) return false;
        // A key that is down again before its key-up is an auto-repeat. (Bit 30 of lParam tells the
        // same on Windows, but Mono sets it on every press.)
        var repeated = keys == heldKey; heldKey = keys;
        // WParam carries only the key code, so the current modifiers are added to match the stored
        // KeyData format.
        return DispatchHotkey(keys | ModifierKeys, repeated);
    }
    internal bool DispatchHotkey(Keys keys, bool repeated)
    {
        // The first cart in bank order whose hotkey equals the full combination wins; 0 means no
        // hotkey.
        var combination = (int)keys;
        var cart = profile.Banks.SelectMany(b => b.Carts).FirstOrDefault(c => c.Hotkey != 0 && c.Hotkey == combination);
        if (cart == null) return false;
        // A repeated key is still swallowed, so holding a hotkey neither restarts the cart nor
        // reaches a focused control.
        if (!repeated) Trigger(cart); return true;
    }

    private void PublishRemoteState()
    {
        // Sends at most one snapshot per 150 ms. With the 33 ms clock that is roughly every fifth
        // tick.
        if (androidRemote == null || Environment.TickCount64 - remoteSnapshotAt < 150) return;
        remoteSnapshotAt = Environment.TickCount64;
        // Each snapshot carries the session, a TickCount64 stamp and whether a dialog is open, so
        // the remote can show that cart triggers are blocked.
        androidRemote.Publish(JsonSerializer.Serialize(new { protocol = 1, session = androidRemote.Session, stamp = remoteSnapshotAt, computer = Environment.MachineName, dialog = modalDepth > 0,
            banks = profile.Banks.Select(bank => new { id = bank.Id, name = bank.Name, carts = bank.Carts.Select(cart => {
                var state = audio.GetPlayback(cart.Id);
                // Status priority: EMPTY, LOADING, ERROR for a file that is set but not loaded,
                // then PLAYING or READY. A not-yet-loaded startup cart is also reported as ERROR.
                return new { id = cart.Id, name = cart.Name, color = cart.Color, status = cart.FilePath.Length == 0 ? "EMPTY" : loading.Contains(cart.Id) ? "LOADING" : !state.Loaded ? "ERROR" : state.Playing ? "PLAYING" : "READY",
                    position = (long)(state.Progress * state.DurationSeconds * 1000), duration = (long)(state.DurationSeconds * 1000) };
            }).ToArray() }).ToArray() }));
    }
    internal void StartAndroidRemote(int port, IPAddress? address = null)
    {
        // Does nothing when a server is already running, so a second start cannot open another
        // listener.
        if (androidRemote != null) return;
        androidRemote = new AndroidRemoteServer(port, DispatchRemote, address, message => integrationLog.Write("Remote", message), Path.Combine(store.DirectoryPath, "remote-identity.dat"));
        // A zero time forces the first snapshot to go out at once.
        remoteSnapshotAt = 0;
        PublishRemoteState();
    }
    internal AndroidRemoteServer? AndroidRemote => androidRemote;
    /// <summary>
    /// Runs the command on the UI thread through BeginInvoke and completes the returned task from
    /// there. RunContinuationsAsynchronously keeps the caller's continuation off the UI thread.
    /// </summary>
    private Task<RemoteReply> DispatchRemote(RemoteCommand cmd, CancellationToken token)
    {
        var done = new TaskCompletionSource<RemoteReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // BeginInvoke needs a window handle, so without one the command is answered at once with
        // 503.
        if (closing || !IsHandleCreated) return Task.FromResult(new RemoteReply(503, "Windows sluit af"));
        try
        {
            BeginInvoke(() =>
            {
                // Rejects a command that was cancelled, arrives during closing, belongs to another
                // session, or has a stamp more than 2000 ms behind the local tick count.
                if (token.IsCancellationRequested || closing || androidRemote?.Session != cmd.Session || Environment.TickCount64 - cmd.Stamp > 2000)
                { done.TrySetResult(new RemoteReply(409, "Opdracht vervallen")); return; }
                // Stop-all is accepted even while a dialog is open; cart triggers are not.
                if (cmd.Action == "stopAll") { StopAll(); done.TrySetResult(new RemoteReply(200, "Alle Windows-audio gestopt")); }
                else if (modalDepth > 0) done.TrySetResult(new RemoteReply(409, "Sluit eerst het dialoogvenster op Windows"));
                else
                {
                    var cart = FindCart(cmd.CartId);
                    // Unlike a local click, the remote never starts a load. An unloaded cart is
                    // refused with 409.
                    if (cart == null || cart.FilePath.Length == 0 || loading.Contains(cart.Id) || !audio.IsLoaded(cart.Id)) done.TrySetResult(new RemoteReply(409, "Cart is niet beschikbaar"));
                    else
                    {
                        var wasPlaying = audio.IsPlaying(cart.Id);
                        Trigger(cart);
                        // The reply follows the state after the trigger. Playing means started.
                        // Previously playing with restart off means stopped. Anything else gets
                        // 503.
                        done.TrySetResult(audio.IsPlaying(cart.Id) ? new RemoteReply(200, "Cart gestart op Windows") : wasPlaying && !profile.RestartOnClick ? new RemoteReply(200, "Cart gestopt op Windows") : new RemoteReply(503, "Cart kon niet starten; controleer Windows"));
                    }
                }
                // Sends a fresh snapshot right away so the remote sees the outcome without waiting
                // for the throttle.
                remoteSnapshotAt = 0; PublishRemoteState();
            });
        }
        catch (InvalidOperationException) { done.TrySetResult(new RemoteReply(503, "Windows is niet beschikbaar")); }
        return done.Task;
    }
    /// <summary>
    /// Dialog that starts or stops the phone remote server, shows its addresses, port and pairing
    /// code, and refreshes every 500 ms so an expired code is shown as such.
    /// </summary>
    private void ShowAndroidRemote()
    {
        using var dialog = new Form { Text = "Android-afstandsbediening", Size = new Size(620, 460), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Background, ForeColor = Theme.Text, Font = Font, MinimizeBox = false, MaximizeBox = false };
        var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18), AutoScroll = true };
        dialog.Controls.Add(page);
        page.Controls.Add(new Label { Text = "Tik op Android, speel af op deze Windows-pc.", AutoSize = true });
        page.Controls.Add(new Label { Text = "Gebruik hetzelfde vertrouwde lokale netwerk. De koppeling staat na\niedere start van Windows uit. Er worden geen audiobestanden gedeeld.", AutoSize = true, Margin = new Padding(0, 10, 0, 10) });
        var port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = androidRemote?.Port ?? 8765, Width = 160 };
        page.Controls.Add(new Label { Text = "Poort", AutoSize = true }); page.Controls.Add(port);
        var details = new TextBox { ReadOnly = true, Multiline = true, Width = 550, Height = 145, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = new Font("Consolas", 11) };
        var toggle = Theme.Button("", () => { });
        // Lists distinct IPv4 addresses of active interfaces that are neither loopback nor outside
        // private ranges, as the remote server judges them.
        var ips = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(n => n.Address).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip) && AndroidRemoteServer.IsPrivate(ip)).Select(ip => ip.ToString()).Distinct().ToArray();
        void Refresh()
        {
            // The port can be changed only while the server is off, because the running server
            // keeps its port.
            toggle.Text = androidRemote == null ? "Koppeling inschakelen" : "Koppeling uitschakelen"; port.Enabled = androidRemote == null;
            details.Text = androidRemote == null ? "Niet ingeschakeld" : "PC-adres: " + (ips.Length == 0 ? "Geen lokaal IPv4-adres gevonden" : string.Join(" / ", ips)) + "\r\nPoort: " + androidRemote.Port + "\r\nKoppelcode: " + (androidRemote.Pairing.Available ? androidRemote.Pairing.Code : "Verlopen / gebruikt") + "\r\nCode: 2 minuten geldig, maximaal 5 pogingen.\r\nSluit dit venster om carts te bedienen.";
        }
        // Starting also opens pairing. Stopping disposes the server and clears the field, which
        // also stops the snapshots. Errors are shown without closing the dialog.
        toggle.Click += (_, _) => { try { if (androidRemote == null) { StartAndroidRemote((int)port.Value); androidRemote!.Pairing.Open(); } else { androidRemote.Dispose(); androidRemote = null; } Refresh(); } catch (Exception exception) { MessageBox.Show(dialog, "Koppeling starten mislukt: " + exception.Message); } };
        page.Controls.Add(toggle); page.Controls.Add(details);
        page.Controls.Add(Theme.Button("Kopieer koppelcode", () => { if (androidRemote != null) try { Clipboard.SetText(androidRemote.Pairing.Code); } catch { MessageBox.Show(dialog, "Kopiëren niet gelukt. Selecteer de code in het tekstvak."); } }));
        page.Controls.Add(Theme.Button("Nieuwe koppelcode", () => { if (androidRemote != null) { androidRemote.Pairing.Open(); Refresh(); } }));
        // Opening the dialog with a running server opens a new pairing window.
        if (androidRemote != null) androidRemote.Pairing.Open();
        // Pairing is closed again when the dialog closes. The refresh timer is disposed when this
        // method returns after ShowDialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 500 }; timer.Tick += (_, _) => Refresh(); timer.Start(); dialog.FormClosed += (_, _) => androidRemote?.Pairing.Close();
        page.Controls.Add(new Label { Text = "Sta bij een Windows-firewallmelding alleen je privénetwerk toe.\nGeen verbinding? Controleer wifi, pc-adres en firewall. De verbinding\nis versleuteld met TLS; stel deze poort niet open naar internet.", AutoSize = true });
        var close = Theme.Button("Sluiten", () => dialog.Close()); page.Controls.Add(close); dialog.AcceptButton = close; Refresh(); dialog.ShowDialog(this);
    }

    private Task CheckUpdatesQuietly() => Task.CompletedTask;
    private bool UpdateAudioBusy() => loading.Count > 0 || playlist.Loading || playlist.Playback.State is PlaylistAudioState.Playing ||
        profile.Banks.SelectMany(b => b.Carts).Any(c => audio.IsPlaying(c.Id));
    /// <summary>
    /// Only shows an information message; no update check or download happens here.
    /// </summary>
    private void ShowUpdates()
    {
        MessageBox.Show(this, "Deze aparte demo/activatieversie wordt bijgewerkt via een nieuwe installer van Zallalia.nl. Je profiel blijft daarbij bewaard.", "Zallalia · Updates");
    }
}
