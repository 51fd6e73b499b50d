/*
 * Tests ProfileStore against a temporary folder that the store creates when it first saves. Store
 * builds a new store on every access, so each Load reads from disk rather than from in-memory
 * state. The tests cover round trips and the .bak copy, recovery from damaged files, a one-time
 * copy of profiles without a Midi section, refusal of invalid bank layouts, and silent repair of
 * hotkeys and MIDI mappings. Dispose removes the folder only if a test created it.
 */
using System.Text.Json.Nodes;
using Zallalia.JinglePlayer.Models;
using Zallalia.JinglePlayer.Services;

namespace Zallalia.JinglePlayer.Tests;

public sealed class ProfileStoreTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zjp-profile-" + Guid.NewGuid().ToString("N"));
    private ProfileStore Store => new(folder);
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// The second Save has an earlier file to back up. Later tests restore the resulting .bak,
    /// which holds the unedited profile.
    /// </summary>
    private Profile SavedTwice(Action<Profile> edit)
    {
        var profile = new Profile();
        Store.Save(profile);
        edit(profile);
        Store.Save(profile);
        return profile;
    }

    [Fact]
    public void SaveAndLoadKeepTheProfile()
    {
        var profile = SavedTwice(p => { p.Banks[1].Name = "Jingles"; p.Banks[1].Carts[3].Hotkey = (int)Keys.F5; p.MasterVolume = .5f; });
        var loaded = Store.Load(out var warning);
        Assert.Null(warning);
        Assert.Equal("Jingles", loaded.Banks[1].Name);
        Assert.Equal((int)Keys.F5, loaded.Banks[1].Carts[3].Hotkey);
        Assert.Equal(.5f, loaded.MasterVolume);
        Assert.True(File.Exists(Store.FilePath + ".bak"));
    }

    [Fact]
    public void DamagedProfileIsSetAsideAndTheBackupRestored()
    {
        SavedTwice(p => p.Banks[0].Name = "Tweede");
        string? warning = null;
        // Broken JSON, and bytes that are not UTF-8 at all.
        foreach (var damage in new[] { "{ kapot"u8.ToArray(), [0xFF, 0xFE, 0x00, 0x01, .. "garbage"u8] })
        {
            // Copies left by the previous round are removed, so Single counts only the copy set
            // aside in this round.
            foreach (var copy in Directory.GetFiles(folder, "profile.json.damaged-*")) File.Delete(copy);
            File.WriteAllBytes(Store.FilePath, damage);
            var loaded = Store.Load(out warning);
            Assert.Contains("Back-up hersteld.", warning);
            // The restored backup is the first, unedited save, so bank 0 has its default name
            // rather than the edited one.
            Assert.Equal("Station IDs", loaded.Banks[0].Name);
            Assert.Single(Directory.GetFiles(folder, "profile.json.damaged-*"));
        }
        File.Delete(Store.FilePath + ".bak");
        // With no backup left, Load falls back to a new six-bank profile. The conditional makes
        // the assertion fail if the bank count differs, because then it searches an empty string.
        Assert.Contains("nieuw profiel", Store.Load(out warning).Banks.Count == 6 ? warning : "");
    }

    [Fact]
    public void ProfileWithoutMidiIsCopiedOnceBeforeTheFirstSave()
    {
        Directory.CreateDirectory(folder);
        // A default Profile is serialized and its Midi property removed, so the file looks like a
        // profile written without MIDI support.
        var old = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(new Profile()))!.AsObject();
        old.Remove("Midi");
        File.WriteAllText(Store.FilePath, old.ToJsonString());
        var profile = Store.Load(out _);
        Store.Save(profile);
        // After two saves, the suffixed copy still lacks Midi. That shows it was written once,
        // from the file as loaded, and never overwritten by later saves.
        Store.Save(profile);
        Assert.DoesNotContain("\"Midi\"", File.ReadAllText(Store.FilePath + ".pre-1.4.0"));
        Assert.Contains("\"Midi\"", File.ReadAllText(Store.FilePath));
        // Valid JSON whose root is no object is no older profile: Load opens a new one and Save stores it.
        File.Delete(Store.FilePath + ".pre-1.4.0");
        File.WriteAllText(Store.FilePath, "[1]");
        Store.Save(Store.Load(out _));
        Assert.Equal(6, Store.Load(out _).Banks.Count);
    }

    [Fact]
    public void InvalidLayoutsAreRefused()
    {
        var duplicate = new Profile();
        // Two layouts are invalid: a cart Id repeated across banks, and a bank one cart short.
        // Save writes both, but Load refuses them with the warning.
        duplicate.Banks[1].Carts[0].Id = duplicate.Banks[0].Carts[0].Id;
        var shortBank = new Profile();
        shortBank.Banks[2].Carts.RemoveAt(0);
        foreach (var profile in new[] { duplicate, shortBank })
        {
            // Removing the backup makes each round start without a copy left over from the round
            // before.
            File.Delete(Store.FilePath + ".bak");
            Store.Save(profile);
            Store.Load(out var warning);
            Assert.StartsWith("Instellingen konden niet worden gelezen.", warning);
        }
    }

    [Fact]
    public void HotkeysAndMidiMappingsAreRepaired()
    {
        var profile = new Profile();
        // F1 is used in two banks, and the assertions show the first keeps it while the second is
        // cleared to 0. Plain Q is cleared, but Control+Q is kept.
        profile.Banks[0].Carts[0].Hotkey = (int)Keys.F1;
        profile.Banks[1].Carts[0].Hotkey = (int)Keys.F1;
        profile.Banks[0].Carts[1].Hotkey = (int)Keys.Q;
        profile.Banks[0].Carts[2].Hotkey = (int)(Keys.Control | Keys.Q);
        var kept = new MidiMapping { Type = MidiMessageType.NoteOn, Number = 40, Value = -1 };
        // Of the mappings, only the first survives: the second NoteOn 40 is dropped, and so are
        // the ControlChange with Value 0 and the one on channel 17.
        profile.Midi.Mappings.AddRange([kept, new MidiMapping { Type = MidiMessageType.NoteOn, Number = 40, Value = 100 },
            new MidiMapping { Type = MidiMessageType.ControlChange, Number = 7, Value = 0 }, new MidiMapping { Channel = 17 }]);
        Store.Save(profile);

        var loaded = Store.Load(out var warning);
        // The repairs happen without a warning.
        Assert.Null(warning);
        Assert.Equal([(int)Keys.F1, 0, (int)(Keys.Control | Keys.Q)], loaded.Banks[0].Carts.Take(3).Select(c => c.Hotkey));
        Assert.Equal(0, loaded.Banks[1].Carts[0].Hotkey);
        Assert.Equal(kept.Id, Assert.Single(loaded.Midi.Mappings).Id);
    }
}
