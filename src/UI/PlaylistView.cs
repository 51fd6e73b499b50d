// TEMPORARY skeleton
using Zallalia.JinglePlayer.Services;
namespace Zallalia.JinglePlayer.UI;
internal sealed class PlaylistView : UserControl
{
    public PlaylistView(PlaylistController playlist, Action<Action> runDialog, Func<string, bool> confirm, Action<string> report) { }
    public void RefreshPlayback(bool poll) { }
    public bool CanClose() => true;
}
