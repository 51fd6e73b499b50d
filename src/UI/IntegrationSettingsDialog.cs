/*
 * Edits a deep copy of a profile in a four-tab settings dialog: general options, audio output and
 * volume, MIDI device and mappings, and the ProppFrexx TCP link. Most controls write straight into
 * Draft as they change, but choosing or enabling a MIDI device reconfigures the live MIDI service
 * at once through PreviewDevice. MIDI Learn places a callback in manager.Learn that turns the
 * signal it receives into a mapping, and a 150 ms timer refreshes status labels and ends a learn
 * after 30 seconds. Connection tests and Save both run ReadExternal to check and copy the
 * integration fields into Draft, and the testing flag keeps them apart. Closing or disposing
 * clears manager.Learn and cancels the lifetime token used by pending tests.
 */
using Zallalia.JinglePlayer.Audio;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;
using System.Text.Json;

namespace Zallalia.JinglePlayer.UI;

internal sealed class IntegrationSettingsDialog : Form
{
    private readonly MidiService midi;
    private readonly MidiMappingManager manager;
    private readonly ExternalActionService external;
    /// <summary>
    /// UTC deadline for the current learn, set 30 seconds ahead by BeginLearn and checked on every
    /// timer tick.
    /// </summary>
    private DateTime learnUntil;
    /// <summary>
    /// True while Detect runs, so a second refresh returns at once and the device list's rebinding
    /// events do not reach PreviewDevice.
    /// </summary>
    private bool detecting;
    /// <summary>
    /// True while Test runs: Save refuses, ReadExternal checks host and port even when the
    /// integration is off, and the timer leaves pfStatus alone.
    /// </summary>
    private bool testing;
    /// <summary>
    /// Only when this is set does ReadExternal replace the stored protected password, so an
    /// untouched empty box keeps the saved one.
    /// </summary>
    private bool passwordChanged;
    /// <summary>
    /// Once a test or a validation has set this, the timer keeps showing it instead of
    /// external.Status; it is never reset to null.
    /// </summary>
    private string? testResult;
    public Profile Draft { get; }
    private readonly ComboBox devices = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly CheckBox enabled = new() { Text = "MIDI inschakelen", AutoSize = true };
    private readonly Label midiStatus = new() { AutoSize = true };
    private readonly Label learnStatus = new() { AutoSize = true, MaximumSize = new Size(730, 0) };
    private readonly ListView mappings = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Height = 210, Width = 720 };
    private readonly ComboBox actions = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 510 };
    private readonly CheckBox pfEnabled = new() { Text = "ProppFrexx-integratie inschakelen", AutoSize = true };
    private readonly TextBox host = new();
    private readonly TextBox password = new() { UseSystemPasswordChar = true };
    /// <summary>
    /// Allows 0 so any stored port can be shown, but ReadExternal rejects values below 1 when the
    /// integration is on or a test runs.
    /// </summary>
    private readonly NumericUpDown port = new() { Minimum = 0, Maximum = 65535 };
    private readonly Label pfStatus = new() { AutoSize = true, MaximumSize = new Size(620, 0) };
    /// <summary>
    /// Cancelled on close and in Dispose; its token is handed to every connection test.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 150 };

    public IntegrationSettingsDialog(Profile profile, MidiService midi, MidiMappingManager manager, ExternalActionService external, Guid? learnCart = null)
    {
        // A JSON round trip gives a deep copy, so edits land in Draft and the passed profile keeps
        // its values.
        Draft = JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(profile))!;
        this.midi = midi;
        this.manager = manager;
        this.external = external;
        Text = "Instellingen - Zallalia " + typeof(MainForm).Assembly.GetName().Version!.ToString(3);
        Size = new Size(850, 680);
        MinimumSize = new Size(820, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10);
        DarkTabControl tabs = new() { Dock = DockStyle.Fill, ItemSize = new Size(130, 32), SizeMode = TabSizeMode.Fixed };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button save = Theme.Button("Opslaan", () => Save(), true); Button cancel = Theme.Button("Annuleren", () => DialogResult = DialogResult.Cancel);
        // CancelButton makes Esc close with Cancel; Save is reached only through its button.
        buttons.Controls.AddRange([save, cancel]); Controls.Add(tabs); Controls.Add(buttons); CancelButton = cancel;

        // General
        FlowLayoutPanel general = Page("Algemeen");
        // Each general checkbox writes its state straight into Draft on change.
        CheckBox restart = new() { Checked = Draft.RestartOnClick }; restart.CheckedChanged += (_, _) => Draft.RestartOnClick = restart.Checked;
        CheckBox confirm = new() { Checked = Draft.ConfirmDelete }; confirm.CheckedChanged += (_, _) => Draft.ConfirmDelete = confirm.Checked;
        CheckBox autosave = new() { Checked = Draft.AutoSave }; autosave.CheckedChanged += (_, _) => Draft.AutoSave = autosave.Checked;
        Row(general, "Tweede klik herstart cart", restart);
        Row(general, "Bevestiging bij verwijderen", confirm);
        Row(general, "Automatisch opslaan", autosave);
        ComboBox banks = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", BindingContext = new() }; banks.DataSource = Draft.Banks;
        // Its own BindingContext binds the list at once, before the dialog is shown, so the selection
        // below holds. Falls back to the first bank when StartBankId matches none; Banks must not be
        // empty, or indexing throws.
        banks.SelectedItem = Draft.Banks.FirstOrDefault(b => b.Id == Draft.StartBankId) ?? Draft.Banks[0];
        // The cast is safe while the list stays bound to Draft.Banks, whose items are Bank.
        banks.SelectedIndexChanged += (_, _) => Draft.StartBankId = ((Bank)banks.SelectedItem).Id;
        Row(general, "Startbank", banks);
        Row(general, "Opslag", new Label { Text = "Zonder automatisch opslaan: gebruik Opslaan. Bij normaal afsluiten wordt het profiel opgeslagen.", AutoSize = true, MaximumSize = new Size(440, 0) });

        // Audio
        FlowLayoutPanel audio = Page("Audio");
        // If enumerating devices throws, one entry with an empty id stands in for the system
        // default output.
        List<OutputDevice> outs; try { outs = AudioEngine.GetOutputs(); } catch { outs = [new("", "Windows standaard audio")]; }
        // A saved output that is not present gets a placeholder entry, so First below always finds
        // a match and the saved choice is kept unless the user picks another.
        if (!outs.Any(o => o.Id == Draft.OutputDeviceId)) outs.Add(new(Draft.OutputDeviceId, "Niet beschikbaar (opgeslagen uitgang)"));
        ComboBox output = new() { Name = "AudioOutput", DropDownStyle = ComboBoxStyle.DropDownList };
        output.Items.AddRange(outs.Cast<object>().ToArray()); output.SelectedItem = outs.First(o => o.Id == Draft.OutputDeviceId);
        output.SelectedIndexChanged += (_, _) => { if (output.SelectedItem is OutputDevice o) Draft.OutputDeviceId = o.Id; };
        // MasterVolume is stored as a fraction shown as a percentage: 0.8 shows as 80, and 80
        // writes back 0.8.
        Row(audio, "Audio-uitgang", output); NumericUpDown volume = new() { Minimum = 0, Maximum = 100, Value = (decimal)(Draft.MasterVolume * 100) };
        volume.ValueChanged += (_, _) => Draft.MasterVolume = (float)volume.Value / 100; Row(audio, "Mastervolume (%)", volume);
        Row(audio, "Audio-uitgang toepassen", new Label { Text = "Een andere uitgang kiezen stopt alle audio. Dezelfde werkende uitgang behouden onderbreekt niets.", AutoSize = true, MaximumSize = new Size(440, 0) });

        // MIDI
        FlowLayoutPanel page = Page("MIDI");
        enabled.Checked = Draft.Midi.Enabled; page.Controls.Add(enabled); FlowLayoutPanel source = new() { Width = 730, Height = 46 };
        source.Controls.Add(devices); source.Controls.Add(Theme.Button("Refresh", () => _ = Detect())); page.Controls.Add(source); page.Controls.Add(midiStatus);
        // Device changes caused by Detect rebinding the list are skipped while detecting is true,
        // so only user choices reconfigure the service.
        enabled.CheckedChanged += (_, _) => PreviewDevice(); devices.SelectedIndexChanged += (_, _) => { if (!detecting) PreviewDevice(); };
        // The first six choices are global actions with Guid.Empty as cart id; each cart then adds
        // a start and a stop choice.
        List<ActionChoice> choices =
        [
            new ActionChoice(PlayerAction.StopAll, Guid.Empty, "STOP ALL"),
            new ActionChoice(PlayerAction.NextBank, Guid.Empty, "Volgende bank"), new ActionChoice(PlayerAction.PreviousBank, Guid.Empty, "Vorige bank"),
            new ActionChoice(PlayerAction.PlaylistNext, Guid.Empty, "Volgende playlist-item"),
            new ActionChoice(PlayerAction.PlaylistPlay, Guid.Empty, "Start geselecteerd playlist-item"),
            new ActionChoice(PlayerAction.PlaylistStop, Guid.Empty, "Stop playlist")
        ];
        foreach (Bank bank in profile.Banks) for (int no = 0; no < bank.Carts.Count; no++)
        {
            // Carts are numbered from 1 within their bank, e.g. the second cart "Intro" in bank
            // "A" gives "A / 2 Intro".
            Cart cart = bank.Carts[no]; string label = $"{bank.Name} / {no + 1} {cart.Name}";
            choices.Add(new(PlayerAction.CartTrigger, cart.Id, "Cart starten: " + label));
            choices.Add(new(PlayerAction.CartStop, cart.Id, "Fade-out / stop cart: " + label));
        }
        // Rebuild reads this list back by casting actions.DataSource, so the combo must stay bound
        // to a List<ActionChoice>.
        actions.DataSource = choices; FlowLayoutPanel learn = new() { Width = 730, Height = 46 }; learn.Controls.Add(actions); learn.Controls.Add(Theme.Button("Nieuwe Learn", () => BeginLearn(null))); page.Controls.Add(learn); page.Controls.Add(learnStatus);
        mappings.Columns.Add("ACTIE", 335); mappings.Columns.Add("KANAAL", 70); mappings.Columns.Add("TYPE", 85); mappings.Columns.Add("NOTE/CC", 85); mappings.Columns.Add("VALUE", 65);
        page.Controls.Add(mappings); FlowLayoutPanel actionsRow = new() { Width = 735, Height = 46 };
        // Re-learning preselects the selected mapping's action and passes the mapping as old, so
        // the learned mapping keeps its Id and replaces it.
        actionsRow.Controls.Add(Theme.Button("Learn", () => { if (Selected() is { } item) { actions.SelectedItem = choices.FirstOrDefault(c => c.Action == item.Action && c.CartId == item.CartId); BeginLearn(item); } })); actionsRow.Controls.Add(Theme.Button("Wijzigen", Edit));
        // Any pending learn is dropped first, so its callback cannot add a mapping after the list
        // was changed here.
        actionsRow.Controls.Add(Theme.Button("Verwijderen", () => { if (Selected() is { } item) { manager.Learn = null; Draft.Midi.Mappings.Remove(item); Rebuild(); } }));
        actionsRow.Controls.Add(Theme.Button("Alle mappings wissen", () => { if (MessageBox.Show(this, "Alle MIDI mappings wissen?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes) { manager.Learn = null; Draft.Midi.Mappings.Clear(); Rebuild(); } })); page.Controls.Add(actionsRow);
        page.Controls.Add(new Label { Text = "Note: elke aanslagsterkte. CC: exacte knopwaarde (1-127). Loslaten (0) start niets.\nMIDI Learn werkt zonder afspelen. Instellingen opslaan om de mappings te bewaren.", AutoSize = true });

        // Integrations
        FlowLayoutPanel integration = Page("Integraties");
        integration.Controls.Add(new Label { Text = "ProppFrexx ONAIR - officieel TCP-protocol v4.x", AutoSize = true });
        pfEnabled.Checked = Draft.ProppFrexx.Enabled; integration.Controls.Add(pfEnabled);
        host.Text = Draft.ProppFrexx.Host; port.Value = Math.Clamp(Draft.ProppFrexx.Port, 0, 65535);
        Row(integration, "Host / IP", host); Row(integration, "TCP-poort (zoals in ProppFrexx)", port);
        Row(integration, "Wachtwoord (leeg = leeg instellen)", password); password.PlaceholderText = Draft.ProppFrexx.ProtectedPassword.Length > 0 ? "Opgeslagen; ongemoeid laten om te behouden" : "TCP-Authorization wachtwoord";
        password.TextChanged += (_, _) => passwordChanged = true; integration.Controls.Add(Theme.Button("Wachtwoord wissen", () => { password.Text = ""; passwordChanged = true; }));
        integration.Controls.Add(Theme.Button("Verbinding testen", () => _ = Test()));
        FlowLayoutPanel standbyButtons = new() { Width = 730, Height = 46 };
        standbyButtons.Controls.Add(Theme.Button("Test Standby 1 Play/Pause", () => _ = Test(false, 1)));
        standbyButtons.Controls.Add(Theme.Button("Test Standby 2 Play/Pause", () => _ = Test(false, 2)));
        integration.Controls.Add(standbyButtons);
        integration.Controls.Add(new Label { Text = "Standby 1/2 bedient het paneel Standby Players.\nDe test kan audio starten of pauzeren. Debuglog: profielmap / logs / integrations.log", AutoSize = true, MaximumSize = new Size(720, 0) });
        integration.Controls.Add(pfStatus);
        integration.Controls.Add(new Label { Text = "Cartmenu > ProppFrexx-actie koppelt een optionele actie.\nWachtwoorden worden voor deze Windows-gebruiker versleuteld opgeslagen.\nTCP is niet versleuteld: gebruik localhost of een vertrouwd studionetwerk.", AutoSize = true, MaximumSize = new Size(720, 0), Margin = new Padding(0, 16, 0, 0) });

        // Only the headers are painted to match the theme; rows and cells use default drawing.
        mappings.OwnerDraw = true;
        mappings.DrawColumnHeader += (_, e) => { using SolidBrush brush = new(Theme.Background); e.Graphics.FillRectangle(brush, e.Bounds); TextRenderer.DrawText(e.Graphics, e.Header?.Text, Font, e.Bounds, Theme.Muted, TextFormatFlags.VerticalCenter); };
        mappings.DrawItem += (_, e) => e.DrawDefault = true;
        mappings.DrawSubItem += (_, e) => e.DrawDefault = true;

        // Runs after every control exists so PaintTheme reaches them all; each tick refreshes
        // statuses and drops an expired learn.
        Rebuild(); PaintTheme(this); timer.Tick += (_, _) => { midiStatus.Text = midi.Status; if (!testing) pfStatus.Text = testResult ?? external.Status; if (manager.Learn is not null && DateTime.UtcNow > learnUntil) { manager.Learn = null; learnStatus.Text = "Learn verlopen. Klik opnieuw op Learn."; } }; timer.Start();
        // Devices are detected before a requested learn starts; index 2 is the MIDI tab, the third
        // page added, and First throws if the cart id matches no choice.
        Shown += async (_, _) => { await Detect(); if (learnCart is Guid id) { tabs.SelectedIndex = 2; actions.SelectedItem = choices.First(c => c.Action == PlayerAction.CartTrigger && c.CartId == id); BeginLearn(null); } };
        // Clears the learn callback and cancels pending tests so nothing reaches the closed
        // dialog.
        FormClosed += (_, _) => { manager.Learn = null; lifetime.Cancel(); timer.Stop(); };

        // Adds a tab with a scrolling top-down panel; the order of calls fixes each tab's index.
        FlowLayoutPanel Page(string title)
        {
            TabPage tab = new(title) { BackColor = Theme.Background };
            FlowLayoutPanel flow = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            tab.Controls.Add(flow); tabs.TabPages.Add(tab);
            return flow;
        }

        // Lays out a fixed 260 px title column and a filling control column, at least 42 px high
        // or the control's preferred height plus 12.
        void Row(FlowLayoutPanel flow, string title, Control control)
        {
            TableLayoutPanel row = new() { Width = 735, Height = Math.Max(42, control.PreferredSize.Height + 12), ColumnCount = 2 };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label { Text = title, AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
            control.Dock = DockStyle.Fill; row.Controls.Add(control); flow.Controls.Add(row);
        }
    }

    /// <summary>
    /// Walks the control tree recursively; buttons keep their own background, and combo boxes
    /// become owner-drawn with the accent colour on the selected item.
    /// </summary>
    private static void PaintTheme(Control c)
    {
        c.BackColor = c is Button ? c.BackColor : Theme.Panel; c.ForeColor = Theme.Text;
        if (c is ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat; combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = 24;
            combo.DrawItem += (_, e) =>
            {
                using SolidBrush brush = new((e.State & DrawItemState.Selected) != 0 ? Theme.Accent : Theme.Panel);
                e.Graphics.FillRectangle(brush, e.Bounds);
                // Index is -1 when no item is being drawn, so only the background and focus
                // rectangle are painted then.
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font, e.Bounds, Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                e.DrawFocusRectangle();
            };
        }
        foreach (Control child in c.Controls) PaintTheme(child);
    }

    /// <summary>
    /// Loads the MIDI devices into the list and reselects the saved device, adding a placeholder
    /// with index -1 when that device is absent.
    /// </summary>
    private async Task Detect()
    {
        if (detecting) return; detecting = true;
        try
        {
            // The dialog may have closed during the await, so it stops before touching disposed
            // controls.
            List<MidiDevice> all = [.. await midi.DetectAsync()]; if (IsDisposed) return;
            string selected = Draft.Midi.DeviceKey;
            if (selected.Length > 0 && !all.Any(d => d.Key == selected)) all.Add(new(selected, "Niet beschikbaar (opgeslagen apparaat)", -1));
            // FindIndex yields -1 when no key is saved, leaving nothing selected.
            devices.DataSource = all; devices.SelectedItem = all.FirstOrDefault(d => d.Key == selected); devices.SelectedIndex = all.FindIndex(d => d.Key == selected);
        }
        catch (Exception ex) { if (!IsDisposed) learnStatus.Text = "Zoeken mislukt: " + ex.Message; }
        finally { detecting = false; }
    }
    /// <summary>
    /// Writes the chosen state into Draft and applies it to the live MIDI service before any save,
    /// dropping pending learn and resetting the manager.
    /// </summary>
    private void PreviewDevice()
    {
        Draft.Midi.Enabled = enabled.Checked;
        if (devices.SelectedItem is MidiDevice device) Draft.Midi.DeviceKey = device.Key;
        manager.Learn = null; manager.Reset();
        midi.Configure(Draft.Midi.Enabled, Draft.Midi.DeviceKey);
    }
    /// <summary>
    /// Each list row's Tag holds the MidiMapping that Rebuild put there.
    /// </summary>
    private MidiMapping? Selected() => mappings.SelectedItems.Count == 0 ? null : (MidiMapping)mappings.SelectedItems[0].Tag!;

    /// <summary>
    /// Refills the list from Draft; a mapping whose action and cart match no choice is labelled as
    /// a deleted cart.
    /// </summary>
    private void Rebuild()
    {
        mappings.Items.Clear();
        List<ActionChoice> all = (List<ActionChoice>)actions.DataSource!;
        foreach (MidiMapping m in Draft.Midi.Mappings)
        {
            string label = all.FirstOrDefault(c => c.Action == m.Action && c.CartId == m.CartId)?.Label ?? "Verwijderde cart (inactief)";
            // A Value of -1 is shown as "1-127".
            mappings.Items.Add(new ListViewItem([label, m.Channel.ToString(), m.Type == MidiMessageType.NoteOn ? "Note On" : "CC", m.Number.ToString(), m.Value == -1 ? "1-127" : m.Value.ToString()])
            { Tag = m });
        }
    }

    /// <summary>
    /// Needs MIDI on and a device key; the action chosen now is captured, so later combo changes do
    /// not alter a running learn.
    /// </summary>
    private void BeginLearn(MidiMapping? old)
    {
        if (!enabled.Checked || Draft.Midi.DeviceKey.Length == 0) { learnStatus.Text = "Schakel MIDI in en kies eerst een apparaat."; return; }
        if (actions.SelectedItem is not ActionChoice action) return;
        learnStatus.Text = "MIDI Learn actief... Druk nu op de gewenste knop van je MIDI-controller.";
        learnUntil = DateTime.UtcNow.AddSeconds(30);
        manager.Learn = signal =>
        {
            // A Note mapping stores -1 for any velocity; a CC mapping keeps the exact value
            // received.
            MidiMapping mapping = new() { Id = old?.Id ?? Guid.NewGuid(), Action = action.Action, CartId = action.CartId, Channel = signal.Channel, Type = signal.Type, Number = signal.Number, Value = signal.Type == MidiMessageType.NoteOn ? -1 : signal.Value };
            // A signal that conflicts with any existing mapping is refused and the list stays as
            // it was.
            if (Draft.Midi.Mappings.Any(m => MidiMappingManager.Conflicts(m, mapping)))
            {
                learnStatus.Text = "Deze MIDI-knop is al gekoppeld. Wijzig of verwijder die mapping eerst.";
                return;
            }
            if (old is not null) Draft.Midi.Mappings.Remove(old);
            Draft.Midi.Mappings.Add(mapping); Rebuild();
            learnStatus.Text = $"Toegewezen: Channel {signal.Channel} - {(signal.Type == MidiMessageType.NoteOn ? "Note" : "CC")} {signal.Number}. Klik Opslaan.";
        };
    }

    /// <summary>
    /// Opens an editor for the selected mapping after stopping any learn, and reopens it until the
    /// input is valid and unique or the user cancels.
    /// </summary>
    private void Edit()
    {
        MidiMapping? m = Selected(); if (m is null) return; manager.Learn = null;
        using EditorDialog dialog = new("MIDI mapping wijzigen"); ComboBox type = dialog.Add("Type", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BindingContext = new(), DataSource = Enum.GetValues<MidiMessageType>() }); type.SelectedItem = m.Type;
        NumericUpDown channel = dialog.Add("Kanaal (1-16)", new NumericUpDown { Minimum = 1, Maximum = 16, Value = m.Channel }); NumericUpDown number = dialog.Add("Note / CC (0-127)", new NumericUpDown { Minimum = 0, Maximum = 127, Value = m.Number }); NumericUpDown value = dialog.Add("Value (-1 = alle note-velocities)", new NumericUpDown { Minimum = -1, Maximum = 127, Value = m.Value });
        while (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The candidate keeps the Id, action and cart of the edited mapping; only type,
            // channel, number and value come from the editor.
            MidiMapping candidate = new() { Id = m.Id, Action = m.Action, CartId = m.CartId, Type = (MidiMessageType)type.SelectedItem!, Channel = (int)channel.Value, Number = (int)number.Value, Value = (int)value.Value };
            if (!MidiMappingManager.Valid(candidate) || Draft.Midi.Mappings.Any(old => MidiMappingManager.Conflicts(old, candidate))) MessageBox.Show(dialog, "Ongeldige of dubbele koppeling. CC gebruikt een waarde van 1-127.");
            else { Draft.Midi.Mappings[Draft.Midi.Mappings.IndexOf(m)] = candidate; Rebuild(); return; }
        }
    }
    /// <summary>
    /// Checks the integration fields and copies them into Draft; false leaves the error in pfStatus
    /// and testResult.
    /// </summary>
    private bool ReadExternal()
    {
        if ((pfEnabled.Checked || testing) && (port.Value < 1 || string.IsNullOrWhiteSpace(host.Text))) { pfStatus.Text = testResult = "Vul een host en poort (1-65535) in."; return false; }
        // Control characters are refused whether or not the password was changed.
        if (password.Text.Any(char.IsControl)) { pfStatus.Text = testResult = "Wachtwoord mag geen besturingstekens bevatten."; return false; }
        Draft.ProppFrexx.Enabled = pfEnabled.Checked; Draft.ProppFrexx.Host = host.Text.Trim(); Draft.ProppFrexx.Port = (int)port.Value;
        // A changed but empty box stores the protected form of an empty password.
        if (passwordChanged) Draft.ProppFrexx.ProtectedPassword = PasswordStore.Protect(password.Text);
        return true;
    }
    /// <summary>
    /// Copies the current fields into Draft, runs one test against the service and shows the
    /// server's answer with hints.
    /// </summary>
    private async Task Test(bool playerA = false, int standby = 0)
    {
        if (testing) return;
        testing = true;
        try
        {
            // The fields are written into Draft before the test, so the test uses unsaved edits.
            if (!ReadExternal()) return;
            pfStatus.Text = standby > 0 ? $"Standby Player {standby} testen..." : playerA ? "Playlist Player A testen..." : "Verbinding testen...";
            // A standby number above 0 takes precedence, then playerA, then the plain connection
            // test.
            bool ok = standby > 0 ? await external.TestStandbyAsync(Draft.ProppFrexx, standby, lifetime.Token) : playerA ? await external.TestPlayerAAsync(Draft.ProppFrexx, lifetime.Token) : await external.TestAsync(Draft.ProppFrexx, lifetime.Token);
            if (IsDisposed) return;
            // The raw last response passes through ProppFrexxClient.Visible before it is shown.
            string response = ProppFrexxClient.Visible(external.LastTestResponse);
            pfStatus.Text = testResult = (ok ? "Test geslaagd. Serverantwoord: " : "Test mislukt. Serverantwoord: ") + response + (response.Contains("no current playlist", StringComparison.OrdinalIgnoreCase) ? "\nDeze opdracht vereist een playlist. Gebruik voor het paneel Standby Players de Standby 1/2-test." : "") + (!pfEnabled.Checked ? "\nIntegratie staat uit. Voor cartacties: inschakelen en Opslaan." : "\nGebruik Opslaan om deze instellingen voor cartacties toe te passen.");
        }
        catch { if (!IsDisposed) pfStatus.Text = testResult = "Fout bij verbindingstest"; } finally { testing = false; }
    }
    /// <summary>
    /// Closes with OK only when no test is running and ReadExternal succeeds; exceptions, such as
    /// from password protection, are shown instead.
    /// </summary>
    private void Save()
    {
        if (testing) { pfStatus.Text = "Wacht tot de verbindingstest klaar is."; return; }
        try { if (ReadExternal()) { manager.Learn = null; DialogResult = DialogResult.OK; } }
        catch (Exception ex) { MessageBox.Show(this, "Opslaan mislukt: " + ex.Message); }
    }
    /// <summary>
    /// Stops the timer, cancels tests and clears the learn callback when the form is disposed.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { lifetime.Cancel(); timer.Dispose(); manager.Learn = null; } base.Dispose(disposing); }
    /// <summary>
    /// ToString returns Label, so the combo box shows Label.
    /// </summary>
    private sealed record ActionChoice(PlayerAction Action, Guid CartId, string Label) { public override string ToString() => Label; }
}
