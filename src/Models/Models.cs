/*
 * Declares enums naming player actions and two MIDI message types.
 */
namespace Zallalia.JinglePlayer.Models;

public enum PlayerAction { CartTrigger, CartStop, StopAll, NextBank, PreviousBank, PlaylistNext, PlaylistPlay, PlaylistStop }
public enum MidiMessageType { NoteOn, ControlChange }
