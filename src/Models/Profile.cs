/*
 * Plain settings classes for a profile of cart banks, a playlist, MIDI mappings and
 * external-command settings, with defaults set by property initializers so a newly constructed
 * object is already usable.
 */
namespace Zallalia.JinglePlayer.Models;

/// <summary>
/// Each mapping gets its own Guid, and CartId refers to a Cart's Id. A new mapping starts on
/// channel 1, number 36 and value -1.
/// </summary>
public sealed class MidiMapping { public Guid Id { get; set; } = Guid.NewGuid(); public PlayerAction Action { get; set; } public Guid CartId { get; set; } public int Channel { get; set; } = 1; public MidiMessageType Type { get; set; } public int Number { get; set; } = 36; public int Value { get; set; } = -1; }
public sealed class MidiSettings { public bool Enabled { get; set; } public string DeviceKey { get; set; } = ""; public List<MidiMapping> Mappings { get; set; } = []; }
public sealed class ProppFrexxSettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; }
    public string ProtectedPassword { get; set; } = "";
}
public sealed class PlaylistEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FilePath { get; set; } = "";
    public string Title { get; set; } = "";
    public double DurationSeconds { get; set; }
    /// <summary>
    /// JsonIgnore keeps Error and Played out of System.Text.Json output and input. They are runtime
    /// state only and come back as null and false after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Error { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Played { get; set; }
}
public sealed class PlaylistDocument
{
    public int SchemaVersion { get; set; } = 1;
    public bool AutoPlay { get; set; }
    public List<PlaylistEntry> Items { get; set; } = [];
}
/// <summary>
/// A newly constructed bank holds 24 distinct empty carts, each with its own Guid.
/// </summary>
public sealed class Bank
{ public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } = "Nieuwe bank"; public List<Cart> Carts { get; set; } = Enumerable.Range(0, 24).Select(_ => new Cart()).ToList(); }
public sealed class Cart
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Hotkey { get; set; }
    public string Color { get; set; } = "#b21f57";
    public float Volume { get; set; } = 1;
    public int FadeOutMs { get; set; }
    /// <summary>Optionele koppeling aan een extern ProppFrexx-commando.</summary>
    public string ExternalActionId { get; set; } = "";
}
public sealed class Profile
{
    public int SchemaVersion { get; set; } = 1;
    public float MasterVolume { get; set; } = .8f;
    public bool RestartOnClick { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool Muted { get; set; }
    public bool AutoSave { get; set; } = true;
    public Guid StartBankId { get; set; }
    public string OutputDeviceId { get; set; } = "";
    /// <summary>
    /// A new profile gets six banks named from this array, so it holds 6 × 24 = 144 carts before
    /// anything is loaded.
    /// </summary>
    public List<Bank> Banks { get; set; } = new[] { "Station IDs", "Sweepers", "Programma’s", "FX", "Commercials", "Overig" }.Select(name => new Bank { Name = name }).ToList();
    public bool BundledJinglesInstalled { get; set; }
    public MidiSettings Midi { get; set; } = new();
    public ProppFrexxSettings ProppFrexx { get; set; } = new();
}
/// <summary>
/// Every flag defaults to false and MaximumBanks to null when not passed.
/// </summary>
public sealed record FeatureConfiguration(int? MaximumBanks = null, bool Midi = false, bool MultipleOutputs = false, bool Waveforms = false, bool Ducking = false);
