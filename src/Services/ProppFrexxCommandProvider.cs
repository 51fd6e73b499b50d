/*
 * A fixed, ordered catalogue of external commands, each built from an id, a display label, a
 * command text, a manual page reference and a requirements note. Find resolves a stored id against
 * the full list. SelectableCommands offers only the four entries whose id starts with "standby-",
 * so the other seven can still be resolved but cannot be picked.
 */
using System.Linq;

namespace Zallalia.JinglePlayer.Services;

/// <summary>Bekende ProppFrexx-commando's; alleen de standby-commando's zijn selecteerbaar.</summary>
public static class ProppFrexxCommandProvider
{
    /// <summary>
    /// Base reference that each entry extends with its own page anchor.
    /// </summary>
    public const string Manual = "https://www.radio42.com/proppfrexx/download/ProppFrexx%20ONAIR%20UserManual%20v4.0.pdf";
    /// <summary>
    /// Scans the list in order with case-sensitive string equality and returns the first match, or
    /// null when no entry has the id. Because it searches Commands, an id such as "next" still
    /// resolves even though it is not selectable.
    /// </summary>
    public static ExternalCommand? Find(string id) => Commands.FirstOrDefault(c => c.Id == id);
    /// <summary>
    /// The ids are all distinct, which Find relies on because it stops at the first hit. This
    /// property must stay above SelectableCommands, whose static initializer reads it. Static
    /// initializers run in textual order, so moving it below would leave it null at that point.
    /// </summary>
    public static IReadOnlyList<ExternalCommand> Commands { get; } =
    [
        new ExternalCommand("standby-1-play", "ProppFrexx Standby Player 1: Start", "STANDBY_PLAY 1", Manual + "#page=266", ""),
        new ExternalCommand("standby-2-play", "ProppFrexx Standby Player 2: Start", "STANDBY_PLAY 2", Manual + "#page=266", ""),
        new ExternalCommand("standby-1", "ProppFrexx Standby Player 1: Play/Pause", "STANDBY_PLAYPAUSE 1", Manual + "#page=266", ""),
        new ExternalCommand("standby-2", "ProppFrexx Standby Player 2: Play/Pause", "STANDBY_PLAYPAUSE 2", Manual + "#page=266", ""),
        new ExternalCommand("play-current", "ProppFrexx actieve playlist: huidige track hervatten", "PLS_CURRENT_PLAY_CURRENT", Manual + "#page=246", "Vereist een huidige ProppFrexx-playlist met een gepauzeerde track in de huidige DJ-speler. Hervat; herstart niet vanaf het begin."),
        new ExternalCommand("pause-current", "ProppFrexx actieve playlist: huidige track pauzeren (zonder fade)", "PLS_CURRENT_PAUSENOFADE_CURRENT", Manual + "#page=247", "Vereist een huidige ProppFrexx-playlist en track in de huidige DJ-speler. Pauze zonder fade of uitwerpen; bedient geen Standby Player."),
        new ExternalCommand("next", "ProppFrexx actieve playlist: volgende track starten", "PLS_CURRENT_PLAY_NEXT", Manual + "#page=247", "Vereist een huidige ProppFrexx-playlist met een volgende afspeelbare track. Werpt de huidige track uit; volgt UseFading."),
        // Per player A/B/C play/pause (PLS_CURRENT_PLAYPAUSE_A/B/C).
        new ExternalCommand("player-a", "ProppFrexx actieve playlist: Player A Play/Pause", "PLS_CURRENT_PLAYPAUSE_A", Manual + "#page=248", "Vereist de huidige ProppFrexx-playlist met een geladen DJ Player A. Volgt UseFading/AutoUnloading. Dit is geen Standby Player."),
        new ExternalCommand("player-b", "ProppFrexx actieve playlist: Player B Play/Pause", "PLS_CURRENT_PLAYPAUSE_B", Manual + "#page=248", "Vereist de huidige ProppFrexx-playlist met een geladen DJ Player B. Volgt UseFading/AutoUnloading. Dit is geen Standby Player."),
        new ExternalCommand("player-c", "ProppFrexx actieve playlist: Player C Play/Pause", "PLS_CURRENT_PLAYPAUSE_C", Manual + "#page=248", "Vereist de huidige ProppFrexx-playlist met een geladen DJ Player C. Volgt UseFading/AutoUnloading. Dit is geen Standby Player."),
        new ExternalCommand("cartwall-1-card-1", "ProppFrexx Cartwall I: geladen positie 1 starten", "CW1_PLAYONLY_CART 1", Manual + "#page=274", "Vereist een geladen audiocart op positie 1 in ProppFrexx Cartwall I. Nummering begint bij 1. Bedient niet Cartwall II of de Jingle Player-cartwall. Start alleen als de cart niet al speelt.")
    ];
    /// <summary>UI-selectie: enkel standby. DJ- en cartwallcommandos blijven aanwezig.</summary>
    public static IReadOnlyList<ExternalCommand> SelectableCommands { get; } =
        Commands.Where(c => c.Id.StartsWith("standby-", System.StringComparison.Ordinal)).ToArray();
}
