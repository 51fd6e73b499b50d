using NAudio.Wave;

namespace Zallalia.JinglePlayer.Audio;

/// <summary>Uitvoerapparaatinformatie voor de Jingle Player-instellingen.</summary>
public sealed record OutputDevice(string Id, string Name)
{ public override string ToString() => Name; }
