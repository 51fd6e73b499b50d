// TEMPORARY skeleton
namespace Zallalia.JinglePlayer.Services;
internal sealed partial class AndroidRemoteServer
{
    async Task HandleAsync(System.Net.Sockets.TcpClient client) { using (client) { slots.Release(); } await Task.CompletedTask; }
}
