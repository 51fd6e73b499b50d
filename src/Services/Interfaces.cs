/*
 * Abstracts a MIDI backend that lists devices and opens inputs by index.
 */
namespace Zallalia.JinglePlayer.Services;

public interface IMidiInput : IDisposable { event Action<int>? Message; event Action? Fault; void Start(); }
public interface IMidiBackend { IReadOnlyList<MidiDevice> Devices(); IMidiInput Open(int index); }
