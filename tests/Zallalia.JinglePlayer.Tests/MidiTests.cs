/*
 * Checks MIDI handling in layers. MidiMappingManager decodes packed short messages, fires mappings
 * only on a rising note or a changed controller value, learns signals and validates mappings.
 * MidiService is run against fake backend and input classes for delivery, stale messages and
 * reconnecting. The UI tests call HandleMidi on MainForm and edit a mapping in the settings
 * dialog. A raw message packs status in the low byte, then number, then value: 0x7F3C90 is status
 * 0x90, note 0x3C (60), velocity 0x7F (127).
 */
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;
using static Zallalia.JinglePlayer.Models.MidiMessageType;

using static Zallalia.JinglePlayer.Tests.ControlTree;

namespace Zallalia.JinglePlayer.Tests;

public sealed class MidiTests
{
    private static MidiMapping Map(MidiMessageType type, int number, int value, int channel = 1, PlayerAction action = PlayerAction.StopAll) => new() { Type = type, Number = number, Value = value, Channel = channel, Action = action };
    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "zjp-midi-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Ignores IOException, so a file still held open leaves the folder behind rather than failing
    /// the test.
    /// </summary>
    private static void Delete(string folder) { try { Directory.Delete(folder, true); } catch (IOException) { } }

    [Fact]
    public void DecodeKeepsNotesAndControlChangesOnly()
    {
        // 0x90 is note on, channel 1; channels count from 1 to 16.
        Assert.Equal(new MidiSignal(NoteOn, 1, 60, 127), MidiMappingManager.Decode(0x7F3C90));
        // Note off (0x80) decodes as NoteOn with value 0, so a release looks like velocity zero.
        Assert.Equal(new MidiSignal(NoteOn, 1, 60, 0), MidiMappingManager.Decode(0x403C80));
        // 0xBF is control change on channel 16: controller 7, value 0x64 = 100.
        Assert.Equal(new MidiSignal(ControlChange, 16, 7, 100), MidiMappingManager.Decode(0x6407BF));
        // 0xC0 is program change, which is dropped.
        Assert.Null(MidiMappingManager.Decode(0x05C0));
        // A data byte of 0x80 is outside MIDI's 0 to 127 range, so the message is rejected.
        Assert.Null(MidiMappingManager.Decode(0x803C90));
    }

    [Fact]
    public void NotesFireOnARiseAndControlChangesOnAChangeToTheirValue()
    {
        var manager = new MidiMappingManager();
        // any matches note 60 at every velocity (-1), soft only note 61 at velocity 40, and knob
        // only controller 7 at value 100.
        var any = Map(NoteOn, 60, -1); var soft = Map(NoteOn, 61, 40); var knob = Map(ControlChange, 7, 100);
        MidiMapping[] all = [any, soft, knob];
        Assert.Same(any, Assert.Single(manager.Receive(0x7F3C90, all)));
        // Velocity 0x50 while note 60 is still down is no rise.
        Assert.Empty(manager.Receive(0x503C90, all));
        Assert.Empty(manager.Receive(0x003C80, all));
        // After the release, a velocity of 1 is a rise again.
        Assert.Same(any, Assert.Single(manager.Receive(0x013C90, all)));
        // Note 61 at 127 does not match soft's value 40; after the release, a press at 0x28 = 40
        // fires it.
        Assert.Empty(manager.Receive(0x7F3D90, all));
        Assert.Empty(manager.Receive(0x003D90, all));
        Assert.Same(soft, Assert.Single(manager.Receive(0x283D90, all)));
        Assert.Same(knob, Assert.Single(manager.Receive(0x6407B0, all)));
        // The same controller value again is no change and fires nothing. After a 0 it fires
        // again.
        Assert.Empty(manager.Receive(0x6407B0, all));
        Assert.Empty(manager.Receive(0x0007B0, all));
        Assert.Same(knob, Assert.Single(manager.Receive(0x6407B0, all)));
        // 0xB1 is channel 2, and knob listens on channel 1.
        Assert.Empty(manager.Receive(0x6407B1, all));
    }

    [Fact]
    public void LearnTakesTheNextSignalThatWouldFireAndDispatchesNothing()
    {
        var manager = new MidiMappingManager(); MidiSignal? learned = null; manager.Learn = s => learned = s;
        MidiMapping[] all = [Map(ControlChange, 7, 100)];
        // Controller 7 at 0 would fire nothing, so it is not learned.
        Assert.Empty(manager.Receive(0x0007B0, all));
        Assert.Null(learned);
        // Value 100 would fire knob, so it is learned instead of dispatched, and Learn is cleared
        // so learning happens once.
        Assert.Empty(manager.Receive(0x6407B0, all));
        Assert.Equal(new MidiSignal(ControlChange, 1, 7, 100), learned);
        Assert.Null(manager.Learn);
        manager.Receive(0x0007B0, all);
        // With learning done, the same rise dispatches normally.
        Assert.Single(manager.Receive(0x6407B0, all));
    }

    [Fact]
    public void ValidAndConflictsFollowTheWildcardAndValueRules()
    {
        // -1 is the any-value wildcard, valid for notes. Numbers and values up to 127 and channel
        // 16 are in range.
        Assert.True(MidiMappingManager.Valid(Map(NoteOn, 60, -1)));
        Assert.True(MidiMappingManager.Valid(Map(ControlChange, 127, 127, 16)));
        // Rejected: note velocity 0, a wildcard on a controller, number 128, channel 0 and an
        // undefined action.
        Assert.False(MidiMappingManager.Valid(Map(NoteOn, 60, 0)));
        Assert.False(MidiMappingManager.Valid(Map(ControlChange, 7, -1)));
        Assert.False(MidiMappingManager.Valid(Map(NoteOn, 128, 1)));
        Assert.False(MidiMappingManager.Valid(Map(NoteOn, 60, 1, 0)));
        Assert.False(MidiMappingManager.Valid(Map(NoteOn, 60, 1, 1, (PlayerAction)99)));
        var wildcard = Map(NoteOn, 60, -1);
        // A wildcard overlaps every value of the same note and channel; controllers conflict only
        // on equal values.
        Assert.True(MidiMappingManager.Conflicts(wildcard, Map(NoteOn, 60, 5)));
        Assert.True(MidiMappingManager.Conflicts(Map(ControlChange, 7, 5), Map(ControlChange, 7, 5)));
        Assert.False(MidiMappingManager.Conflicts(Map(ControlChange, 7, 5), Map(ControlChange, 7, 6)));
        // Another channel or message type never conflicts, and a mapping checked against itself is
        // no conflict.
        Assert.False(MidiMappingManager.Conflicts(wildcard, Map(NoteOn, 60, 5, 2)));
        Assert.False(MidiMappingManager.Conflicts(wildcard, Map(ControlChange, 60, 5)));
        Assert.False(MidiMappingManager.Conflicts(wildcard, wildcard));
    }

    /// <summary>
    /// Imitates a device input: Send and Fail raise the events the service listens to, and Dispose
    /// is recorded for the tests to check.
    /// </summary>
    private sealed class FakeInput : IMidiInput
    {
        public event Action<int>? Message;
        public event Action? Fault;
        public bool Disposed;
        public void Send(int raw) => Message?.Invoke(raw);
        public void Fail() => Fault?.Invoke();
        public void Start() { }
        public void Dispose() => Disposed = true;
    }
    /// <summary>
    /// Lists one device, id "k" named "Pad", while Present is true. The fields are volatile or
    /// updated through Interlocked because the service works in the background while the test
    /// thread reads and flips them.
    /// </summary>
    private sealed class FakeBackend : IMidiBackend
    {
        public volatile bool Present = true;
        public volatile FakeInput? Input;
        public int Opens;
        public IReadOnlyList<MidiDevice> Devices() => Present ? [new("k", "Pad", 0)] : [];
        public IMidiInput Open(int index) { Interlocked.Increment(ref Opens); return Input = new FakeInput(); }
    }

    /// <summary>Runs check on a MidiService connected to a fake backend's device "Pad".</summary>
    private static void Connected(Action<FakeBackend, MidiService> check)
    {
        var folder = TempFolder(); var backend = new FakeBackend();
        using var log = new IntegrationLog(folder); var service = new MidiService(log, backend);
        try
        {
            // Enabling device k connects in the background; check runs only after the status names
            // Pad, within 5 seconds.
            service.Configure(true, "k");
            Assert.True(SpinWait.SpinUntil(() => service.Status == "Verbonden: Pad", 5000));
            check(backend, service);
        }
        finally { service.Dispose(); Delete(folder); }
    }

    [Fact]
    public void BackendMessagesReachTryReadAndStaleOnesAreDropped() => Connected((backend, service) =>
    {
        // A message sent on the current input is returned by TryRead.
        backend.Input!.Send(0x7F3C90);
        Assert.True(service.TryRead(out var raw));
        Assert.Equal(0x7F3C90, raw);
        var epoch = service.ConnectionEpoch;
        // After 600 ms unread, the message is gone and ConnectionEpoch has moved on by one.
        backend.Input.Send(0x7F3D90); Thread.Sleep(600);
        Assert.False(service.TryRead(out _));
        Assert.Equal(epoch + 1, service.ConnectionEpoch);
        // A message still pending when Configure runs again is discarded too.
        backend.Input.Send(0x7F3E90); service.Configure(true, "k");
        Assert.False(service.TryRead(out _));
    });

    [Fact]
    public void DeviceThatDisappearsOrFailsIsReopened() => Connected((backend, service) =>
    {
        var first = backend.Input!;
        // Removing the device disposes the open input, and the status shows the service searching
        // again.
        backend.Present = false;
        Assert.True(SpinWait.SpinUntil(() => service.Status == "MIDI-apparaat niet beschikbaar; opnieuw zoeken...", 5000));
        Assert.True(first.Disposed);
        backend.Present = true;
        Assert.True(SpinWait.SpinUntil(() => service.Status == "Verbonden: Pad", 5000));
        // A fault reopens the device: one open at start, one after the device returns, one after
        // the fault.
        backend.Input!.Fail();
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref backend.Opens) == 3, 5000));
    });

    [Fact]
    public void MappedMessageReachesItsActionThroughHandleMidi()
    {
        var folder = TempFolder();
        try
        {
            var store = new ProfileStore(folder); var profile = store.Load(out _);
            profile.Midi = new() { Enabled = true, Mappings = [Map(ControlChange, 7, 100, action: PlayerAction.NextBank)] };
            using var form = new Zallalia.JinglePlayer.UI.MainForm(profile, store, null);
            var tabs = All(form).OfType<TabControl>().Single(t => t.SelectedTab?.Tag is Bank);
            // Controller 7 at 100 matches the NextBank mapping and moves to the second bank.
            form.HandleMidi(0x6407B0);
            Assert.Same(profile.Banks[1], tabs.SelectedTab!.Tag);
            profile.Midi.Enabled = false;
            // While disabled, even a fresh rise from 0 to 100 does nothing.
            form.HandleMidi(0x0007B0); form.HandleMidi(0x6407B0);
            Assert.Same(profile.Banks[1], tabs.SelectedTab!.Tag);
            // Nor does it act while the Updates box is open.
            profile.Midi.Enabled = true; form.HandleMidi(0x0007B0); form.Show();
            var ticked = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            // Runs while the window opened by Updates is showing: it sends the message, then
            // closes that window.
            timer.Tick += (_, _) => { timer.Stop(); ticked = true; form.HandleMidi(0x6407B0); Application.OpenForms.Cast<Form>().Last(f => f != form).Close(); };
            timer.Start();
            // The click returns only after the tick has closed the window, so ticked is set and
            // the bank has not moved.
            All(form).OfType<Button>().First(b => b.Text == "Updates").PerformClick();
            Assert.True(ticked);
            Assert.Same(profile.Banks[1], tabs.SelectedTab!.Tag);
        }
        finally { Delete(folder); }
    }

    [Fact]
    public void EditingAMappingKeepsWhatIsNotChanged()
    {
        var folder = TempFolder();
        try
        {
            using var log = new IntegrationLog(folder);
            using var midi = new MidiService(log);
            using var external = new ExternalActionService(log);
            var profile = new Profile(); profile.Midi.Mappings.Add(Map(ControlChange, 7, 100));
            using var dialog = new Zallalia.JinglePlayer.UI.IntegrationSettingsDialog(profile, midi, new MidiMappingManager(), external);
            dialog.Show();
            // Tab index 2 holds the MIDI mapping list.
            All(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
            All(dialog).OfType<ListView>().Single().Items[0].Selected = true;
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                // Runs while the editor opened by Wijzigen is showing: it sets the 0 to 127 number
                // field to 8 and saves.
                timer.Stop(); var editor = Application.OpenForms.Cast<Form>().Last();
                All(editor).OfType<NumericUpDown>().Single(n => n.Maximum == 127 && n.Minimum == 0).Value = 8;
                All(editor).OfType<Button>().First(b => b.Text == "Opslaan").PerformClick();
            };
            timer.Start();
            All(dialog).OfType<Button>().First(b => b.Text == "Wijzigen").PerformClick();
            var edited = Assert.Single(dialog.Draft.Midi.Mappings);
            // Only the number changed; the type and value stay as they were.
            Assert.Equal((ControlChange, 8, 100), (edited.Type, edited.Number, edited.Value));
        }
        finally { Delete(folder); }
    }
}
